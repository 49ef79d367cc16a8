using MqUtilsNET;
using System;
using System.ServiceProcess;
using System.Threading;

namespace VNIntegrations
{
    /// <summary>
    /// The integration service: a timer runs ServiceTasksExecuter.ExecuteAll, the first pass at
    /// once and then every PASS_INTERVAL_MINUTES after the previous pass ended, so passes never
    /// overlap. Each task keeps its own schedule; the timer only sets how often they are looked at.
    /// </summary>
    public class VNIntegrationsService : ServiceBase
    {
        private const int PASS_INTERVAL_MINUTES = 2;

        private Timer _timer;

        public VNIntegrationsService()
        {
            ServiceName = "VNIntegrationsService";
        }

        protected override void OnStart(string[] args)
        {
            MqEventLog.LogInformation("VNIntegrationsService starting");
            _timer = new Timer(ExecutePass, null, 0, Timeout.Infinite);
        }

        protected override void OnStop()
        {
            MqEventLog.LogInformation("VNIntegrationsService stopping");
            _timer?.Dispose();
            _timer = null;
        }

        private void ExecutePass(object state)
        {
            new ServiceTasksExecuter().ExecuteAll();
            _timer?.Change((int)TimeSpan.FromMinutes(PASS_INTERVAL_MINUTES).TotalMilliseconds, Timeout.Infinite);
        }

        public static void Main()
        {
            ServiceBase.Run(new VNIntegrationsService());
        }
    }
}
