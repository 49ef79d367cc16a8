/*
 * Connector whose exporter lives in the SCCM folder and whose schedule comes from the
 * ConnectorSCCM record. Its Import runs seven import rules in a fixed order.
 */
using System;
using MqCenCore;
using MqUtilsNET;
using System.Threading;

namespace VNIntegrations
{
    class SCCMConnectorManager : BaseExtConnectorManager
    {
        protected override string DATA_EXPORT_FOLDER
        {
            get { return "SCCM"; }
        }

        public SCCMConnectorManager(MqCensusSessionCore session) : base (session, ConfigurationItem.RecordIDs.ConnectorSCCM)
        {
        }

        /// <summary>
        /// An exception from any rule skips the rules after it. It is logged here, so ExecuteAll
        /// still moves on to the next connector.
        /// </summary>
        public override void Import()
        {
            try
            {
                // Thread.Sleep takes milliseconds, so each rule is followed by a 4-second pause,
                // including the last one. Seven rules therefore add at least 28 seconds.
                int sleep = 4000;

                ImportManagerTool importTool = new ImportManagerTool();

                importTool.Import(ImportManagerTool.ImportRuleID.CM_Active_Directory_Users);

                Thread.Sleep(sleep);

                importTool.Import(ImportManagerTool.ImportRuleID.CM_Computer_List);
                Thread.Sleep(sleep);


                importTool.Import(ImportManagerTool.ImportRuleID.CM_Discovered_Software_List);
                Thread.Sleep(sleep);


                importTool.Import(ImportManagerTool.ImportRuleID.CM_Collection);
                Thread.Sleep(sleep);

                importTool.Import(ImportManagerTool.ImportRuleID.CM_Collection_Members);
                Thread.Sleep(sleep);

                importTool.Import(ImportManagerTool.ImportRuleID.CM_Assets_with_Last_Logged_On_User);
                Thread.Sleep(sleep);

                importTool.Import(ImportManagerTool.ImportRuleID.CM_Installed_Software_List);
                Thread.Sleep(sleep);
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
            }
        }
    } // class
}
