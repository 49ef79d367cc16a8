using MqUtilsNET;

using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;

namespace MqCenCore
{
    /// <summary>
    /// Starts and stops a service of this installation. A service runs under mono-service with
    /// its lock file services/&lt;name&gt;.lock in the installation folder, which holds its process
    /// ID:
    ///     mono-service -l:$VN_HOME/services/&lt;name&gt;.lock -n:&lt;name&gt; &lt;program&gt;.exe
    /// The command that runs it is kept in services/&lt;name&gt;.service: its working folder, then
    /// one argument per line; a stop writes it there. SIGTERM stops the service, which runs its
    /// OnStop.
    /// </summary>
    public class WindowsService
    {
        private readonly string _serviceName;

        public WindowsService(string serviceName)
        {
            _serviceName = serviceName;
        }

        public static string ServicesFolder() => Path.Combine(BRAVOVIOInstallationPaths.InstallationFolder(), "services");

        private string LockFile => Path.Combine(ServicesFolder(), _serviceName + ".lock");

        private string CommandFile => Path.Combine(ServicesFolder(), _serviceName + ".service");

        /// <summary>
        /// True once the service runs, within the timeout. False when it does not start or the
        /// installation has no such service.
        /// </summary>
        public bool Start(TimeSpan timeout, bool wait)
        {
            try
            {
                if (RunningProcessID() > 0) return true;
                if (!File.Exists(CommandFile))
                {
                    MqEventLog.LogWarning("WindowsService.Start: there is no service " + _serviceName);
                    return false;
                }
                string[] command = File.ReadAllLines(CommandFile).Where(l => l != "").ToArray();
                // The shell runs the service in the background, away from this program's output.
                ProcessStartInfo info = new ProcessStartInfo("/bin/sh", "-c \"exec \\\"$0\\\" \\\"$@\\\" </dev/null >/dev/null 2>&1 &\" "
                    + string.Join(" ", command.Skip(1).Select(a => "\"" + a + "\""))) { UseShellExecute = false, WorkingDirectory = command[0] };
                Process.Start(info).WaitForExit();
                return !wait || WaitFor(() => RunningProcessID() > 0, timeout);
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
                return false;
            }
        }

        /// <summary>
        /// True once the service has stopped within the timeout (or, without wait, once it was
        /// told to stop), or when it was not running.
        /// False when the installation has no such service or it does not stop.
        /// </summary>
        public bool Stop(TimeSpan timeout, bool wait)
        {
            try
            {
                int processID = RunningProcessID();
                if (processID <= 0)
                {
                    if (!File.Exists(CommandFile)) MqEventLog.LogWarning("WindowsService.Stop: there is no service " + _serviceName);
                    return File.Exists(CommandFile);
                }
                File.WriteAllLines(CommandFile, new[] { WorkingFolder(processID) }.Concat(VNProcess.GetCommandLineArgs(processID)));
                Process.Start(new ProcessStartInfo("kill", "-TERM " + processID) { UseShellExecute = false }).WaitForExit();
                return !wait || WaitFor(() => RunningProcessID() <= 0, timeout);
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
                return false;
            }
        }

        /// <summary>
        /// The process ID in the lock file when that process still runs, else 0.
        /// </summary>
        private int RunningProcessID()
        {
            if (!File.Exists(LockFile)) return 0;
            int processID = File.ReadAllText(LockFile).IfNullL();
            return processID > 0 && Directory.Exists("/proc/" + processID) ? processID : 0;
        }

        [DllImport("libc", SetLastError = true)]
        private static extern int readlink(string path, byte[] buffer, int size);

        private static string WorkingFolder(int processID)
        {
            byte[] buffer = new byte[4096];
            int length = readlink("/proc/" + processID + "/cwd", buffer, buffer.Length);
            return length > 0 ? Encoding.UTF8.GetString(buffer, 0, length) : "/";
        }

        private static bool WaitFor(Func<bool> condition, TimeSpan timeout)
        {
            DateTime end = DateTime.Now + timeout;
            while (!condition())
            {
                if (DateTime.Now > end) return false;
                Thread.Sleep(200);
            }
            return true;
        }
    }
}
