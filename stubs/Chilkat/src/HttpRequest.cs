// Stand-in for Chilkat's HttpRequest (the Chilkat .NET library is not served here): the request
// parameters, rendered as a URL-encoded query.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Chilkat
{
    public class HttpRequest
    {
        private readonly List<KeyValuePair<string, string>> _params = new List<KeyValuePair<string, string>>();

        /// <summary>Adds a parameter, replacing one of the same name.</summary>
        public void AddParam(string name, string value)
        {
            _params.RemoveAll(p => p.Key == name);
            _params.Add(new KeyValuePair<string, string>(name, value ?? ""));
        }

        /// <summary>"name=value&amp;..." in the order added, names and values URL-encoded.</summary>
        public string GetUrlEncodedParams()
        {
            return string.Join("&", _params.Select(p => Uri.EscapeDataString(p.Key) + "=" + Uri.EscapeDataString(p.Value)));
        }
    }
}
