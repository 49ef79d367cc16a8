using System;
using System.Collections.Generic;
using System.Linq;

using CyneZo;
using Google.Apis.Admin.Directory.directory_v1;
using Google.Apis.Admin.Directory.directory_v1.Data;
using MqCenCore;
using MqUtilsNET;
using static Google.Apis.Admin.Directory.directory_v1.ChromeosdevicesResource.ListRequest;

namespace RecordImporter
{
    /// <summary>
    /// Imports the Chrome OS devices of a Google integration into the assets project.
    /// </summary>
    public class GoogleAssetImporter
    {
        public class ReconciliationParams
        {
            /// <summary>
            /// Assets with a Google device's serial number are looked at too, not only missing ones.
            /// </summary>
            public bool ReconcileExistingAssets { get; set; }
            /// <summary>
            /// Such assets get the device's Google ID and the integration.
            /// </summary>
            public bool LinkAssetWithGoogle { get; set; }
            public bool ReportDetails { get; set; }
        }

        private readonly MqCensusSessionCore _session;
        private readonly ImportRule _importRule;
        private readonly GoogleConnector _connector;

        public GoogleAssetImporter(DirectoryService directoryService, MqCensusSessionCore session, ImportRule importRule)
        {
            _session = session;
            _importRule = importRule;
            _connector = new GoogleConnector(importRule, directoryService);
        }

        /// <summary>
        /// Imports the devices of each OU of the rule (Source_Filter_1), or of the whole domain
        /// when it names none, page by page.
        /// </summary>
        public void Import(ImportProcessParameters parameters)
        {
            VNProject assets = _session.Projects.Get(VNProject.ProjTemplate.Assets);
            List<string> ous = new MultiChoiceValues(_importRule.Source_Filter_1).Values;
            foreach (string ou in ous.Count == 0 ? new List<string> { "" } : ous)
            {
                ChromeosdevicesResource.ListRequest request = _connector.GetDevicesRequest(ou, ProjectionEnum.FULL, parameters, true);
                ChromeOsDevices page = GoogleConnector.ExecuteRequest(request, _importRule, out bool doNotTryAgain);
                if (page?.Chromeosdevices == null) continue;
                GoogleDevice converter = new GoogleDevice(null, _importRule, _session) { PageRequest = request };
                new ImportProcess<ChromeOsDevice, AssetBase, ChromeOsDevices>(assets, _importRule, parameters).Import(page.Chromeosdevices, ref page, converter);
                if (doNotTryAgain) break;
            }
        }

        /// <summary>
        /// Goes through every device of Google: a device without an asset of its serial number is
        /// imported; with ReconcileExistingAssets and LinkAssetWithGoogle, an asset that has one
        /// gets the device's Google ID and the integration.
        /// </summary>
        public void ReconcileAndAddIfMissing(ReconciliationParams reconciliationParams)
        {
            VNProject assets = _session.Projects.Get(VNProject.ProjTemplate.Assets);
            List<ChromeOsDevice> missing = new List<ChromeOsDevice>();
            _connector.ExecuteForEachDeviceInOU("", (googleDevice, parameter) =>
            {
                ChromeOsDevice device = googleDevice.Device;
                SQLStatementBuilder sql = new SQLStatementBuilder();
                sql.AddEqualCondition(Asset.DtsFields.SerialNumber, device.SerialNumber ?? "");
                int[] ids = assets.Records.GetIDs(sql);
                if (ids.Length == 0)
                {
                    missing.Add(device);
                }
                else if (reconciliationParams.ReconcileExistingAssets && reconciliationParams.LinkAssetWithGoogle)
                {
                    FieldValueCollection values = assets.FieldValuesToSave();
                    values.Add(Asset.DtsFields.ExternalID, device.DeviceId);
                    values.Add(Asset.DtsFields.IntegrationSource, _importRule.ID);
                    assets.Records.Update(ids, values);
                }
                if (reconciliationParams.ReportDetails)
                    _importRule.Logger.LogInformation("Device " + device.SerialNumber + (ids.Length == 0 ? " has no asset, it is added" : " is the asset " + ids[0]));
            });
            if (missing.Count > 0)
            {
                ChromeOsDevices page = new ChromeOsDevices { Chromeosdevices = missing };
                new ImportProcess<ChromeOsDevice, AssetBase, ChromeOsDevices>(assets, _importRule, new ImportProcessParameters()).Import(missing, ref page, new GoogleDevice(null, _importRule, _session));
            }
        }
    }

    /// <summary>
    /// Converts the users of Google for the user import.
    /// </summary>
    internal class GoogleUserDataConverter : UserDataConverter
    {
        public GoogleUserDataConverter(MqCensusSessionCore session, ImportRule importRule, Google.Apis.Admin.Directory.directory_v1.DirectoryService directoryService) : base(session)
        {
            ImportRule = importRule;
        }
    }
}
