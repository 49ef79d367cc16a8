/*
 * Connector for the VAM export folder and the ConnectorVecDiscovery record. Its Import runs five
 * import rules in order: the computer list, two MSSQL lists, then the two MSLive rules.
 */
using MqCenCore;
using MqUtilsNET;
using System;
using System.Threading;

namespace VNIntegrations
{
    class VecDiscoveryConnectorManager : BaseExtConnectorManager
    {
        protected override string DATA_EXPORT_FOLDER
        {
            get { return "VAM"; }
        }

        public VecDiscoveryConnectorManager(MqCensusSessionCore session) : base(session, ConfigurationItem.RecordIDs.ConnectorVecDiscovery)
        {
        }

        /// <summary>
        /// A failing rule ends the sequence and is logged here, so the caller continues with the
        /// next connector.
        /// </summary>
        public override void Import()
        {
            try
            {
                // A 4-second pause follows each of the five rules, so Import takes at least 20
                // seconds.
                int sleep = 4000;

                ImportManagerTool importTool = new ImportManagerTool();

                importTool.Import (ImportManagerTool.ImportRuleID.Import_LD_Computer_List);
                Thread.Sleep(sleep);


                importTool.Import( ImportManagerTool.ImportRuleID.Import_MSSQL_DB_Instances);
                Thread.Sleep(sleep);

                importTool.Import( ImportManagerTool.ImportRuleID.Import_MSSQL_Instance_List);
                Thread.Sleep(sleep);

                importTool.Import( ImportManagerTool.ImportRuleID.Read_MSLive_List);
                Thread.Sleep(sleep);

                importTool.Import( ImportManagerTool.ImportRuleID.Import_MSLive_Enterprise_Server);
                Thread.Sleep(sleep);

            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
            }
        }
    } // class

}
