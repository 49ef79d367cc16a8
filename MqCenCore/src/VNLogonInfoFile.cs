using System.Collections.Generic;
using System.IO;

namespace MqCenCore
{
    /// <summary>
    /// The logon info file of the services: "Name=Value" lines naming the user and the session
    /// file that they open their trusted sessions with.
    /// </summary>
    public class VNLogonInfoFile
    {
        public const string KEY_USER = "User";
        public const string KEY_SESSION_FILE = "CenSessionFile";

        /// <summary>
        /// The key argument for OpenTrustedSession.
        /// </summary>
        public static string CenSessionKey => "<TRUSTED_SESSION_KEY>";

        public VNLogonInfoFile(string path)
        {
            Dictionary<string, string> values = ReadValues(path);
            values.TryGetValue(KEY_USER, out string user);
            values.TryGetValue(KEY_SESSION_FILE, out string sessionFile);
            User = user ?? "";
            CenSessionFile = sessionFile ?? "";
        }

        public string User { get; }

        public string CenSessionFile { get; }

        public static string GetServiceLogonInfoFile() => BRAVOVIOInstallationPaths.LogonInfoFile();

        /// <summary>
        /// The "Name=Value" lines of a file; an absent file gives none.
        /// </summary>
        internal static Dictionary<string, string> ReadValues(string path)
        {
            Dictionary<string, string> values = new Dictionary<string, string>();
            if (!File.Exists(path)) return values;
            foreach (string line in File.ReadAllLines(path))
            {
                int separator = line.IndexOf('=');
                if (separator > 0) values[line.Substring(0, separator).Trim()] = line.Substring(separator + 1).Trim();
            }
            return values;
        }
    }
}
