/*
 * Runs as a single-instance maintenance tool whose action depends on a switch in its own command
 * line. A stop switch halts a fixed set of Windows services and then kills named processes, a
 * start switch starts the same services, and with neither switch it runs application setup
 * followed by external connector setup. Main first checks for another running instance and exits
 * if one exists. Any exception from the chosen path is caught and logged in Main rather than
 * ending the process with an error.
 */
using MqCenCore;
using MqCenCore.VIZORServices;
using MqUtilsNET;
using System;
using System.Diagnostics;
using System.IO;

namespace VNSetupNet
{
    static class Program
    {
        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        [STAThread]
        static private void Main()
        {
            try
            {
                //check if already running
                if (VNProcess.FindSameProcessRunningInstance() == null)
                {
                    MqEventLog.LogInformation("Running first instance. Command:" + Environment.CommandLine);

                    // The command line is lowercased so the switch match ignores case; because
                    // stopsvc is tested first, a command line holding both switches only stops.
                    string commandLine = VNProcess.GetRunningProcessCommandLine(Process.GetCurrentProcess().Id).ToLower();
                    //stop services and close MS Access to remove the lock
                    if (commandLine.IndexOf("stopsvc") > 0)
                    {
                        StopStartServices(false);
                        KillProcesses();
                    }
                    else if (commandLine.IndexOf("startsvc") > 0)
                    {
                        StopStartServices(true);
                    }
                    else
                    {
                        RunAppSetupTasks();
                    }
                }
                else
                {
                    MqEventLog.LogInformation("Exiting the current process since another instance is running. Current process:" + Environment.CommandLine);
                }
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
            }
        }

        /// <summary>
        /// Application setup runs before the connector setups, and connector setup is called once
        /// for each named subfolder of the data export folder, in the order listed.
        /// </summary>
        static private void RunAppSetupTasks()
        {
            //run the app setup first
            new ApplicationSetup().ForceSetup();

            //run external connector setups
            ExtConnectorSetup extConnectorSetup = new ExtConnectorSetup();
            extConnectorSetup.Setup(Path.Combine(BRAVOVIOInstallationPaths.DataExportFolder(), "SCCM"));
            extConnectorSetup.Setup(Path.Combine(BRAVOVIOInstallationPaths.DataExportFolder(), "VAM"));
            extConnectorSetup.Setup(Path.Combine(BRAVOVIOInstallationPaths.DataExportFolder(), "Lansweeper"));
            extConnectorSetup.Setup(Path.Combine(BRAVOVIOInstallationPaths.DataExportFolder(), "Solarwinds"));
        }

        /// <summary>
        /// Services are handled one at a time in the same order for both start and stop, W3SVC
        /// first.
        /// </summary>
        static private void StopStartServices(bool startServices)
        {
            //W3SVC, VNIntegrationsService and other VIZOR are configured to restart; ok to try to start
            StopStartService(startServices, "W3SVC");
            StopStartService(startServices, "VNIntegrationsService");
            StopStartService(startServices, MqIssueEngine.ServiceName);
            StopStartService(startServices, MqEvaluatorService.ServiceName);
            StopStartService(startServices, MqMailCheckService.ServiceName);
        }

        static private bool StopStartService(bool startService, string serviceName)
        {
            WindowsService svc = new WindowsService(serviceName);
            bool ret = false;
            // Each start or stop waits up to 20 seconds, using the days, hours, minutes, seconds
            // constructor.
            TimeSpan timeOut = new TimeSpan(0, 0, 0, 20);
            if (startService)
            {
                MqEventLog.LogInformation("Start " + serviceName, MqEventLog.EventLogLevel.High);
                ret = svc.Start(timeOut, true);
            }
            else
            {
                MqEventLog.LogInformation("Stop " + serviceName, MqEventLog.EventLogLevel.High);
                ret = svc.Stop(timeOut, false);
            }

            return ret;
        }

        static private void KillProcesses()
        {
            KillProcess("webvieweditor");
            KillProcess("MSAccess");
        }

        static private void KillProcess(string name)
        {
            // GetProcessesByName matches every running instance with that name, given without the
            // .exe extension; if a Kill throws, the exception reaches Main, where it is logged and
            // the remaining processes are skipped.
            foreach (var process in Process.GetProcessesByName(name))
            {
                process.Kill();
            }
        }


    }
}
