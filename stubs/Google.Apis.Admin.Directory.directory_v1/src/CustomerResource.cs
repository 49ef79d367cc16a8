// Stands in for the Google Admin SDK Directory API client library (Google.Apis.Admin.Directory.directory_v1, not served here).
using Google.Apis.Admin.Directory.directory_v1.Data;
using Google.Apis.Services;
using Google.Apis.Util;

namespace Google.Apis.Admin.Directory.directory_v1
{
    /// <summary>The customer resource, holding customer.devices.chromeos.</summary>
    public class CustomerResource
    {
        public CustomerResource(IClientService service)
        {
            Devices = new DevicesResource(service);
        }

        public virtual DevicesResource Devices { get; }

        /// <summary>The customer.devices resource.</summary>
        public class DevicesResource
        {
            public DevicesResource(IClientService service)
            {
                Chromeos = new ChromeosResource(service);
            }

            public virtual ChromeosResource Chromeos { get; }

            /// <summary>The customer.devices.chromeos resource.</summary>
            public class ChromeosResource
            {
                /// <summary>
                /// The library's ChromeosResource also holds a nested commands resource for reading
                /// back an issued command, while this stub offers only IssueCommand.
                /// </summary>
                private readonly IClientService service;

                public ChromeosResource(IClientService service)
                {
                    this.service = service;
                }

                /// <summary>Issues a command (reboot, wipe users, powerwash, ...) to a device.</summary>
                public virtual IssueCommandRequest IssueCommand(DirectoryChromeosdevicesIssueCommandRequest body, string customerId, string deviceId)
                {
                    return new IssueCommandRequest(service, body, customerId, deviceId);
                }

                /// <summary>POST admin/directory/v1/customer/{customerId}/devices/chromeos/{deviceId}:issueCommand.</summary>
                public class IssueCommandRequest : DirectoryBaseServiceRequest<DirectoryChromeosdevicesIssueCommandResponse>
                {
                    private readonly DirectoryChromeosdevicesIssueCommandRequest body;

                    public IssueCommandRequest(IClientService service, DirectoryChromeosdevicesIssueCommandRequest body, string customerId, string deviceId) : base(service)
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

                    public override string MethodName => "issueCommand";

                    public override string HttpMethod => "POST";

                    public override string RestPath => "admin/directory/v1/customer/{customerId}/devices/chromeos/{deviceId}:issueCommand";

                    protected override void InitParameters()
                    {
                        base.InitParameters();
                        AddParameter("customerId", "path", true);
                        AddParameter("deviceId", "path", true);
                    }
                }
            }
        }
    }
}
