// Stands in for the Microsoft Graph SDK v4 (Microsoft.Graph 4.x, not served here).
namespace Microsoft.Graph
{
    /// <summary>/devices; [id] addresses one device by its object id.</summary>
    public class GraphServiceDevicesCollectionRequestBuilder : CollectionRequestBuilder<Device, IGraphServiceDevicesCollectionPage>
    {
        public GraphServiceDevicesCollectionRequestBuilder(string requestUrl, GraphServiceClient client)
            : base(requestUrl, client, () => new GraphServiceDevicesCollectionPage())
        {
        }

        public DeviceRequestBuilder this[string id] => new DeviceRequestBuilder(AppendSegment(id), Client);
    }

    /// <summary>/devices/{id}</summary>
    public class DeviceRequestBuilder : BaseRequestBuilder
    {
        /// <summary>
        /// The SDK's navigation properties return dedicated request-builder interfaces, such as
        /// IDeviceRegisteredOwnersCollectionWithReferencesRequestBuilder; the ones in this stub
        /// return the generic CollectionRequestBuilder instead, so code that names those interfaces
        /// does not match it.
        /// </summary>
        public DeviceRequestBuilder(string requestUrl, GraphServiceClient client)
            : base(requestUrl, client)
        {
        }

        /// <summary>/devices/{id}/registeredOwners</summary>
        public CollectionRequestBuilder<DirectoryObject, IDeviceRegisteredOwnersCollectionWithReferencesPage> RegisteredOwners =>
            new CollectionRequestBuilder<DirectoryObject, IDeviceRegisteredOwnersCollectionWithReferencesPage>(AppendSegment("registeredOwners"), Client, () => new DeviceRegisteredOwnersCollectionWithReferencesPage());

        /// <summary>/devices/{id}/registeredUsers</summary>
        public CollectionRequestBuilder<DirectoryObject, IDeviceRegisteredUsersCollectionWithReferencesPage> RegisteredUsers =>
            new CollectionRequestBuilder<DirectoryObject, IDeviceRegisteredUsersCollectionWithReferencesPage>(AppendSegment("registeredUsers"), Client, () => new DeviceRegisteredUsersCollectionWithReferencesPage());
    }

    /// <summary>/groups; [id] addresses one group.</summary>
    public class GraphServiceGroupsCollectionRequestBuilder : CollectionRequestBuilder<Group, IGraphServiceGroupsCollectionPage>
    {
        public GraphServiceGroupsCollectionRequestBuilder(string requestUrl, GraphServiceClient client)
            : base(requestUrl, client, () => new GraphServiceGroupsCollectionPage())
        {
        }

        public GroupRequestBuilder this[string id] => new GroupRequestBuilder(AppendSegment(id), Client);
    }

    /// <summary>/groups/{id}</summary>
    public class GroupRequestBuilder : BaseRequestBuilder
    {
        public GroupRequestBuilder(string requestUrl, GraphServiceClient client)
            : base(requestUrl, client)
        {
        }

        /// <summary>/groups/{id}/members (users, groups, devices, ... by @odata.type).</summary>
        public CollectionRequestBuilder<DirectoryObject, IGroupMembersCollectionWithReferencesPage> Members =>
            new CollectionRequestBuilder<DirectoryObject, IGroupMembersCollectionWithReferencesPage>(AppendSegment("members"), Client, () => new GroupMembersCollectionWithReferencesPage());
    }

    /// <summary>/me or /users/{id}</summary>
    public class UserRequestBuilder : BaseRequestBuilder
    {
        public UserRequestBuilder(string requestUrl, GraphServiceClient client)
            : base(requestUrl, client)
        {
        }

        /// <summary>.../oauth2PermissionGrants</summary>
        public CollectionRequestBuilder<OAuth2PermissionGrant, IUserOauth2PermissionGrantsCollectionWithReferencesPage> Oauth2PermissionGrants =>
            new CollectionRequestBuilder<OAuth2PermissionGrant, IUserOauth2PermissionGrantsCollectionWithReferencesPage>(AppendSegment("oauth2PermissionGrants"), Client, () => new UserOauth2PermissionGrantsCollectionWithReferencesPage());
    }

    /// <summary>/deviceManagement</summary>
    public class DeviceManagementRequestBuilder : BaseRequestBuilder
    {
        public DeviceManagementRequestBuilder(string requestUrl, GraphServiceClient client)
            : base(requestUrl, client)
        {
        }

        /// <summary>/deviceManagement/managedDevices (Intune devices).</summary>
        public CollectionRequestBuilder<ManagedDevice, IDeviceManagementManagedDevicesCollectionPage> ManagedDevices =>
            new CollectionRequestBuilder<ManagedDevice, IDeviceManagementManagedDevicesCollectionPage>(AppendSegment("managedDevices"), Client, () => new DeviceManagementManagedDevicesCollectionPage());
    }
}
