using MqUtilsNET;

using System;
using System.Diagnostics;
using System.IO;
using System.Linq;

namespace MqCenCore
{
    public class VNProcess
    {
        /// <summary>
        /// Another running process of this program, or null when this is the only one. Under
        /// Mono every managed program runs as "mono", so the programs are told apart by the
        /// assembly named on their command lines.
        /// </summary>
        public static Process FindSameProcessRunningInstance()
        {
            Process current = Process.GetCurrentProcess();
            string program = GetProgram(GetCommandLineArgs(current.Id));
            foreach (Process process in Process.GetProcesses())
            {
                if (process.Id != current.Id && string.Equals(GetProgram(GetCommandLineArgs(process.Id)), program, StringComparison.OrdinalIgnoreCase))
                    return process;
            }
            return null;
        }

        /// <summary>
        /// The command line of a running process, its arguments separated by spaces; "" when it
        /// cannot be read.
        /// </summary>
        public static string GetRunningProcessCommandLine(int processID)
        {
            return string.Join(" ", GetCommandLineArgs(processID));
        }

        internal static string[] GetCommandLineArgs(int processID)
        {
            try
            {
                string path = "/proc/" + processID + "/cmdline";
                if (File.Exists(path)) return File.ReadAllText(path).Split(new[] { '\0' }, StringSplitOptions.RemoveEmptyEntries);
                if (processID == Process.GetCurrentProcess().Id) return Environment.GetCommandLineArgs();
            }
            catch (Exception)
            {
                // The process may have ended meanwhile, or it belongs to another user.
            }
            return new string[0];
        }

        /// <summary>
        /// The first .exe named on a command line, else the command itself.
        /// </summary>
        private static string GetProgram(string[] args)
        {
            return args.FirstOrDefault(a => a.EndsWith(".exe", StringComparison.OrdinalIgnoreCase)) ?? args.FirstOrDefault() ?? "";
        }

        /// <summary>
        /// Starts a program; an .exe runs under Mono. It waits for the end when asked, at most
        /// timeoutMs when that is above 0. False when the program cannot be started.
        /// </summary>
        public bool RunCommand(string fileName, string arguments, bool waitForExit, bool hidden, int timeoutMs = 0, ProcessPriorityClass priority = ProcessPriorityClass.Normal)
        {
            try
            {
                ProcessStartInfo info = new ProcessStartInfo(fileName, arguments) { UseShellExecute = false, CreateNoWindow = hidden };
                if (fileName.EndsWith(".exe", StringComparison.OrdinalIgnoreCase) && Type.GetType("Mono.Runtime") != null)
                {
                    // mono itself starts whether the program is there or not
                    if (!File.Exists(fileName)) throw new FileNotFoundException("The program is not there", fileName);
                    info = new ProcessStartInfo("mono", "\"" + fileName + "\" " + arguments) { UseShellExecute = false, CreateNoWindow = hidden };
                }
                Process process = Process.Start(info);
                if (priority != ProcessPriorityClass.Normal && !process.HasExited) process.PriorityClass = priority;
                if (waitForExit)
                {
                    if (timeoutMs > 0)
                        process.WaitForExit(timeoutMs);
                    else
                        process.WaitForExit();
                }
                return true;
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex, "VNProcess.RunCommand failed: " + fileName + " " + arguments);
                return false;
            }
        }
    }
}
