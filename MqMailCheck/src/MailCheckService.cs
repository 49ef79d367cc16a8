/*
 * Runs as a Windows service whose worker thread repeats a pass: it starts an incoming mail
 * monitor, then sends queued mail, then waits CYCLE_MINUTES on the stop event. OnStart resets the
 * event before starting the thread and OnStop sets it, so the wait returns at once and the loop
 * ends after the current pass. The thread is a background thread and OnStop waits at most 20
 * seconds for it.
 */
using MqCenCore;
using MqUtilsNET;
using VNMSOffice;

using System;
using System.ServiceProcess;
using System.Threading;

namespace MqMailCheck
{
    /// <summary>
    /// The mail-check service: a thread that, every CYCLE_MINUTES, reads the incoming mail of
    /// every project and sends the queued mail.
    /// </summary>
    public class MailCheckService : ServiceBase, IMqServiceThread
    {
        private const int CYCLE_MINUTES = 2;

        private readonly ManualResetEvent _stop = new ManualResetEvent(false);
        private Thread _thread;

        public MailCheckService()
        {
            ServiceName = MqCenCore.VIZORServices.MqMailCheckService.ServiceName;
        }

        public bool Running { get; private set; }

        protected override void OnStart(string[] args)
        {
            MqEventLog.LogInformation("MailCheckService starting");
            Running = true;
            // Resetting matters after an earlier stop, or the first wait would return at once and
            // end the loop after one pass.
            _stop.Reset();
            _thread = new Thread(Run) { IsBackground = true };
            _thread.Start();
        }

        protected override void OnStop()
        {
            MqEventLog.LogInformation("MailCheckService stopping");
            Running = false;
            _stop.Set();
            _thread?.Join(TimeSpan.FromSeconds(20));
        }

        private void Run()
        {
            do
            {
                // A new monitor is made on every pass and is given this service as its parent
                // thread.
                IncomingMailMonitor monitor = new IncomingMailMonitor { ParentThread = this };
                monitor.Start();
                SendQueuedMail();
                MqEventLog.LogInformation("MailCheckService pass ended");
            }
            while (!_stop.WaitOne(TimeSpan.FromMinutes(CYCLE_MINUTES)));
        }

        private static void SendQueuedMail()
        {
            MqCensusSessionCore session = null;
            try
            {
                // Each pass opens and closes its own service session; when no session can be
                // opened, sending is skipped.
                session = MqCensusSessionCore.OpenServiceSession();
                if (session != null)
                    new SendMail(session).SendAllProjects();
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
            }
            // Closing comes after the catch, so the session is closed whether sending threw or
            // not.
            session?.CloseSession();
        }

        public static void Main()
        {
            ServiceBase.Run(new MailCheckService());
        }
    }
}
