/*
 * Converts Entra devices read through Microsoft Graph into asset records for the base
 * AssetConverter import. The constructor opens its own AzureConnector and keeps that connector's
 * Graph client for the owner and user lookups. FillSpecificData copies fixed device properties,
 * then loosely typed AdditionalData keys, physical IDs, registered owners and registered users
 * onto the target asset. GetPageToImport supplies the next page of devices by following the
 * current page's NextPageRequest. Owners are matched to existing user accounts in the session,
 * first by external ID and then by email, while registered users are recorded by email only.
 */
using Microsoft.Graph;
using MqCenCore;
using MqUtilsNET;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Threading.Tasks;

namespace RecordImporter
{
    public class AzureDevice : AssetConverter<Device, IGraphServiceDevicesCollectionPage>
    {
        public const int MAX_RESULTS_PER_QUERY_PAGE = 100;

        private readonly GraphServiceClient _graphSvcClient;
        private readonly ImportRule _importRule;
        private readonly MqCensusSessionCore _session;
        private readonly AzureConnector _connector;

        /// <summary>
        /// Resolves the Assets project from the rule's session and takes the session from that
        /// project; FindUser searches user accounts in that session. The Graph client comes from a
        /// new AzureConnector and is null if that connector could not build it, in which case
        /// SetOwner and SetUsers fail into their own catch blocks.
        /// </summary>
        public AzureDevice(ImportRule importRule)
            : base(importRule.Session, importRule)
        {
            _assetsProject = importRule.Session.Projects.Get(VNProject.ProjTemplate.Assets);
            _session = _assetsProject.Session;

            _importRule = importRule;
            _connector = new AzureConnector(_importRule);
            _graphSvcClient = _connector.GetGraphClient();
        }

        /// <summary>
        /// Starts at MAX_RESULTS_PER_QUERY_PAGE; the setter lets the base import change it.
        /// </summary>
        public override int PageSize { get; set; } = MAX_RESULTS_PER_QUERY_PAGE;

        /// <summary>
        /// Returns true only when both arguments are non-null and no step here threw. If an
        /// exception occurs partway, fields set before the failing step stay on the target. Each
        /// helper has its own catch, so a failure inside one helper is logged and the remaining
        /// steps still run.
        /// </summary>
        public override bool FillSpecificData(Device assetSrc, AssetBase targetObject)
        {
            bool ret = false;
            try
            {
                if (assetSrc != null && targetObject != null)
                {
                    MqEventLog.LogInformation("Converting: " + assetSrc.DeviceId);

                    string deviceData = AzureImporter.PrintGraphData(assetSrc);
                    _importRule.Logger.LogInformation("assetSrc data:" + deviceData);

                    // DeviceId serves as ExternalID, ComputerName and AssetTag alike, and
                    // GetCommonID returns the same value, so all of them agree for a given device.
                    targetObject.ExternalID = assetSrc.DeviceId;
                    targetObject.AdditionalData.Add(Asset.DtsFields.ComputerName, assetSrc.DeviceId);

                    if (assetSrc.AdditionalData != null)
                    {
                        SetAdditionalData(assetSrc, targetObject);
                    }

                    if (assetSrc.ApproximateLastSignInDateTime.HasValue)
                    {
                        var lastSign = (DateTimeOffset)assetSrc.ApproximateLastSignInDateTime;
                        SetLastSign(lastSign, targetObject);
                    }

                    targetObject.AdditionalData.Add(Asset.DtsFields.Bios_Firmware_Version, assetSrc.DeviceVersion);
                    targetObject.Name = assetSrc.DisplayName;
                    targetObject.AssetTag = assetSrc.DeviceId;

                    // OnPremisesLastSyncDateTime is stored here as Source_Timestamp and again by
                    // SetActivesTimes as ActiveTimes.
                    targetObject.AdditionalData.Add(Asset.DtsFields.Source_Timestamp, assetSrc.OnPremisesLastSyncDateTime);
                    targetObject.AdditionalData.Add(Asset.DtsFields.OSName, assetSrc.OperatingSystem);
                    targetObject.AdditionalData.Add(Asset.DtsFields.OSVersion, assetSrc.OperatingSystemVersion);

                    // A null PhysicalIds list throws inside ParsePhysicalIds and is logged there,
                    // leaving Notes unchanged.
                    ParsePhysicalIds(targetObject, assetSrc.PhysicalIds);
                    // The RegisteredOwners property only decides whether the call is made;
                    // SetOwner fetches the owners from Graph again by the device's object Id.
                    // SetOwner runs before SetUsers so that a matched owner account claims
                    // PrimaryUser first.
                    if (assetSrc.RegisteredOwners != null)
                    {
                        SetOwner(targetObject, assetSrc);
                    }
                    if ( assetSrc.RegisteredUsers != null)
                    {
                        SetUsers(assetSrc, targetObject);
                    }

                    SetActivesTimes(assetSrc, targetObject);

                    ret = true;
                }
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
            }

            return ret;
        }

