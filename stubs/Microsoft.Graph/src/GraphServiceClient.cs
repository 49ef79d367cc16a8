// Stands in for the Microsoft Graph SDK v4 (Microsoft.Graph 4.x, not served here).
using Azure.Core;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading;
using System.Threading.Tasks;

namespace Microsoft.Graph
{
    /// <summary>
    /// Entry point to the Graph REST API: builds requests under BaseUrl and sends them with a bearer
    /// token from the given credential.
    /// </summary>
    public class GraphServiceClient
    {
        /// <summary>The Graph v1.0 endpoint of the public cloud.</summary>
        public const string DefaultBaseUrl = "https://graph.microsoft.com/v1.0";

        /// <summary>The scope asked for when none is given.</summary>
        public const string DefaultScope = "https://graph.microsoft.com/.default";

        private static readonly HttpClient Http = new HttpClient();

        private readonly TokenCredential _credential;
        private readonly string[] _scopes;
        private string _baseUrl;

        public GraphServiceClient(TokenCredential credential, IEnumerable<string> scopes = null, string baseUrl = null)
        {
            _credential = credential ?? throw new ArgumentNullException(nameof(credential));
            _scopes = scopes?.Where(s => !string.IsNullOrEmpty(s)).ToArray();
            if (_scopes == null || _scopes.Length == 0)
            {
                _scopes = new[] { DefaultScope };
            }

            BaseUrl = baseUrl;
        }

        /// <summary>Root of every request path, without a trailing slash.</summary>
        public string BaseUrl
        {
            get { return _baseUrl; }
            set { _baseUrl = (string.IsNullOrEmpty(value) ? DefaultBaseUrl : value).TrimEnd('/'); }
        }

        /// <summary>/devices</summary>
        public GraphServiceDevicesCollectionRequestBuilder Devices => new GraphServiceDevicesCollectionRequestBuilder(BaseUrl + "/devices", this);

        /// <summary>/groups</summary>
        public GraphServiceGroupsCollectionRequestBuilder Groups => new GraphServiceGroupsCollectionRequestBuilder(BaseUrl + "/groups", this);

        /// <summary>/me (the signed-in user; delegated tokens only).</summary>
        public UserRequestBuilder Me => new UserRequestBuilder(BaseUrl + "/me", this);

        /// <summary>/deviceManagement (Intune).</summary>
        public DeviceManagementRequestBuilder DeviceManagement => new DeviceManagementRequestBuilder(BaseUrl + "/deviceManagement", this);

        /// <summary>
        /// GETs an absolute URL and reads the JSON answer as T; a non-success status throws
        /// ServiceException.
        /// </summary>
        internal async Task<T> GetAsync<T>(string url, CancellationToken cancellationToken)
        {
            var token = await _credential.GetTokenAsync(new TokenRequestContext(_scopes), cancellationToken).ConfigureAwait(false);
            using (var request = new HttpRequestMessage(HttpMethod.Get, url))
            {
                request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token.Token);
                request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
                using (var response = await Http.SendAsync(request, cancellationToken).ConfigureAwait(false))
                {
                    var body = response.Content == null ? null : await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                    if (!response.IsSuccessStatusCode)
                    {
                        throw ServiceException.FromResponse(response, body);
                    }

                    try
                    {
                        return CreateSerializer().Deserialize<T>(new JsonTextReader(new StringReader(body ?? string.Empty)));
                    }
                    catch (JsonException ex)
                    {
                        throw new ServiceException(new Error { Code = "generalException", Message = "Unable to deserialize the response: " + ex.Message },
                            response.Headers, response.StatusCode, body, ex);
                    }
                }
            }
        }

        /// <summary>
        /// Dates stay text in AdditionalData (typed date properties still parse); directory
        /// objects are materialized by their @odata.type.
        /// </summary>
        private static JsonSerializer CreateSerializer()
        {
            var serializer = new JsonSerializer { DateParseHandling = DateParseHandling.None };
            serializer.Converters.Add(new DirectoryObjectConverter());
            return serializer;
        }
    }
}
