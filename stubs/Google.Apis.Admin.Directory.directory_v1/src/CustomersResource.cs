// Stands in for the Google Admin SDK Directory API client library (Google.Apis.Admin.Directory.directory_v1, not served here).
using Google.Apis.Services;
using Google.Apis.Util;

namespace Google.Apis.Admin.Directory.directory_v1
{
    /// <summary>The customers resource: admin/directory/v1/customers/{customerKey}.</summary>
    public class CustomersResource
    {
        /// <summary>
        /// The library's CustomersResource also offers Patch and Update, while this stub has only
        /// Get.
        /// </summary>
        private readonly IClientService service;

        public CustomersResource(IClientService service)
        {
            this.service = service;
        }

        /// <summary>Gets a customer account.</summary>
        public virtual GetRequest Get(string customerKey)
        {
            return new GetRequest(service, customerKey);
        }

        /// <summary>GET admin/directory/v1/customers/{customerKey}.</summary>
        public class GetRequest : DirectoryBaseServiceRequest<Data.Customer>
        {
            public GetRequest(IClientService service, string customerKey) : base(service)
            {
                CustomerKey = customerKey;
                InitParameters();
            }

            [RequestParameter("customerKey", RequestParameterType.Path)]
            public virtual string CustomerKey { get; private set; }

            public override string MethodName => "get";

            public override string HttpMethod => "GET";

            public override string RestPath => "admin/directory/v1/customers/{customerKey}";

            protected override void InitParameters()
            {
                base.InitParameters();
                AddParameter("customerKey", "path", true);
            }
        }
    }
}