        /// <summary>
        /// Same DeviceId that FillSpecificData writes to ExternalID and AssetTag.
        /// </summary>
        public override string GetCommonID(Device sourceEntity)
        {
            return sourceEntity.DeviceId;
        }

        /// <summary>
        /// Fetches the page after param2 by following its NextPageRequest and returns it in
        /// nextPageToImport; param2 itself is not reassigned. When there is no next page, or the
        /// request does not reach RanToCompletion, nextPageToImport keeps the value the caller
        /// passed in, and the result is true only if that value is non-null. An exception is logged
        /// and gives false.
        /// </summary>
        public override bool GetPageToImport(object param1, ref IGraphServiceDevicesCollectionPage param2, ref IList<Device> nextPageToImport)
        {
            bool found = false;
            try
            {
                if (param2 != null)
                {
                    if (param2.NextPageRequest != null)
                    {
                        Task<IGraphServiceDevicesCollectionPage> reqOnDev;
                        reqOnDev = param2.NextPageRequest.GetAsync();

                        Connector.WaitForTask(reqOnDev);

                        if (reqOnDev.Status == TaskStatus.RanToCompletion)
                        {
                            nextPageToImport = reqOnDev.Result;
                        }
                    }

                    if (nextPageToImport != null)
                    {
                        _importRule.Logger.LogInformation("GetPageToImport, SN of next page: PENDING");

                        found = true;
                    }
                }
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
            }

            return found;
        }

        /// <summary>
        /// Accepts every device; no filtering happens at this stage.
        /// </summary>
        public override bool ValidateAdd(Device objectToAdd, ImportProcess<Device, AssetBase, IGraphServiceDevicesCollectionPage> importProcess)
        {
            return true;
        }

        /// <summary>
        /// Matches a Graph user to a session user account, first by its object Id as external ID
        /// and then by mail only when the first search found nothing. Returns null when neither
        /// search matches or a lookup throws; the exception is logged at Verbose level.
        /// </summary>
        private UserAccount FindUser(User owner)
        {
            UserAccount dbuser = null;
            try
            {
                // Searching First with External ID.
                if (owner.Id != null)
                {
                    dbuser = _session.UserAccounts.FirstWithExternalID(owner.Id);
                }

                // Searching with Email
                if (owner.Mail != null && dbuser == null)
                {
                    dbuser = _session.UserAccounts.FirstWithEmail(owner.Mail);
                }
            }
            catch (Exception ex)
            {
                MqEventLog.LogError("Error on bringing User data" + ex, MqEventLog.EventLogLevel.Verbose);
            }
            return dbuser;
        }

