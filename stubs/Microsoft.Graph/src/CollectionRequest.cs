// Stands in for the Microsoft Graph SDK v4 (Microsoft.Graph 4.x, not served here).
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Microsoft.Graph
{
    /// <summary>A GET of one collection with the OData query options given; answers one page.</summary>
    public class CollectionRequest<T, TPage>
        where TPage : class
    {
        private readonly GraphServiceClient _client;
        private readonly Func<CollectionPage<T, TPage>> _newPage;
        private readonly List<KeyValuePair<string, string>> _queryOptions = new List<KeyValuePair<string, string>>();

        internal CollectionRequest(string requestUrl, GraphServiceClient client, Func<CollectionPage<T, TPage>> newPage)
        {
            RequestUrl = requestUrl;
            _client = client;
            _newPage = newPage;
        }

        /// <summary>The URL without the query options added by Filter/Select/Top/Expand.</summary>
        public string RequestUrl { get; }

        /// <summary>Adds $filter (OData expression, e.g. displayName eq 'x').</summary>
        public CollectionRequest<T, TPage> Filter(string value)
        {
            return SetOption("$filter", value);
        }

        /// <summary>Adds $select (comma-separated property names).</summary>
        public CollectionRequest<T, TPage> Select(string value)
        {
            return SetOption("$select", value);
        }

        /// <summary>Adds $expand (navigation properties to include).</summary>
        public CollectionRequest<T, TPage> Expand(string value)
        {
            return SetOption("$expand", value);
        }

        /// <summary>Adds $top (page size).</summary>
        public CollectionRequest<T, TPage> Top(int value)
        {
            return SetOption("$top", value.ToString(System.Globalization.CultureInfo.InvariantCulture));
        }

        /// <summary>The full URL sent: RequestUrl plus the escaped query options.</summary>
        public string GetHttpRequestUrl()
        {
            if (_queryOptions.Count == 0)
            {
                return RequestUrl;
            }

            var query = string.Join("&", _queryOptions.Select(o => o.Key + "=" + Uri.EscapeDataString(o.Value)));
            return RequestUrl + (RequestUrl.Contains("?") ? "&" : "?") + query;
        }

        public Task<TPage> GetAsync()
        {
            return GetAsync(CancellationToken.None);
        }

        /// <summary>
        /// Fetches the page; NextPageRequest is set from @odata.nextLink and fetches that link
        /// as given.
        /// </summary>
        public async Task<TPage> GetAsync(CancellationToken cancellationToken)
        {
            var response = await _client.GetAsync<CollectionResponse<T>>(GetHttpRequestUrl(), cancellationToken).ConfigureAwait(false);
            var page = _newPage();
            if (response?.Value != null)
            {
                page.AddRange(response.Value);
            }

            page.AdditionalData = response?.AdditionalData ?? new Dictionary<string, object>();
            if (!string.IsNullOrEmpty(response?.NextLink))
            {
                page.NextPageRequest = new CollectionRequest<T, TPage>(response.NextLink, _client, _newPage);
            }

            return page as TPage;
        }

        private CollectionRequest<T, TPage> SetOption(string name, string value)
        {
            _queryOptions.RemoveAll(o => o.Key == name);
            if (value != null)
            {
                _queryOptions.Add(new KeyValuePair<string, string>(name, value));
            }

            return this;
        }
    }

    /// <summary>What every collection page offers: the items, the next-page request and the other JSON members.</summary>
    public interface ICollectionPage<T, TPage> : IList<T>
        where TPage : class
    {
        /// <summary>The items of this page (the page itself).</summary>
        IList<T> CurrentPage { get; }

        /// <summary>Fetches @odata.nextLink; null on the last page.</summary>
        CollectionRequest<T, TPage> NextPageRequest { get; }

        /// <summary>Members of the answer other than value and @odata.nextLink (e.g. @odata.context).</summary>
        IDictionary<string, object> AdditionalData { get; set; }
    }

    /// <summary>A page of items as a mutable list.</summary>
    public class CollectionPage<T, TPage> : List<T>, ICollectionPage<T, TPage>
        where TPage : class
    {
        public IList<T> CurrentPage => this;

        public CollectionRequest<T, TPage> NextPageRequest { get; set; }

        public IDictionary<string, object> AdditionalData { get; set; } = new Dictionary<string, object>();
    }

    /// <summary>The JSON of a collection answer: {"value": [...], "@odata.nextLink": "..."}.</summary>
    internal class CollectionResponse<T>
    {
        [JsonProperty("value")]
        public List<T> Value { get; set; }

        [JsonProperty("@odata.nextLink")]
        public string NextLink { get; set; }

        [JsonExtensionData]
        public IDictionary<string, object> AdditionalData { get; set; }
    }

    /// <summary>Base of the request builders: the URL of a resource and the client that sends.</summary>
    public class BaseRequestBuilder
    {
        public BaseRequestBuilder(string requestUrl, GraphServiceClient client)
        {
            RequestUrl = requestUrl;
            Client = client;
        }

        public string RequestUrl { get; }

        public GraphServiceClient Client { get; }

        /// <summary>RequestUrl plus one path segment (escaped).</summary>
        protected string AppendSegment(string segment)
        {
            return RequestUrl + "/" + Uri.EscapeDataString(segment ?? string.Empty);
        }
    }

    /// <summary>Builds GET requests of one collection.</summary>
    public class CollectionRequestBuilder<T, TPage> : BaseRequestBuilder
        where TPage : class
    {
        private readonly Func<CollectionPage<T, TPage>> _newPage;

        public CollectionRequestBuilder(string requestUrl, GraphServiceClient client, Func<CollectionPage<T, TPage>> newPage)
            : base(requestUrl, client)
        {
            _newPage = newPage;
        }

        public CollectionRequest<T, TPage> Request()
        {
            return new CollectionRequest<T, TPage>(RequestUrl, Client, _newPage);
        }
    }
}
