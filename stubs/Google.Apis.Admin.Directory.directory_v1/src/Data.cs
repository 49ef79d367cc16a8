// Stands in for the Google Admin SDK Directory API client library (Google.Apis.Admin.Directory.directory_v1, not served here).
// The Directory API's JSON resources, with the fields this product reads or sends; serialized by the served NewtonsoftJsonSerializer.
using System;
using System.Collections.Generic;
using Google.Apis.Requests;
using Google.Apis.Util;
using Newtonsoft.Json;

namespace Google.Apis.Admin.Directory.directory_v1.Data
{
    /// <summary>A Chrome OS device.</summary>
    public class ChromeOsDevice : IDirectResponseSchema
    {
        [JsonProperty("annotatedAssetId")]
        public virtual string AnnotatedAssetId { get; set; }

        [JsonProperty("annotatedLocation")]
        public virtual string AnnotatedLocation { get; set; }

        [JsonProperty("annotatedUser")]
        public virtual string AnnotatedUser { get; set; }

        [JsonProperty("deviceId")]
        public virtual string DeviceId { get; set; }

        [JsonProperty("model")]
        public virtual string Model { get; set; }

        [JsonProperty("notes")]
        public virtual string Notes { get; set; }

        [JsonProperty("osVersion")]
        public virtual string OsVersion { get; set; }

        [JsonProperty("status")]
        public virtual string Status { get; set; }

        /// <summary>The raw RFC 3339 "lastSync" value.</summary>
        [JsonProperty("lastSync")]
        public virtual string LastSyncRaw { get; set; }

        /// <summary>LastSyncRaw as a DateTimeOffset.</summary>
        [JsonIgnore]
        public virtual DateTimeOffset? LastSyncDateTimeOffset
        {
            get => Utilities.GetDateTimeOffsetFromString(LastSyncRaw);
            set => LastSyncRaw = Utilities.GetStringFromDateTimeOffset(value);
        }

        [JsonProperty("orgUnitPath")]
        public virtual string OrgUnitPath { get; set; }

        [JsonProperty("serialNumber")]
        public virtual string SerialNumber { get; set; }

        [JsonProperty("etag")]
        public virtual string ETag { get; set; }
    }

    /// <summary>A page of Chrome OS devices.</summary>
    public class ChromeOsDevices : IDirectResponseSchema
    {
        [JsonProperty("chromeosdevices")]
        public virtual IList<ChromeOsDevice> Chromeosdevices { get; set; }

        [JsonProperty("nextPageToken")]
        public virtual string NextPageToken { get; set; }

        [JsonProperty("etag")]
        public virtual string ETag { get; set; }
    }

    /// <summary>Body of chromeosdevices.action.</summary>
    public class ChromeOsDeviceAction : IDirectResponseSchema
    {
        [JsonProperty("action")]
        public virtual string Action { get; set; }

        [JsonProperty("deprovisionReason")]
        public virtual string DeprovisionReason { get; set; }

        public virtual string ETag { get; set; }
    }

    /// <summary>Body of chromeosdevices.moveDevicesToOu.</summary>
    public class ChromeOsMoveDevicesToOu : IDirectResponseSchema
    {
        [JsonProperty("deviceIds")]
        public virtual IList<string> DeviceIds { get; set; }

        public virtual string ETag { get; set; }
    }

    /// <summary>Body of customer.devices.chromeos.issueCommand.</summary>
    public class DirectoryChromeosdevicesIssueCommandRequest : IDirectResponseSchema
    {
        /// <summary>
        /// The library's request body also has a payload field for commands that take arguments,
        /// while this stub can send only the command type.
        /// </summary>
        [JsonProperty("commandType")]
        public virtual string CommandType { get; set; }

        public virtual string ETag { get; set; }
    }

    /// <summary>Answer of customer.devices.chromeos.issueCommand.</summary>
    public class DirectoryChromeosdevicesIssueCommandResponse : IDirectResponseSchema
    {
        /// <summary>The command's ID (an int64 sent as a JSON string).</summary>
        [JsonProperty("commandId")]
        public virtual long? CommandId { get; set; }

        public virtual string ETag { get; set; }
    }

    /// <summary>A customer account.</summary>
    public class Customer : IDirectResponseSchema
    {
        [JsonProperty("customerDomain")]
        public virtual string CustomerDomain { get; set; }

        [JsonProperty("postalAddress")]
        public virtual CustomerPostalAddress PostalAddress { get; set; }

        [JsonProperty("etag")]
        public virtual string ETag { get; set; }
    }

    /// <summary>A customer's postal address.</summary>
    public class CustomerPostalAddress : IDirectResponseSchema
    {
        [JsonProperty("countryCode")]
        public virtual string CountryCode { get; set; }