        /// <summary>
        /// Appends one numbered line per physical ID to the asset's Notes: two IDs add a header
        /// line followed by lines starting [0] text: and [1] text:. Notes is appended to, not
        /// replaced, so earlier notes stay.
        /// </summary>
        private void ParsePhysicalIds(AssetBase assetToImport, IEnumerable<string> physicalIds)
        {
            try
            {
                StringBuilder sb = new StringBuilder();
                sb.Append("\nParsing PhysicalIds");
                int idx = 0;
                foreach (var item in physicalIds)
                {
                    //print physicalids one by one
                    string itemToString = item.ToString();
                    sb.Append($"\n[{idx++}] text:{itemToString}");
                }
                assetToImport.Notes += sb.ToString(); 
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex, MqEventLog.EventLogLevel.Critical);
            }
        }

        /// <summary>
        /// ActiveTimes takes OnPremisesLastSyncDateTime, the same value FillSpecificData stores as
        /// Source_Timestamp.
        /// </summary>
        private void SetActivesTimes(Device assetSrc, AssetBase assetToImport)
        {
            try
            {
                assetToImport.AdditionalData.Add(Asset.DtsFields.ActiveTimes, assetSrc.OnPremisesLastSyncDateTime);

            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex, MqEventLog.EventLogLevel.Critical);
            }
        }

        /// <summary>
        /// Maps selected keys of the device's untyped AdditionalData dictionary onto asset fields.
        /// Keys are compared case-sensitively, and unknown keys and null values are skipped. One
        /// try covers the whole loop, so a value that DateTime.Parse rejects ends the loop and
        /// later keys are not mapped.
        /// </summary>
        private void SetAdditionalData(Device assetSrc, AssetBase assetToImport)
        {
            try
            {
                foreach (KeyValuePair<string, object> item in assetSrc.AdditionalData)
                {
                    string property = item.Key;

                    if (item.Value != null)
                    {
                        var value = item.Value.ToString();
                        switch (property)
                        {
                            case "createdDateTime":
                                // Parsed with the invariant culture so the result does not depend
                                // on the machine's locale. Unlike registrationDateTime, this key
                                // has no empty check, so an empty value reaches DateTime.Parse and
                                // throws.
                                assetToImport.AdditionalData.Add(Asset.DtsFields.Source_Enrollment_Time, DateTime.Parse(value, CultureInfo.InvariantCulture));
                                break;
                            case "deviceCategory":
                                if (!String.IsNullOrEmpty(value))
                                {
                                    // Virtual Machine only marks Is_Virtual and leaves AssetType
                                    // unchanged. IPad sets the pad type. Any other category, such
                                    // as Laptop, sets the desktop type and keeps the raw category
                                    // as Assignee_Category. Matching is exact, so ipad falls to
                                    // the default branch.
                                    switch (value)
                                    {
                                        case "Virtual Machine":
                                            assetToImport.AdditionalData.Add(Asset.DtsFields.Is_Virtual, MqUtilsNET.YesNo.Values.Yes);
                                            break;
                                        case "IPad":
                                            assetToImport.AssetType = (int)Asset.AssetType.Device_Pad;
                                            break;
                                        default:
                                            assetToImport.AssetType = (int)Asset.AssetType.Device_Desktop;
                                            assetToImport.AdditionalData.Add(Asset.DtsFields.Assignee_Category, value);
                                            break;
                                    }
                                }
                                break;
                            case "DomainName":
                                if (!String.IsNullOrEmpty(value))
                                {
                                    assetToImport.AdditionalData.Add(Asset.DtsFields.Domain_Name, value);
                                }
                                break;
                            case "managementType":
                                if (!String.IsNullOrEmpty(value))
                                {
                                    assetToImport.AdditionalData.Add(Asset.DtsFields.Managed, value);
                                }
                                break;
                            case "manufacturer":
                                if (!String.IsNullOrEmpty(value))
                                {
                                    assetToImport.AdditionalData.Add(Asset.DtsFields.Manufacturer, value);
                                }
                                break;
                            case "model":
                                if (!String.IsNullOrEmpty(value))
                                {
                                    assetToImport.AdditionalData.Add(Asset.DtsFields.Model, value);
                                }
                                break;
                            case "registrationDateTime":
                                if (!String.IsNullOrEmpty(value))
                                {
                                    assetToImport.AdditionalData.Add(Asset.DtsFields.Last_Imported_Date, DateTime.Parse(value, CultureInfo.InvariantCulture));
                                }
                                break;
                            case "extensionAttributes":
                                if (!String.IsNullOrEmpty(value))
                                {
                                // Passes the whole key/value pair, not its string form, to
                                // AzureImporter.ParseExtensionAttributes.
                                AzureImporter.ParseExtensionAttributes(assetToImport, item);
                                }
                                break;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex, MqEventLog.EventLogLevel.Critical);
            }
        }

        /// <summary>
        /// Stores value.DateTime, the clock time without its offset, so a sign-in time at +02:00 is
        /// kept as written rather than converted to UTC.
        /// </summary>
        private void SetLastSign(DateTimeOffset value, AssetBase assetToImport)
        {
            try
            {
                assetToImport.AdditionalData.Add(Asset.DtsFields.LastActiveTime, value.DateTime);
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex, MqEventLog.EventLogLevel.Critical);
            }
        }

        /// <summary>
        /// Queries the device's registered owners by its object Id. For the first User with a mail
        /// address who matches a session account, it sets PrimaryUser to that account's ID; once
        /// PrimaryUser is set, later owners are only logged. Only the first page of owners is read,
        /// and OfType skips owners that are not users.
        /// </summary>
        private void SetOwner(AssetBase assetToImport, Device assetSrc)
        {
            try
            {
                Task<IDeviceRegisteredOwnersCollectionWithReferencesPage> reqRegisteredOwners = _graphSvcClient.Devices[assetSrc.Id].RegisteredOwners.Request().GetAsync();
                Connector.WaitForTask(reqRegisteredOwners);
                if (reqRegisteredOwners.Status == TaskStatus.RanToCompletion)
                {
                    if (reqRegisteredOwners.Result != null)
                    {
                        foreach (User owner in reqRegisteredOwners.Result.OfType<User>())
                        {
                            if (!String.IsNullOrEmpty(owner.Mail))
                            {
                                MqEventLog.LogInformation("Setting owner to:" + owner.DisplayName + " On device:" + assetSrc.DeviceId);

                                if (assetToImport.PrimaryUser == null)
                                {
                                    UserAccount us = FindUser(owner);
                                    if (us != null)
                                    {
                                        assetToImport.PrimaryUser = us.ID.ToString();
                                    }
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                MqEventLog.LogError("Error on bringing Owner data" + ex, MqEventLog.EventLogLevel.Verbose);
            }
        }

        /// <summary>
        /// Adds the mail of every registered User with a mail address to RecentUsers, and sets
        /// PrimaryUser to the first such mail only when SetOwner left it null. PrimaryUser
        /// therefore holds either an account ID from SetOwner or a mail address from here. Only the
        /// first page of users is read.
        /// </summary>
        private void SetUsers(Device assetSrc, AssetBase assetToImport)
        {
            try
            {
                Task<IDeviceRegisteredUsersCollectionWithReferencesPage> reqRegisteredUsers = _graphSvcClient.Devices[assetSrc.Id].RegisteredUsers.Request().GetAsync();
                Connector.WaitForTask(reqRegisteredUsers);
                if (reqRegisteredUsers.Status == TaskStatus.RanToCompletion)
                {
                    if (reqRegisteredUsers.Result != null)
                    {
                        foreach (User user in reqRegisteredUsers.Result.OfType<User>())
                        {
                            if (!String.IsNullOrEmpty(user.Mail))
                            {
                                MqEventLog.LogInformation("Setting owner to:" + user.DisplayName + " On device:" + assetSrc.DeviceId);

                                if (assetToImport.PrimaryUser == null)
                                {
                                    assetToImport.PrimaryUser = user.Mail;
                                }
                                assetToImport.RecentUsers.Add(user.Mail);
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                MqEventLog.LogError("Error on bringing Owner data" + ex, MqEventLog.EventLogLevel.Verbose);
            }
        }
    }
}
