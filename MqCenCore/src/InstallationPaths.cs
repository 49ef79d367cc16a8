using MqUtilsNET;

using System;
using System.IO;
using System.Reflection;

namespace MqCenCore
{
    /// <summary>
    /// The folders and files of the installation. They all sit in the folder named by the
    /// CenUtilsNETConstants.INSTALLATION_FOLDER_VARIABLE environment variable.
    /// </summary>
    public static class BRAVOVIOInstallationPaths
    {
        public static string InstallationFolder()
        {
            string folder = Environment.GetEnvironmentVariable(CenUtilsNETConstants.INSTALLATION_FOLDER_VARIABLE);
            return string.IsNullOrEmpty(folder) ? CenUtilsNETConstants.DEFAULT_INSTALLATION_FOLDER : folder;
        }

        public static string DataExportFolder() => Path.Combine(InstallationFolder(), "DataExport");

        public static string ExternalImportsFolder() => Path.Combine(InstallationFolder(), "ExternalImports");

        public static string CommonFilesMQFolder() => Path.Combine(InstallationFolder(), "CommonFiles");

        public static string TempFolder() => Path.Combine(InstallationFolder(), "Temp");

        public static string LogonInfoFile() => Path.Combine(InstallationFolder(), "ServiceLogon.info");

        public static string SessionFile() => Path.Combine(InstallationFolder(), "Census.session");

        public static string CurrentVersion() => Assembly.GetExecutingAssembly().GetName().Version.ToString();
    }

    /// <summary>
    /// The same installation paths under the other name.
    /// </summary>
    public static class VIZORInstallationPaths
    {
        public static string DataExportFolder() => BRAVOVIOInstallationPaths.DataExportFolder();
    }
}
