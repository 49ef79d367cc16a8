/*
 * Base class for connectors that run an external exporter executable and then import its output. A
 * subclass supplies DATA_EXPORT_FOLDER, Import and a configuration record ID. The base constructor
 * builds the ScheduledTask from that record and prepares the export folder. ExecuteImportTasks
 * creates a subclass by reflection and, when Enabled, calls GetDataFromSource before Import, so
 * the exporter runs before the import reads its data.
 */
using MqCenCore;
using MqUtilsNET;
using System;

namespace VNIntegrations
{
    internal abstract class BaseExtConnectorManager
    {
        protected ScheduledTask _importRec;
        protected MqCensusSessionCore _session;

        protected abstract string DATA_EXPORT_FOLDER { get; }

        /// <summary>
        /// DATA_EXPORT_FOLDER is read inside this base constructor, before the subclass constructor
        /// body runs. Overrides must therefore return a value that needs no subclass state, as the
        /// constant overrides do.
        /// </summary>
        public BaseExtConnectorManager(MqCensusSessionCore session, ConfigurationItem.RecordIDs configItemID)
        {
            _session = session;
            _importRec = new ScheduledTask(_session.Projects.Get(VNProject.ProjTemplate.EmailsMgmnt), configItemID);
            _importRec.SetEnabledFromInterval();

            MqEventLog.LogInformation("BaseExtConnectorManager.BaseExtConnectorManager Connector initializing:" + configItemID);

            ExtConnectorSetup extConnectorSetup = new ExtConnectorSetup();
            extConnectorSetup.Setup(System.IO.Path.Combine(BRAVOVIOInstallationPaths.DataExportFolder(), DATA_EXPORT_FOLDER));
        }

        public bool Enabled { get { return _importRec.Enabled == MqUtilsNET.YesNo.Values.Yes; } }


        public static void ExecuteImportTasks<T>(MqCensusSessionCore session)  where T : BaseExtConnectorManager
        {
            try
            {
                if (session != null)
                {
                    // T needs a public constructor that takes a single session. If none matches,
                    // the exception is caught below and nothing runs.
                    T connectorManager = Activator.CreateInstance(typeof(T), new object[] { session } ) as T;

                    if (connectorManager.Enabled)
                    {
                        connectorManager.GetDataFromSource();
                        // Import runs whenever the connector is enabled, even when
                        // GetDataFromSource skipped the export or the export failed, because that
                        // method logs its own errors.
                        connectorManager.Import();
                    }
                }
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
            }
        }

        public abstract void Import();

        protected void GetDataFromSource()
        {
            try
            {
                if (_importRec != null && _importRec.DtsRecord.GetFieldValueL(ConfigurationItem.DtsFields.UseLocalConnector) == 1)
                {
                    MqEventLog.LogInformation("BaseExtConnectorManager.GetDataFromSource. Using local connector to retrieve data from external source.",
                        MqEventLog.EventLogLevel.Msg_Console);

                    if (_importRec.IsTimeToRun())
                    {
                        if (ExportDataFromSource())
                        {
                            // FinishRun is only reached when the exporter ran without an
                            // exception, so a failed export does not mark the run finished.
                            _importRec.FinishRun();
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
            }
        }

        protected bool ExportDataFromSource()
        {
            try
            {
                // For SCCMConnectorManager this gives <DataExportFolder>\SCCM\VNExtConnector.exe.
                string path = System.IO.Path.Combine(BRAVOVIOInstallationPaths.DataExportFolder(), DATA_EXPORT_FOLDER, ExtConnector.EXPORTER_EXE);
                VNProcess process = new VNProcess();
                process.RunCommand(path, "", false, true);

                return true;
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
                return false;
            }
        }
    } // class

}//namespace
