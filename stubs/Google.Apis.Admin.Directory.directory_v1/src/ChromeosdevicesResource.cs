// Stands in for the Google Admin SDK Directory API client library (Google.Apis.Admin.Directory.directory_v1, not served here).
using Google.Apis.Admin.Directory.directory_v1.Data;
using Google.Apis.Services;
using Google.Apis.Util;

namespace Google.Apis.Admin.Directory.directory_v1
{
    /// <summary>The chromeosdevices resource: admin/directory/v1/customer/{customerId}/devices/chromeos.</summary>
    public class ChromeosdevicesResource
    {
        /// <summary>
        /// Unlike the library's ChromeosdevicesResource, which also has Get and Patch requests,
        /// this stub offers only List, Action, MoveDevicesToOu and Update.
        /// </summary>
        private readonly IClientService service;

        public ChromeosdevicesResource(IClientService service)
        {
            this.service = service;
        }

        /// <summary>Lists a customer's Chrome OS devices (paged).</summary>
        public virtual ListRequest List(string customerId)
        {
            return new ListRequest(service, customerId);
        }

        /// <summary>Takes an action (deprovision, disable, reenable) on a device.</summary>
        public virtual ActionRequest Action(ChromeOsDeviceAction body, string customerId, string resourceId)
        {
            return new ActionRequest(service, body, customerId, resourceId);
        }

        /// <summary>Moves devices to an organizational unit.</summary>
        public virtual MoveDevicesToOuRequest MoveDevicesToOu(ChromeOsMoveDevicesToOu body, string customerId, string orgUnitPath)
        {
            return new MoveDevicesToOuRequest(service, body, customerId, orgUnitPath);
        }

        /// <summary>Updates a device's updatable fields.</summary>
        public virtual UpdateRequest Update(ChromeOsDevice body, string customerId, string deviceId)
        {
            return new UpdateRequest(service, body, customerId, deviceId);
        }

        /// <summary>GET admin/directory/v1/customer/{customerId}/devices/chromeos.</summary>
        public class ListRequest : DirectoryBaseServiceRequest<ChromeOsDevices>
        {
            public ListRequest(IClientService service, string customerId) : base(service)
            {
                CustomerId = customerId;
                InitParameters();
            }

            /// <summary>Sort field.</summary>
            public enum OrderByEnum
            {
                /// <summary>
                /// This stub's OrderByEnum has only serialNumber, while the library's also offers
                /// annotatedLocation, annotatedUser, lastSync, notes and status.
                /// </summary>
                [StringValue("serialNumber")]
                SerialNumber
            }

            /// <summary>Fields returned per device.</summary>
            public enum ProjectionEnum
            {
                [StringValue("BASIC")]
                BASIC,
                [StringValue("FULL")]
                FULL
            }

            /// <summary>Sort direction.</summary>
            public enum SortOrderEnum
            {
                /// <summary>
                /// The library's SortOrderEnum also has DESCENDING, so this stub can only ask for
                /// ascending order.
                /// </summary>
                [StringValue("ASCENDING")]
                ASCENDING
            }

            [RequestParameter("customerId", RequestParameterType.Path)]
            public virtual string CustomerId { get; private set; }

            [RequestParameter("includeChildOrgunits", RequestParameterType.Query)]
            public virtual bool? IncludeChildOrgunits { get; set; }

            [RequestParameter("maxResults", RequestParameterType.Query)]
            public virtual int? MaxResults { get; set; }

            [RequestParameter("orderBy", RequestParameterType.Query)]
            public virtual OrderByEnum? OrderBy { get; set; }

            [RequestParameter("orgUnitPath", RequestParameterType.Query)]
            public virtual string OrgUnitPath { get; set; }

            [RequestParameter("pageToken", RequestParameterType.Query)]
            public virtual string PageToken { get; set; }

            [RequestParameter("projection", RequestParameterType.Query)]
            public virtual ProjectionEnum? Projection { get; set; }

            [RequestParameter("query", RequestParameterType.Query)]
            public virtual string Query { get; set; }

            [RequestParameter("sortOrder", RequestParameterType.Query)]
            public virtual SortOrderEnum? SortOrder { get; set; }

            public override string MethodName => "list";

            public override string HttpMethod => "GET";

