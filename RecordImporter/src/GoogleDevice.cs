using System;
using System.Collections.Generic;

using Google.Apis.Admin.Directory.directory_v1;
using Google.Apis.Admin.Directory.directory_v1.Data;
using MqCenCore;
using MqUtilsNET;

namespace RecordImporter
{
    /// <summary>
    /// A Chrome OS device of Google: the converter that imports the devices of a page as assets,
    /// and the device that an asset's values are written back to.
    /// </summary>
    public class GoogleDevice : AssetConverter<ChromeOsDevice, ChromeOsDevices>
    {
        public const int MAX_RESULTS_PER_QUERY_PAGE = 100;
        /// <summary>
        /// Google's status of a device in use.
        /// </summary>
        public const string STATUS_ACTIVE = "ACTIVE";

        private readonly ImportRule _importRule;
        private readonly MqCensusSessionCore _session;

        public GoogleDevice(ChromeOsDevice device, ImportRule importRule, MqCensusSessionCore session) : base(session, importRule)
        {
            Device = device;
            _importRule = importRule;
            _session = session;
        }

        /// <summary>
        /// The device; null for a converter that has none yet.
        /// </summary>
        public ChromeOsDevice Device { get; private set; }

        /// <summary>
        /// The request of the pages of devices, which the next page is asked with.
        /// </summary>
        public ChromeosdevicesResource.ListRequest PageRequest { get; set; }

        public override int PageSize { get; set; } = MAX_RESULTS_PER_QUERY_PAGE;

        public override bool FillSpecificData(ChromeOsDevice sourceObj, AssetBase targetObject)
        {
            targetObject.ExternalID = sourceObj.DeviceId;
            targetObject.SerialNumber = sourceObj.SerialNumber;
            targetObject.Name = string.IsNullOrEmpty(sourceObj.AnnotatedAssetId) ? sourceObj.SerialNumber : sourceObj.AnnotatedAssetId;
            targetObject.AssetType = (int)Asset.AssetType.Device_Desktop;
            targetObject.AdditionalData.Add(Asset.DtsFields.Organizational_Unit, sourceObj.OrgUnitPath);
            targetObject.AdditionalData.Add(Asset.DtsFields.Model, sourceObj.Model);
            targetObject.AdditionalData.Add(Asset.DtsFields.OSVersion, sourceObj.OsVersion);
            targetObject.AdditionalData.Add(Asset.DtsFields.Managed, YesNo.Values.Yes);
            if (sourceObj.Status == STATUS_ACTIVE) targetObject.AdditionalData.Add(Asset.DtsFields.State, Asset.State.Active);
            if (sourceObj.LastSyncDateTimeOffset.HasValue) targetObject.AdditionalData.Add(Asset.DtsFields.Source_Timestamp, sourceObj.LastSyncDateTimeOffset.Value.LocalDateTime);
            return true;
        }

        public override string GetCommonID(ChromeOsDevice sourceEntity)
        {
            return sourceEntity.SerialNumber;
        }

        /// <summary>
        /// Asks Google for the page after the one in param2, which becomes that page.
        /// </summary>
        public override bool GetPageToImport(object param1, ref ChromeOsDevices param2, ref IList<ChromeOsDevice> nextPageToImport)
        {
            if (PageRequest == null || string.IsNullOrEmpty(param2?.NextPageToken)) return false;
            PageRequest.PageToken = param2.NextPageToken;
            param2 = GoogleConnector.ExecuteRequest(PageRequest, _importRule, out bool doNotTryAgain);
            nextPageToImport = param2?.Chromeosdevices;
            return nextPageToImport != null;
        }

        /// <summary>
        /// Sets the device's annotations from the asset: its tag, location, notes and, with
        /// includeUser, the user it is allocated to (else its primary user). A device that Google
        /// has not given is made from the asset's Google ID and serial number. With
        /// onlyIfGoogleEmpty, only annotations that Google lacks are set. True when the device
        /// has an ID and an annotation changed.
        /// </summary>
        public bool LoadFromAsset_ToUpdateInGoogle(AssetBase asset, bool includeUser, bool onlyIfGoogleEmpty)
        {
            if (Device == null) Device = new ChromeOsDevice { DeviceId = asset.ExternalID, SerialNumber = asset.SerialNumber };
            if (string.IsNullOrEmpty(Device.DeviceId)) return false;
            bool changed = false;
            string location = _session.Locations.Get(asset.AdditionalData.GetValueL(Asset.DtsFields.Location))?.ShortName;
            changed |= Annotate(asset.AssetTag, Device.AnnotatedAssetId, v => Device.AnnotatedAssetId = v, onlyIfGoogleEmpty);
            changed |= Annotate(location, Device.AnnotatedLocation, v => Device.AnnotatedLocation = v, onlyIfGoogleEmpty);
            changed |= Annotate(asset.Notes, Device.Notes, v => Device.Notes = v, onlyIfGoogleEmpty);
            if (includeUser)
            {
                UserAccount allocatedTo = _session.UserAccounts.Get(asset.AllocatedToPerson);
                string user = allocatedTo?.DtsRecUser.GetFieldValueS(UserAccount.DtsFields.Email_1);
                changed |= Annotate(string.IsNullOrEmpty(user) ? asset.PrimaryUser : user, Device.AnnotatedUser, v => Device.AnnotatedUser = v, onlyIfGoogleEmpty);
            }
            return changed;
        }

        private static bool Annotate(string value, string googleValue, Action<string> set, bool onlyIfGoogleEmpty)
        {
            if (string.IsNullOrEmpty(value) || value == googleValue || (onlyIfGoogleEmpty && !string.IsNullOrEmpty(googleValue))) return false;
            set(value);
            return true;
        }
    }
}
