// Stands in for the Microsoft Graph SDK v4 (Microsoft.Graph 4.x, not served here).
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json.Serialization;
using System;
using System.Collections.Generic;

namespace Microsoft.Graph
{
    /// <summary>Base of all Graph resources; JSON members without a property land in AdditionalData.</summary>
    [JsonObject(NamingStrategyType = typeof(CamelCaseNamingStrategy))]
    public class Entity
    {
        public string Id { get; set; }

        /// <summary>Other JSON members by their JSON name (text stays text, objects are JObject/JArray).</summary>
        [JsonExtensionData]
        public IDictionary<string, object> AdditionalData { get; set; } = new Dictionary<string, object>();
    }

    /// <summary>microsoft.graph.directoryObject: the base of users, groups and devices in member lists.</summary>
    public class DirectoryObject : Entity
    {
    }

    /// <summary>microsoft.graph.user</summary>
    public class User : DirectoryObject
    {
        public string DisplayName { get; set; }
        public string GivenName { get; set; }
        public string Surname { get; set; }
        public string Mail { get; set; }
        public string UserPrincipalName { get; set; }
        public string Department { get; set; }
        public string JobTitle { get; set; }
        public string OfficeLocation { get; set; }
        public string MobilePhone { get; set; }
    }

    /// <summary>microsoft.graph.group</summary>
    public class Group : DirectoryObject
    {
        public string DisplayName { get; set; }
    }

    /// <summary>
    /// microsoft.graph.device (Entra). createdDateTime, deviceCategory, managementType, manufacturer,
    /// model, registrationDateTime, extensionAttributes stay in AdditionalData, where callers read them.
    /// </summary>
    public class Device : DirectoryObject
    {
        public string DeviceId { get; set; }
        public string DisplayName { get; set; }
        public int? DeviceVersion { get; set; }
        public string OperatingSystem { get; set; }
        public string OperatingSystemVersion { get; set; }
        public IEnumerable<string> PhysicalIds { get; set; }
        public DateTimeOffset? ApproximateLastSignInDateTime { get; set; }
        public DateTimeOffset? OnPremisesLastSyncDateTime { get; set; }

        /// <summary>Filled when the JSON carries registeredOwners ($expand=registeredOwners); else null.</summary>
        [JsonIgnore]
        public IDeviceRegisteredOwnersCollectionWithReferencesPage RegisteredOwners { get; set; }

        /// <summary>Filled when the JSON carries registeredUsers ($expand=registeredUsers); else null.</summary>
        [JsonIgnore]
        public IDeviceRegisteredUsersCollectionWithReferencesPage RegisteredUsers { get; set; }

        [JsonProperty("registeredOwners", ObjectCreationHandling = ObjectCreationHandling.Replace)]
        private IList<DirectoryObject> RegisteredOwnersJson
        {
            get
            {
                return RegisteredOwners;
            }
            set
            {
                var page = value == null ? null : new DeviceRegisteredOwnersCollectionWithReferencesPage();
                page?.AddRange(value);
                RegisteredOwners = page;
            }
        }

        [JsonProperty("registeredUsers", ObjectCreationHandling = ObjectCreationHandling.Replace)]
        private IList<DirectoryObject> RegisteredUsersJson
        {
            get
            {
                return RegisteredUsers;
            }
            set
            {
                var page = value == null ? null : new DeviceRegisteredUsersCollectionWithReferencesPage();
                page?.AddRange(value);
                RegisteredUsers = page;
            }
        }
    }

    /// <summary>microsoft.graph.managedDevice (Intune). Enumerations are kept as their JSON text.</summary>
    public class ManagedDevice : Entity
    {
        public string DeviceName { get; set; }
        public string ManagedDeviceName { get; set; }
        public string SerialNumber { get; set; }
        public string Manufacturer { get; set; }
        public string Model { get; set; }
        public string OperatingSystem { get; set; }
        public string OsVersion { get; set; }
        public string UserId { get; set; }
        public string UserPrincipalName { get; set; }
        public string UserDisplayName { get; set; }
        public string EmailAddress { get; set; }
        public DateTimeOffset? EnrolledDateTime { get; set; }
        public DateTimeOffset? LastSyncDateTime { get; set; }
        public string ManagementAgent { get; set; }
        public string ManagedDeviceOwnerType { get; set; }
        public string ComplianceState { get; set; }
        public string DeviceEnrollmentType { get; set; }
        public string DeviceRegistrationState { get; set; }
        public string DeviceCategoryDisplayName { get; set; }
        public string AzureADDeviceId { get; set; }
        public bool? AzureADRegistered { get; set; }
        public bool? IsEncrypted { get; set; }
        public bool? IsSupervised { get; set; }
        public string JailBroken { get; set; }
        public string Imei { get; set; }
        public string Meid { get; set; }
        public string PhoneNumber { get; set; }
        public string WiFiMacAddress { get; set; }
        public long? TotalStorageSpaceInBytes { get; set; }
        public long? FreeStorageSpaceInBytes { get; set; }
    }

    /// <summary>microsoft.graph.oAuth2PermissionGrant (delegated permission grant).</summary>
    public class OAuth2PermissionGrant : Entity
    {
        public string ClientId { get; set; }
        public string ConsentType { get; set; }
        public string PrincipalId { get; set; }
        public string ResourceId { get; set; }
        public string Scope { get; set; }
    }

    /// <summary>Reads a directory object as User, Group or Device by its @odata.type.</summary>
    internal class DirectoryObjectConverter : JsonConverter
    {
        public override bool CanWrite => false;

        public override bool CanConvert(Type objectType)
        {
            return objectType == typeof(DirectoryObject);
        }

        public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
        {
            if (reader.TokenType == JsonToken.Null)
            {
                return null;
            }

            var json = JObject.Load(reader);
            DirectoryObject item;
            // Only user, group and device are recognised here, and any other type, such as a
            // service principal, becomes a plain DirectoryObject, whereas the SDK builds the class
            // that @odata.type names.
            switch (((string)json["@odata.type"])?.ToLowerInvariant())
            {
                case "#microsoft.graph.user":
                    item = new User();
                    break;
                case "#microsoft.graph.group":
                    item = new Group();
                    break;
                case "#microsoft.graph.device":
                    item = new Device();
                    break;
                default:
                    item = new DirectoryObject();
                    break;
            }

            using (var itemReader = json.CreateReader())
            {
                serializer.Populate(itemReader, item);
            }

            return item;
        }

        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
        {
            throw new NotSupportedException();
        }
    }
}