            public override string RestPath => "admin/directory/v1/customer/{customerId}/devices/chromeos";

            protected override void InitParameters()
            {
                base.InitParameters();
                AddParameter("customerId", "path", true);
                AddParameter("includeChildOrgunits", "query", false);
                AddParameter("maxResults", "query", false);
                AddParameter("orderBy", "query", false);
                AddParameter("orgUnitPath", "query", false);
                AddParameter("pageToken", "query", false);
                AddParameter("projection", "query", false);
                AddParameter("query", "query", false);
                AddParameter("sortOrder", "query", false);
            }
        }

        /// <summary>POST admin/directory/v1/customer/{customerId}/devices/chromeos/{resourceId}/action; the answer is empty.</summary>
        public class ActionRequest : DirectoryBaseServiceRequest<string>
        {
            private readonly ChromeOsDeviceAction body;

            public ActionRequest(IClientService service, ChromeOsDeviceAction body, string customerId, string resourceId) : base(service)
            {
                this.body = body;
                CustomerId = customerId;
                ResourceId = resourceId;
                InitParameters();
            }

            [RequestParameter("customerId", RequestParameterType.Path)]
            public virtual string CustomerId { get; private set; }

            [RequestParameter("resourceId", RequestParameterType.Path)]
            public virtual string ResourceId { get; private set; }

            protected override object GetBody() => body;

            public override string MethodName => "action";

            public override string HttpMethod => "POST";

            public override string RestPath => "admin/directory/v1/customer/{customerId}/devices/chromeos/{resourceId}/action";

            protected override void InitParameters()
            {
                base.InitParameters();
                AddParameter("customerId", "path", true);
                AddParameter("resourceId", "path", true);
            }
        }

        /// <summary>POST admin/directory/v1/customer/{customerId}/devices/chromeos/moveDevicesToOu?orgUnitPath=; the answer is empty.</summary>
        public class MoveDevicesToOuRequest : DirectoryBaseServiceRequest<string>
        {
            private readonly ChromeOsMoveDevicesToOu body;

            public MoveDevicesToOuRequest(IClientService service, ChromeOsMoveDevicesToOu body, string customerId, string orgUnitPath) : base(service)
            {
                this.body = body;
                CustomerId = customerId;
                OrgUnitPath = orgUnitPath;
                InitParameters();
            }

            [RequestParameter("customerId", RequestParameterType.Path)]
            public virtual string CustomerId { get; private set; }

            [RequestParameter("orgUnitPath", RequestParameterType.Query)]
            public virtual string OrgUnitPath { get; private set; }

            protected override object GetBody() => body;

            public override string MethodName => "moveDevicesToOu";

            public override string HttpMethod => "POST";

            public override string RestPath => "admin/directory/v1/customer/{customerId}/devices/chromeos/moveDevicesToOu";

            protected override void InitParameters()
            {
                base.InitParameters();
                AddParameter("customerId", "path", true);
                AddParameter("orgUnitPath", "query", true);
            }
        }

        /// <summary>PUT admin/directory/v1/customer/{customerId}/devices/chromeos/{deviceId}.</summary>
        public class UpdateRequest : DirectoryBaseServiceRequest<ChromeOsDevice>
        {
            private readonly ChromeOsDevice body;

            public UpdateRequest(IClientService service, ChromeOsDevice body, string customerId, string deviceId) : base(service)
            {
                this.body = body;
                CustomerId = customerId;
                DeviceId = deviceId;
                InitParameters();
            }

            [RequestParameter("customerId", RequestParameterType.Path)]
            public virtual string CustomerId { get; private set; }

            [RequestParameter("deviceId", RequestParameterType.Path)]
            public virtual string DeviceId { get; private set; }

            protected override object GetBody() => body;

            public override string MethodName => "update";

            public override string HttpMethod => "PUT";

            public override string RestPath => "admin/directory/v1/customer/{customerId}/devices/chromeos/{deviceId}";

            /// <summary>
            /// The library's UpdateRequest also registers an optional projection query parameter
            /// (BASIC or FULL), which this stub has neither as a property nor as a parameter.
            /// </summary>
            protected override void InitParameters()
            {
                base.InitParameters();
                AddParameter("customerId", "path", true);
                AddParameter("deviceId", "path", true);
            }
        }
    }
}