        [JsonProperty("organizationName")]
        public virtual string OrganizationName { get; set; }

        public virtual string ETag { get; set; }
    }

    /// <summary>One domain of a customer.</summary>
    public class Domains : IDirectResponseSchema
    {
        [JsonProperty("domainName")]
        public virtual string DomainName { get; set; }

        [JsonProperty("etag")]
        public virtual string ETag { get; set; }
    }

    /// <summary>The list of a customer's domains.</summary>
    public class Domains2 : IDirectResponseSchema
    {
        [JsonProperty("domains")]
        public virtual IList<Domains> Domains { get; set; }

        [JsonProperty("etag")]
        public virtual string ETag { get; set; }
    }

    /// <summary>A group.</summary>
    public class Group : IDirectResponseSchema
    {
        [JsonProperty("email")]
        public virtual string Email { get; set; }

        [JsonProperty("id")]
        public virtual string Id { get; set; }

        [JsonProperty("name")]
        public virtual string Name { get; set; }

        [JsonProperty("etag")]
        public virtual string ETag { get; set; }
    }

    /// <summary>A page of groups.</summary>
    public class Groups : IDirectResponseSchema
    {
        [JsonProperty("groups")]
        public virtual IList<Group> GroupsValue { get; set; }

        [JsonProperty("nextPageToken")]
        public virtual string NextPageToken { get; set; }

        [JsonProperty("etag")]
        public virtual string ETag { get; set; }
    }

    /// <summary>A group member (a user, group or customer).</summary>
    public class Member : IDirectResponseSchema
    {
        [JsonProperty("email")]
        public virtual string Email { get; set; }

        [JsonProperty("id")]
        public virtual string Id { get; set; }

        /// <summary>USER, GROUP or CUSTOMER.</summary>
        [JsonProperty("type")]
        public virtual string Type { get; set; }

        [JsonProperty("etag")]
        public virtual string ETag { get; set; }
    }

    /// <summary>A page of group members.</summary>
    public class Members : IDirectResponseSchema
    {
        [JsonProperty("members")]
        public virtual IList<Member> MembersValue { get; set; }

        [JsonProperty("nextPageToken")]
        public virtual string NextPageToken { get; set; }

        [JsonProperty("etag")]
        public virtual string ETag { get; set; }
    }

    /// <summary>A mobile device (named by the web app, not requested).</summary>
    public class MobileDevice : IDirectResponseSchema
    {
        /// <summary>
        /// This stub's MobileDevice keeps only etag, while the library's carries the device's
        /// fields such as model, serial number and status.
        /// </summary>
        [JsonProperty("etag")]
        public virtual string ETag { get; set; }
    }

    /// <summary>An organizational unit.</summary>
    public class OrgUnit : IDirectResponseSchema
    {
        [JsonProperty("orgUnitId")]
        public virtual string OrgUnitId { get; set; }

        [JsonProperty("orgUnitPath")]
        public virtual string OrgUnitPath { get; set; }

        [JsonProperty("etag")]
        public virtual string ETag { get; set; }
    }

    /// <summary>The list of organizational units.</summary>
    public class OrgUnits : IDirectResponseSchema
    {
        [JsonProperty("organizationUnits")]
        public virtual IList<OrgUnit> OrganizationUnits { get; set; }

        [JsonProperty("etag")]
        public virtual string ETag { get; set; }
    }

    /// <summary>A user.</summary>
    public class User : IDirectResponseSchema
    {
        [JsonProperty("id")]
        public virtual string Id { get; set; }

        [JsonProperty("name")]
        public virtual UserName Name { get; set; }

        [JsonProperty("orgUnitPath")]
        public virtual string OrgUnitPath { get; set; }

        [JsonProperty("primaryEmail")]
        public virtual string PrimaryEmail { get; set; }

        [JsonProperty("suspended")]
        public virtual bool? Suspended { get; set; }

        [JsonProperty("etag")]
        public virtual string ETag { get; set; }
    }

    /// <summary>A user's name.</summary>
    public class UserName : IDirectResponseSchema
    {
        [JsonProperty("familyName")]
        public virtual string FamilyName { get; set; }

        [JsonProperty("fullName")]
        public virtual string FullName { get; set; }

        [JsonProperty("givenName")]
        public virtual string GivenName { get; set; }

        [JsonProperty("etag")]
        public virtual string ETag { get; set; }
    }

    /// <summary>A page of users.</summary>
    public class Users : IDirectResponseSchema
    {
        [JsonProperty("users")]
        public virtual IList<User> UsersValue { get; set; }

        [JsonProperty("nextPageToken")]
        public virtual string NextPageToken { get; set; }

        [JsonProperty("etag")]
        public virtual string ETag { get; set; }
    }
}
