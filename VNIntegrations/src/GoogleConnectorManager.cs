/*
 * Checks whether an import rule for a Google Workspace data source is enabled. When that rule's
 * schedule is due, it runs VNConfigUtils.exe with the export-users argument. The constructor takes
 * the first matching ImportRule; without one, IsEnabled stays false.
 */
using MqCenCore;
using MqUtilsNET;
using System.IO;
using System.Reflection;

namespace VNIntegrations
{
    internal class GoogleConnectorManager
    {
        private bool _enabled;
        MqCensusSessionCore _session;
        ImportRule _gIntegr;

        public GoogleConnectorManager(MqCensusSessionCore session)
        {
            _session = session;

            _gIntegr = ImportRuleCollection.GetFirst(
                ImportRule.ImportEntityType.ADServerDataSource,
                ImportRule.SourceSystemType.GoogleWorkspace,
                session);


            if (_gIntegr != null)
            {
                _enabled = _gIntegr.Enabled;
            }

            MqEventLog.LogInformation("GSuiteConnector.IsEnabled: " + _enabled);
        }

        public bool IsEnabled {  get { return _enabled; } }


        public void Import()
        {
        }

        /// <summary>
        /// Call only when IsEnabled is true, which guarantees _gIntegr is not null. The executable
        /// is found in this assembly's folder, and FinishRun follows RunCommand.
        /// </summary>
        public void Sync()
        {
            var process = new VNProcess();
            var scheduledTask = _gIntegr.GetScheduledTask();
            if(scheduledTask != null )
            {
                if (scheduledTask.IsTimeToRun())
                {
                    process.RunCommand(System.IO.Path.Combine(
                        System.IO.Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), "VNConfigUtils.exe"), " " +
                        VNConfigUtils.VN_CLA_EXPORT_USERS_TO_GOOGLE_WS, false, true);

                    scheduledTask.FinishRun();
                }
            }
        }
    }
}
