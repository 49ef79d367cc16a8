/*
 * Pulls device lists through an AzureConnector and feeds them into import processes that create or
 * update assets under one import rule. ImportDevices handles Intune managed devices with the
 * AzureIntuneDevice converter, and ImportEntraDevices handles directory devices with AzureDevice.
 * Both use the asset project and rule captured by the constructor. Nothing is imported when the
 * connector returns null, and errors are logged rather than rethrown.
 */
using MqCenCore;
using MqUtilsNET;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Net.Http;

namespace RecordImporter
{
    public partial class AzureAssetImporter
    {
        public readonly MqCenCore.ImportRule _importRule;
        private readonly MqCenCore.MqCensusSessionCore _session;

        /// <summary>
        /// The asset project and the session both come from the rule's session.
        /// </summary>
        public AzureAssetImporter(MqCenCore.ImportRule importRule)
        {
            _assetProject = importRule.Session.Projects.Get(VNProject.ProjTemplate.Asset);
            _session = importRule.Session;
            _importRule = importRule;
            ImportRule rule = new ImportRule(_session);
            rule.Logger.Clear();
        }

        public void ImportDevices(AzureConnector connector)
        {
            // Clears any earlier error so the Forbidden check after the import sees only this
            // call's failure.
            connector.Exception = null;

            _importRule.Logger.LogInformation("MSGraphImporter.GetIntuneDevices Started", MqEventLog.EventLogLevel.Information);

            try
            {
                var devicesList = connector.GetIntuneRequest();
                if (devicesList != null)
                {
                    var converter = new AzureIntuneDevice(_assetProject, _importRule, connector);
                    var processParams = new ImportProcessParameters
                    {
                        LogNumber = 2,
                        FirstLogHeader = " Intune devices",
                    };

                    // The first page goes in both as the items and, by reference, as the paging
                    // state of type U.
                    var importProcess = new ImportProcess<Microsoft.Graph.ManagedDevice,AssetBase, Microsoft.Graph.IDeviceManagementManagedDevicesCollectionPage>(_assetProject, _importRule, processParams);
                    importProcess.Import(devicesList, ref devicesList, converter);
                }
                // A connector error whose inner message contains Forbidden is reported as missing
                // Intune permissions.
                if (connector.Exception != null && connector.Exception.InnerException.Message.Contains("Forbidden"))
                {
                    MqEventLog.LogError("Not Enough Permissions For intune.", MqEventLog.EventLogLevel.Error);
                }
            }
            catch (Exception ex)
            {
                MqEventLog.LogError("ImportDevices Error: " + ex, MqEventLog.EventLogLevel.Information);
            }
        }

        /// <summary>
        /// Unlike ImportDevices, leaves connector.Exception as it is and makes no permission check;
        /// errors are logged at Information level.
        /// </summary>
        public void ImportEntraDevices(AzureConnector connector)
        {
            try
            {
                var devices = connector.GetDevicesRequest();
                if (devices != null)
                {
                    AzureDevice converter = new AzureDevice(_importRule);
                    var processParams = new ImportProcessParameters
                    {
                        LogNumber = 2,
                        FirstLogHeader = "Devices Azure: "
                    };
                    var importProcess = new ImportProcess<Microsoft.Graph.Device, AssetBase, Microsoft.Graph.IGraphServiceDevicesCollectionPage>(_assetProject, _importRule, processParams);
                    importProcess.Import(devices, ref devices, converter);
                }

            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex, MqEventLog.EventLogLevel.Information);
            }

        }
    }
}
