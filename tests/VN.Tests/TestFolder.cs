using MqUtilsNET;

using System;
using System.Diagnostics;
using System.IO;

namespace VN.Tests
{
    public static class TestFolder
    {
        /// <summary>
        /// A new empty folder under the system's temporary folder.
        /// </summary>
        public static string Create()
        {
            string folder = Path.Combine(Path.GetTempPath(), "vn-tests", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            return folder;
        }

        /// <summary>
        /// A new empty folder, made the installation of this process and of the programs it runs.
        /// </summary>
        public static string CreateInstallation()
        {
            string folder = Create();
            Environment.SetEnvironmentVariable(CenUtilsNETConstants.INSTALLATION_FOLDER_VARIABLE, folder);
            return folder;
        }

        /// <summary>
        /// The path of a program built beside the tests.
        /// </summary>
        public static string Program(string exe) => Path.Combine(AppDomain.CurrentDomain.BaseDirectory, exe);

        /// <summary>
        /// The path of a file or folder of the tests' data.
        /// </summary>
        public static string Data(string name) => Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Data", name);

        /// <summary>
        /// Runs a command and returns its exit code once it ends.
        /// </summary>
        public static int Run(string fileName, string arguments)
        {
            using (Process process = Process.Start(new ProcessStartInfo(fileName, arguments) { UseShellExecute = false }))
            {
                process.WaitForExit();
                return process.ExitCode;
            }
        }
    }
}
