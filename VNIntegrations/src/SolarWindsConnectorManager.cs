/*
 * Connector for the Solarwinds export folder and the ConnectorSolarWinds record. Its Import runs
 * the computer list rule and then the software list rule.
 */
using MqCenCore;
using MqUtilsNET;
using System;
using System.Threading;

namespace VNIntegrations
{
    class SolarWindsConnectorManager : BaseExtConnectorManager
    {
        protected override string DATA_EXPORT_FOLDER
        {
            get { return "Solarwinds"; }
        }


        public SolarWindsConnectorManager(MqCensusSessionCore session) : base(session, ConfigurationItem.RecordIDs.ConnectorSolarWinds)
        {
        }

        public override void Import()
        {
            try
            {
                // 4000 ms is a 4-second pause after each of the two rules, so each Import takes at
                // least 8 seconds. An exception skips the remaining rule and is logged.
                int sleep = 4000;

                ImportManagerTool importTool = new ImportManagerTool();

                importTool.Import(ImportManagerTool.ImportRuleID.Import_SW_Computer_List);
                Thread.Sleep(sleep);

                importTool.Import(ImportManagerTool.ImportRuleID.Import_SW_Software_List);
                Thread.Sleep(sleep);

            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
            }
        }
    } // class

}
