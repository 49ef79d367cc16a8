// Stands in for the Google Admin SDK Directory API client library (Google.Apis.Admin.Directory.directory_v1, not served here).
using Google.Apis.Admin.Directory.directory_v1.Data;
using Google.Apis.Services;
using Google.Apis.Util;

namespace Google.Apis.Admin.Directory.directory_v1
{
    /// <summary>The domains resource: admin/directory/v1/customer/{customer}/domains.</summary>
    public class DomainsResource
    {
        private readonly IClientService service;

        public DomainsResource(IClientService service)
        {
            this.service = service;
        }

        /// <summary>Lists the customer's domains.</summary>
        public virtual ListRequest List(string customer)
        {
            return new ListRequest(service, customer);
        }

        /// <summary>GET admin/directory/v1/customer/{customer}/domains.</summary>
        public class ListRequest : DirectoryBaseServiceRequest<Domains2>
        {
            public ListRequest(IClientService service, string customer) : base(service)
            {
                Customer = customer;
                InitParameters();
            }

            [RequestParameter("customer", RequestParameterType.Path)]
            public virtual string Customer { get; private set; }

            public override string MethodName => "list";

            public override string HttpMethod => "GET";

            public override string RestPath => "admin/directory/v1/customer/{customer}/domains";

            protected override void InitParameters()
            {
                base.InitParameters();
                AddParameter("customer", "path", true);
            }
        }
    }
}
