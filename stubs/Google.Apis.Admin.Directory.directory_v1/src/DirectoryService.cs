// Stands in for the Google Admin SDK Directory API client library (Google.Apis.Admin.Directory.directory_v1, not served here).
// Built on the served Google.Apis: the requests below make the real REST calls of the Admin SDK Directory API v1.
using System.Collections.Generic;
using Google.Apis.Discovery;
using Google.Apis.Requests;
using Google.Apis.Services;

namespace Google.Apis.Admin.Directory.directory_v1
{
    /// <summary>The Admin SDK Directory API v1 service.</summary>
    public class DirectoryService : BaseClientService
    {
        /// <summary>Google's endpoint, used when the initializer gives no BaseUri.</summary>
        private const string DefaultBaseUri = "https://admin.googleapis.com/";

        /// <summary>Creates the service; the initializer's BaseUri, when set, replaces Google's endpoint.</summary>
        public DirectoryService(Initializer initializer) : base(initializer)
        {
            Chromeosdevices = new ChromeosdevicesResource(this);
            Customer = new CustomerResource(this);
            Customers = new CustomersResource(this);
            Domains = new DomainsResource(this);
            Groups = new GroupsResource(this);
            Members = new MembersResource(this);
            Orgunits = new OrgunitsResource(this);
            Users = new UsersResource(this);
        }

        public override string Name => "admin";

        public override string BaseUri => GetEffectiveUri(BaseUriOverride, DefaultBaseUri);

        public override string BasePath => "";

        public override IList<string> Features => new string[0];

        public virtual ChromeosdevicesResource Chromeosdevices { get; }

        public virtual CustomerResource Customer { get; }

        public virtual CustomersResource Customers { get; }

        public virtual DomainsResource Domains { get; }

        public virtual GroupsResource Groups { get; }

        public virtual MembersResource Members { get; }

        public virtual OrgunitsResource Orgunits { get; }

        public virtual UsersResource Users { get; }
    }

    /// <summary>Base of the Directory requests: the served ClientServiceRequest builds the URL from RestPath and the registered parameters.</summary>
    public abstract class DirectoryBaseServiceRequest<TResponse> : ClientServiceRequest<TResponse>
    {
        protected DirectoryBaseServiceRequest(IClientService service) : base(service)
        {
        }

        /// <summary>Registers a path or query parameter for the served URL builder.</summary>
        protected void AddParameter(string name, string type, bool required)
        {
            RequestParameters.Add(name, new Parameter { Name = name, ParameterType = type, IsRequired = required });
        }
    }
}
