// Stands in for the Google Admin SDK Directory API client library (Google.Apis.Admin.Directory.directory_v1, not served here).
using Google.Apis.Admin.Directory.directory_v1.Data;
using Google.Apis.Services;
using Google.Apis.Util;

namespace Google.Apis.Admin.Directory.directory_v1
{
    /// <summary>The orgunits resource: admin/directory/v1/customer/{customerId}/orgunits.</summary>
    public class OrgunitsResource
    {
        private readonly IClientService service;

        public OrgunitsResource(IClientService service)
        {
            this.service = service;
        }

        /// <summary>Gets an organizational unit by its full path (without the leading slash) or its ID.</summary>
        public virtual GetRequest Get(string customerId, string orgUnitPath)
        {
            return new GetRequest(service, customerId, orgUnitPath);
        }

        /// <summary>Lists organizational units.</summary>
        public virtual ListRequest List(string customerId)
        {
            return new ListRequest(service, customerId);
        }

        /// <summary>GET admin/directory/v1/customer/{customerId}/orgunits/{orgUnitPath=**}; the path keeps its slashes.</summary>
        public class GetRequest : DirectoryBaseServiceRequest<OrgUnit>
        {
            public GetRequest(IClientService service, string customerId, string orgUnitPath) : base(service)
            {
                CustomerId = customerId;
                OrgUnitPath = orgUnitPath;
                InitParameters();
            }

            [RequestParameter("customerId", RequestParameterType.Path)]
            public virtual string CustomerId { get; private set; }

            [RequestParameter("orgUnitPath", RequestParameterType.Path)]
            public virtual string OrgUnitPath { get; private set; }

            public override string MethodName => "get";

            public override string HttpMethod => "GET";

            public override string RestPath => "admin/directory/v1/customer/{customerId}/orgunits/{+orgUnitPath}";

            protected override void InitParameters()
            {
                base.InitParameters();
                AddParameter("customerId", "path", true);
                AddParameter("orgUnitPath", "path", true);
            }
        }

        /// <summary>GET admin/directory/v1/customer/{customerId}/orgunits.</summary>
        public class ListRequest : DirectoryBaseServiceRequest<OrgUnits>
        {
            public ListRequest(IClientService service, string customerId) : base(service)
            {
                CustomerId = customerId;
                InitParameters();
            }

            /// <summary>Which units are returned.</summary>
            public enum TypeEnum
            {
                /// <summary>
                /// The library's TypeEnum also offers Children; only All exists in this stub.
                /// </summary>
                [StringValue("all")]
                All
            }

            [RequestParameter("customerId", RequestParameterType.Path)]
            public virtual string CustomerId { get; private set; }

            [RequestParameter("orgUnitPath", RequestParameterType.Query)]
            public virtual string OrgUnitPath { get; set; }

            [RequestParameter("type", RequestParameterType.Query)]
            public virtual TypeEnum? Type { get; set; }

            public override string MethodName => "list";

            public override string HttpMethod => "GET";

            public override string RestPath => "admin/directory/v1/customer/{customerId}/orgunits";

            protected override void InitParameters()
            {
                base.InitParameters();
                AddParameter("customerId", "path", true);
                AddParameter("orgUnitPath", "query", false);
                AddParameter("type", "query", false);
            }
        }
    }
}
