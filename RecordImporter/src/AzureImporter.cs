using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;

using Microsoft.Graph;
using MqCenCore;
using MqUtilsNET;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace RecordImporter
{
    /// <summary>
    /// Syncs each Entra ID integration (an import rule of the identity provider Azure): its Entra
    /// and Intune devices into the assets project and the users of its groups into the users
    /// project.
    /// </summary>
    public class AzureImporter
    {
        private readonly MqCensusSessionCore _session;

        public AzureImporter(MqCensusSessionCore session)
        {
            _session = session;
        }

        private List<ImportRule> Rules => ImportRuleCollection.Load(ImportRule.ImportEntityType.IdentityProvider, ImportRule.SourceSystemType.Azure, _session).Where(r => r.Enabled).ToList();

        /// <summary>
        /// Syncs the integrations that are due.
        /// </summary>
        public void Sync()
        {
            foreach (ImportRule rule in Rules.Where(r => r.IsTimeToRun()))
                SyncRule(rule);
        }

        /// <summary>
        /// Syncs every enabled integration now. True when one of them failed.
        /// </summary>
        public bool SyncAll()
        {
            bool failed = false;
            foreach (ImportRule rule in Rules)
                failed |= !SyncRule(rule);
            return failed;
        }

        private bool SyncRule(ImportRule rule)
        {
            try
            {
                rule.InitializeImport(false);
                AzureConnector connector = new AzureConnector(rule);
                AzureAssetImporter assetImporter = new AzureAssetImporter(rule);
                assetImporter.ImportEntraDevices(connector);
                assetImporter.ImportDevices(connector);
                UserImportRule userImportRule = new UserImportRule(_session, rule);
                AzureGroupImporter groupImporter = new AzureGroupImporter(userImportRule, _session, connector.GetGraphClient(), connector);
                foreach (MappedEntity mappedGroup in rule.MappedGroups.List.Where(g => g.Type == MappedEntity.EntityType.Group))
                {
                    foreach (Group group in (IEnumerable<Group>)connector.GetGroupRequest(userImportRule, mappedGroup) ?? Enumerable.Empty<Group>())
                        groupImporter.ImportUsers(group, group.DisplayName).Wait();
                }
                rule.FinalizeImport();
                rule.SetLastRunData();
                return true;
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
                return false;
            }
        }

        /// <summary>
        /// The object as indented JSON, for the log.
        /// </summary>
        public static string PrintGraphData(object graphObject)
        {
            return VNString.JSON_Serialize_ForDisplay(graphObject);
        }

        /// <summary>
        /// Adds the device's extension attributes that have a value to the asset's notes, a line
        /// each.
        /// </summary>
        public static void ParseExtensionAttributes(AssetBase assetToImport, KeyValuePair<string, object> extensionAttributes)
        {
            JObject attributes = extensionAttributes.Value as JObject ?? JObject.FromObject(extensionAttributes.Value);
            StringBuilder notes = new StringBuilder();
            foreach (JProperty attribute in attributes.Properties().Where(p => p.Value.Type != JTokenType.Null && p.Value.ToString() != ""))
                notes.Append("\n" + attribute.Name + ": " + attribute.Value);
            assetToImport.Notes += notes.ToString();
        }
    }

    /// <summary>
    /// Converts the Intune managed devices of a page into assets.
    /// </summary>
    public class AzureIntuneDevice : AssetConverter<ManagedDevice, IDeviceManagementManagedDevicesCollectionPage>
    {
        public const int MAX_RESULTS_PER_QUERY_PAGE = 100;

        public AzureIntuneDevice(VNProject assetsProject, ImportRule importRule, AzureConnector connector) : base(importRule.Session, importRule)
        {
            _assetsProject = assetsProject;
        }

        public override int PageSize { get; set; } = MAX_RESULTS_PER_QUERY_PAGE;

        /// <summary>
        /// iPads become tablets, everything else desktops.
        /// </summary>
        public override bool FillSpecificData(ManagedDevice sourceObj, AssetBase targetObject)
        {
            targetObject.ExternalID = sourceObj.Id;
            targetObject.SerialNumber = sourceObj.SerialNumber ?? "";
            targetObject.Name = sourceObj.DeviceName;
            bool pad = (sourceObj.Model ?? "").IndexOf("iPad", StringComparison.OrdinalIgnoreCase) >= 0 || sourceObj.OperatingSystem == "iPadOS";
            targetObject.AssetType = (int)(pad ? Asset.AssetType.Device_Pad : Asset.AssetType.Device_Desktop);
            targetObject.PrimaryUser = string.IsNullOrEmpty(sourceObj.UserPrincipalName) ? sourceObj.EmailAddress : sourceObj.UserPrincipalName;
            targetObject.AdditionalData.Add(Asset.DtsFields.ComputerName, sourceObj.DeviceName);
            targetObject.AdditionalData.Add(Asset.DtsFields.Manufacturer, sourceObj.Manufacturer);
            targetObject.AdditionalData.Add(Asset.DtsFields.Model, sourceObj.Model);
            targetObject.AdditionalData.Add(Asset.DtsFields.OSName, sourceObj.OperatingSystem);
            targetObject.AdditionalData.Add(Asset.DtsFields.OSVersion, sourceObj.OsVersion);
            targetObject.AdditionalData.Add(Asset.DtsFields.Managed, YesNo.Values.Yes);
            if (sourceObj.LastSyncDateTime.HasValue) targetObject.AdditionalData.Add(Asset.DtsFields.LastActiveTime, sourceObj.LastSyncDateTime.Value.LocalDateTime);
            if (sourceObj.EnrolledDateTime.HasValue) targetObject.AdditionalData.Add(Asset.DtsFields.Source_Enrollment_Time, sourceObj.EnrolledDateTime.Value.LocalDateTime);
            return true;
        }

        public override string GetCommonID(ManagedDevice sourceEntity)
        {
            return sourceEntity.SerialNumber;
        }

        /// <summary>
        /// Asks Graph for the page after the one in param2, which becomes that page.
        /// </summary>
        public override bool GetPageToImport(object param1, ref IDeviceManagementManagedDevicesCollectionPage param2, ref IList<ManagedDevice> nextPageToImport)
        {
            if (param2?.NextPageRequest == null) return false;
            Task<IDeviceManagementManagedDevicesCollectionPage> request = param2.NextPageRequest.GetAsync();
            Connector.WaitForTask(request);
            if (request.Status != TaskStatus.RanToCompletion) return false;
            param2 = request.Result;
            nextPageToImport = param2;
            return true;
        }
    }

    /// <summary>
    /// Converts the users of an Entra group for the user import.
    /// </summary>
    internal class AzureUserDataConverter : UserDataConverter
    {
        public AzureUserDataConverter(MqCensusSessionCore session, GraphServiceClient graphServiceClient, ImportRule importRule, Group group) : base(session)
        {
            ImportRule = importRule;
        }
    }
}
