// Stands in for the Google Admin SDK Directory API client library (Google.Apis.Admin.Directory.directory_v1, not served here).
using Google.Apis.Admin.Directory.directory_v1.Data;
using Google.Apis.Services;
using Google.Apis.Util;

namespace Google.Apis.Admin.Directory.directory_v1
{
    /// <summary>The groups resource: admin/directory/v1/groups.</summary>
    public class GroupsResource
    {
        private readonly IClientService service;

        public GroupsResource(IClientService service)
        {
            this.service = service;
        }

        /// <summary>Lists groups (paged).</summary>
        public virtual ListRequest List()
        {
            return new ListRequest(service);
        }

        /// <summary>GET admin/directory/v1/groups.</summary>
        public class ListRequest : DirectoryBaseServiceRequest<Groups>
        {
            public ListRequest(IClientService service) : base(service)
            {
                InitParameters();
            }

            /// <summary>
            /// Only customer, pageToken and query are declared in this stub, while the library's
            /// request also takes domain, maxResults, orderBy, sortOrder and userKey.
            /// </summary>
            [RequestParameter("customer", RequestParameterType.Query)]
            public virtual string Customer { get; set; }

            [RequestParameter("pageToken", RequestParameterType.Query)]
            public virtual string PageToken { get; set; }

            [RequestParameter("query", RequestParameterType.Query)]
            public virtual string Query { get; set; }

            public override string MethodName => "list";

            public override string HttpMethod => "GET";

            public override string RestPath => "admin/directory/v1/groups";

            protected override void InitParameters()
            {
                base.InitParameters();
                AddParameter("customer", "query", false);
                AddParameter("pageToken", "query", false);
                AddParameter("query", "query", false);
            }
        }
    }
}
