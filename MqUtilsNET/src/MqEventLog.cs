using System;
using System.IO;
using System.Reflection;

namespace MqUtilsNET
{
    /// <summary>
    /// The product's log. An entry is written when its level is not above CurrentLogLevel; it goes
    /// to a log file per program in the logs folder of the installation, and the Msg_ levels also
    /// go to the console.
    /// </summary>
    public static class MqEventLog
    {
        private const int CONSOLE = 0x10000;
        private static readonly object _lock = new object();

        /// <summary>
        /// Lower numbers are more important. Names that mean the same level share its number.
        /// </summary>
        public enum EventLogLevel
        {
            Always = 1,
            MINIMUM_REQUIRED = Always,
            Critical = 2,
            ErrorsOnly = Critical,
            Error = 4,
            Warning = 8,
            VeryImportant = 16,
            High = VeryImportant,
            Important = 32,
            Standard = 64,
            Information = Standard,
            Info = Standard,
            on = Standard,
            Details = 128,
            ProcessFlow = Details,
            IntegrationLoadEmail = Details,
            Debug = 256,
            DebugInformation = Debug,
            Verbose = 512,
            VerboseDebug = Verbose,
            IntegrationFullInfo = Verbose,
            Fine = 1024,
            VerboseDiagnosticLogging = Fine,
            VerboseDiagnosticPackageLevel = 2048,
            Msg_Console = CONSOLE | Always,
            Msg_Important = CONSOLE | Important,
            Msg_Low = CONSOLE | Details
        }

        public static int CurrentLogLevel { get; set; } = (int)EventLogLevel.Information;

        public static void LogInformation(string message) => Write("INFO", message, (int)EventLogLevel.Information, null);

        public static void LogInformation(string message, EventLogLevel level) => Write("INFO", message, (int)level, null);

        public static void LogInformation(string message, int level) => Write("INFO", message, level, null);

        public static void LogInformation(string message, EventLogLevel level, string source) => Write("INFO", message, (int)level, source);

        public static void LogInformationDebug(string message) => Write("DEBUG", message, (int)EventLogLevel.Debug, null);

        public static void LogWarning(string message) => Write("WARN", message, (int)EventLogLevel.Warning, null);

        public static void LogWarning(string message, EventLogLevel level) => Write("WARN", message, (int)level, null);

        public static void LogWarning(string message, int level) => Write("WARN", message, level, null);

        public static void LogError(string message) => Write("ERROR", message, (int)EventLogLevel.Error, null);

        public static void LogError(string message, EventLogLevel level) => Write("ERROR", message, (int)level, null);

        /// <summary>
        /// Returns the exception it was given, so that a caller can write "throw LogError(ex)".
        /// </summary>
        public static Exception LogError(Exception ex) => LogError(ex, EventLogLevel.Error);

        public static Exception LogError(Exception ex, EventLogLevel level)
        {
            Write("ERROR", ex?.ToString(), (int)level, null);
            return ex;
        }

        public static Exception LogError(Exception ex, string message)
        {
            Write("ERROR", message + Environment.NewLine + ex, (int)EventLogLevel.Error, null);
            return ex;
        }

        /// <summary>
        /// The file of this program's entries: logs/&lt;program&gt;.log in the installation folder.
        /// </summary>
        public static string LogFilePath
        {
            get
            {
                string folder = Environment.GetEnvironmentVariable(CenUtilsNETConstants.INSTALLATION_FOLDER_VARIABLE);
                if (string.IsNullOrEmpty(folder)) folder = CenUtilsNETConstants.DEFAULT_INSTALLATION_FOLDER;
                // A web app has no entry assembly: its site folder names it.
                string program = Assembly.GetEntryAssembly()?.GetName().Name ?? new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory).Name;
                return Path.Combine(folder, "logs", Path.GetFileNameWithoutExtension(program) + ".log");
            }
        }

        private static void Write(string kind, string message, int level, string source)
        {
            if ((level & ~CONSOLE) > CurrentLogLevel) return;
            string line = DateTime.Now.ToString(CenUtilsNETConstants.DATETIME_OUTPUT_FORMAT) + " " + kind
                + (string.IsNullOrEmpty(source) ? "" : " [" + source + "]") + " " + message;
            lock (_lock)
            {
                if ((level & CONSOLE) != 0) Console.WriteLine(line);
                try
                {
                    string path = LogFilePath;
                    Directory.CreateDirectory(Path.GetDirectoryName(path));
                    File.AppendAllText(path, line + Environment.NewLine);
                }
                catch (Exception ex)
                {
                    // A log that cannot be written must not stop the program.
                    Console.Error.WriteLine(line + " (log file not written: " + ex.Message + ")");
                }
            }
        }
    }
}
