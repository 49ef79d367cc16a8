// Stands in for the Microsoft Graph SDK v4 (Microsoft.Graph 4.x, not served here).
namespace Microsoft.Graph
{
    /// <summary>A page of GET /devices.</summary>
    public interface IGraphServiceDevicesCollectionPage : ICollectionPage<Device, IGraphServiceDevicesCollectionPage>
    {
    }

    public class GraphServiceDevicesCollectionPage : CollectionPage<Device, IGraphServiceDevicesCollectionPage>, IGraphServiceDevicesCollectionPage
    {
    }

    /// <summary>A page of GET /devices/{id}/registeredOwners.</summary>
    public interface IDeviceRegisteredOwnersCollectionWithReferencesPage : ICollectionPage<DirectoryObject, IDeviceRegisteredOwnersCollectionWithReferencesPage>
    {
    }

    public class DeviceRegisteredOwnersCollectionWithReferencesPage : CollectionPage<DirectoryObject, IDeviceRegisteredOwnersCollectionWithReferencesPage>, IDeviceRegisteredOwnersCollectionWithReferencesPage
    {
    }

    /// <summary>A page of GET /devices/{id}/registeredUsers.</summary>
    public interface IDeviceRegisteredUsersCollectionWithReferencesPage : ICollectionPage<DirectoryObject, IDeviceRegisteredUsersCollectionWithReferencesPage>
    {
    }

    public class DeviceRegisteredUsersCollectionWithReferencesPage : CollectionPage<DirectoryObject, IDeviceRegisteredUsersCollectionWithReferencesPage>, IDeviceRegisteredUsersCollectionWithReferencesPage
    {
    }

    /// <summary>A page of GET /groups.</summary>
    public interface IGraphServiceGroupsCollectionPage : ICollectionPage<Group, IGraphServiceGroupsCollectionPage>
    {
    }

    public class GraphServiceGroupsCollectionPage : CollectionPage<Group, IGraphServiceGroupsCollectionPage>, IGraphServiceGroupsCollectionPage
    {
    }

    /// <summary>A page of GET /groups/{id}/members.</summary>
    public interface IGroupMembersCollectionWithReferencesPage : ICollectionPage<DirectoryObject, IGroupMembersCollectionWithReferencesPage>
    {
    }

    public class GroupMembersCollectionWithReferencesPage : CollectionPage<DirectoryObject, IGroupMembersCollectionWithReferencesPage>, IGroupMembersCollectionWithReferencesPage
    {
    }

    /// <summary>A page of GET /deviceManagement/managedDevices.</summary>
    public interface IDeviceManagementManagedDevicesCollectionPage : ICollectionPage<ManagedDevice, IDeviceManagementManagedDevicesCollectionPage>
    {
    }

    public class DeviceManagementManagedDevicesCollectionPage : CollectionPage<ManagedDevice, IDeviceManagementManagedDevicesCollectionPage>, IDeviceManagementManagedDevicesCollectionPage
    {
    }

    /// <summary>A page of GET /me/oauth2PermissionGrants (or /users/{id}/oauth2PermissionGrants).</summary>
    public interface IUserOauth2PermissionGrantsCollectionWithReferencesPage : ICollectionPage<OAuth2PermissionGrant, IUserOauth2PermissionGrantsCollectionWithReferencesPage>
    {
    }

    public class UserOauth2PermissionGrantsCollectionWithReferencesPage : CollectionPage<OAuth2PermissionGrant, IUserOauth2PermissionGrantsCollectionWithReferencesPage>, IUserOauth2PermissionGrantsCollectionWithReferencesPage
    {
    }
}
