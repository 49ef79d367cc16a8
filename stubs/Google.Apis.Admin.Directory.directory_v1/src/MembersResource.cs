// Stands in for the Google Admin SDK Directory API client library (Google.Apis.Admin.Directory.directory_v1, not served here).
using Google.Apis.Admin.Directory.directory_v1.Data;
using Google.Apis.Services;
using Google.Apis.Util;

namespace Google.Apis.Admin.Directory.directory_v1
{
    /// <summary>The members resource: admin/directory/v1/groups/{groupKey}/members.</summary>
    public class MembersResource
    {
        private readonly IClientService service;

        public MembersResource(IClientService service)
        {
            this.service = service;
        }

        /// <summary>Lists a group's members (paged).</summary>
        public virtual ListRequest List(string groupKey)
        {
            return new ListRequest(service, groupKey);
        }

        /// <summary>GET admin/directory/v1/groups/{groupKey}/members.</summary>
        public class ListRequest : DirectoryBaseServiceRequest<Members>
        {
            public ListRequest(IClientService service, string groupKey) : base(service)
            {
                GroupKey = groupKey;
                InitParameters();
            }

            [RequestParameter("groupKey", RequestParameterType.Path)]
            public virtual string GroupKey { get; private set; }

            /// <summary>
            /// The library's request also has includeDerivedMembership and roles; besides the path
            /// key, this stub declares only maxResults and pageToken.
            /// </summary>
            [RequestParameter("maxResults", RequestParameterType.Query)]
            public virtual int? MaxResults { get; set; }

            [RequestParameter("pageToken", RequestParameterType.Query)]
            public virtual string PageToken { get; set; }

            public override string MethodName => "list";

            public override string HttpMethod => "GET";

            public override string RestPath => "admin/directory/v1/groups/{groupKey}/members";

            protected override void InitParameters()
            {
                base.InitParameters();
                AddParameter("groupKey", "path", true);
                AddParameter("maxResults", "query", false);
                AddParameter("pageToken", "query", false);
            }
        }
    }
}
