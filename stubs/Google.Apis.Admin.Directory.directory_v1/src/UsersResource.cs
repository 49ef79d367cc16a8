// Stands in for the Google Admin SDK Directory API client library (Google.Apis.Admin.Directory.directory_v1, not served here).
using Google.Apis.Admin.Directory.directory_v1.Data;
using Google.Apis.Services;
using Google.Apis.Util;

namespace Google.Apis.Admin.Directory.directory_v1
{
    /// <summary>The users resource: admin/directory/v1/users.</summary>
    public class UsersResource
    {
        private readonly IClientService service;

        public UsersResource(IClientService service)
        {
            this.service = service;
        }

        /// <summary>Lists users (paged).</summary>
        public virtual ListRequest List()
        {
            return new ListRequest(service);
        }

        /// <summary>Updates a user; only the fields set in the body are sent.</summary>
        public virtual UpdateRequest Update(User body, string userKey)
        {
            return new UpdateRequest(service, body, userKey);
        }

        /// <summary>GET admin/directory/v1/users.</summary>
        public class ListRequest : DirectoryBaseServiceRequest<Users>
        {
            public ListRequest(IClientService service) : base(service)
            {
                InitParameters();
            }

            /// <summary>Sort field.</summary>
            public enum OrderByEnum
            {
                /// <summary>
                /// The library can also sort by familyName and givenName; only email exists in this
                /// stub.
                /// </summary>
                [StringValue("email")]
                Email
            }

            /// <summary>Fields returned per user.</summary>
            public enum ProjectionEnum
            {
                /// <summary>
                /// The library's projection also has custom; only basic and full exist here.
                /// </summary>
                [StringValue("basic")]
                Basic,
                [StringValue("full")]
                Full
            }

            /// <summary>Administrator or public view.</summary>
            public enum ViewTypeEnum
            {
                /// <summary>
                /// The library also offers domain_public; only admin_view exists in this stub.
                /// </summary>
                [StringValue("admin_view")]
                AdminView
            }

            /// <summary>
            /// The library's request also takes domain, event, showDeleted, sortOrder and
            /// customFieldMask, which this stub does not declare.
            /// </summary>
            [RequestParameter("customer", RequestParameterType.Query)]
            public virtual string Customer { get; set; }

            [RequestParameter("maxResults", RequestParameterType.Query)]
            public virtual int? MaxResults { get; set; }

            [RequestParameter("orderBy", RequestParameterType.Query)]
            public virtual OrderByEnum? OrderBy { get; set; }

            [RequestParameter("pageToken", RequestParameterType.Query)]
            public virtual string PageToken { get; set; }

            [RequestParameter("projection", RequestParameterType.Query)]
            public virtual ProjectionEnum? Projection { get; set; }

            [RequestParameter("query", RequestParameterType.Query)]
            public virtual string Query { get; set; }

            [RequestParameter("viewType", RequestParameterType.Query)]
            public virtual ViewTypeEnum? ViewType { get; set; }

            public override string MethodName => "list";

            public override string HttpMethod => "GET";

            public override string RestPath => "admin/directory/v1/users";

            protected override void InitParameters()
            {
                base.InitParameters();
                AddParameter("customer", "query", false);
                AddParameter("maxResults", "query", false);
                AddParameter("orderBy", "query", false);
                AddParameter("pageToken", "query", false);
                AddParameter("projection", "query", false);
                AddParameter("query", "query", false);
                AddParameter("viewType", "query", false);
            }
        }

        /// <summary>PUT admin/directory/v1/users/{userKey}.</summary>
        public class UpdateRequest : DirectoryBaseServiceRequest<User>
        {
            private readonly User body;

            public UpdateRequest(IClientService service, User body, string userKey) : base(service)
            {
                this.body = body;
                UserKey = userKey;
                InitParameters();
            }

            [RequestParameter("userKey", RequestParameterType.Path)]
            public virtual string UserKey { get; private set; }

            protected override object GetBody() => body;

            public override string MethodName => "update";

            public override string HttpMethod => "PUT";

            public override string RestPath => "admin/directory/v1/users/{userKey}";

            protected override void InitParameters()
            {
                base.InitParameters();
                AddParameter("userKey", "path", true);
            }
        }
    }
}
