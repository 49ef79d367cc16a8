// Stand-in for the outside web services the product calls (not reachable here): the route table
// that every stand-in service adds its endpoints to, and the request and reply it works with.
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Net;
using Newtonsoft.Json.Linq;

namespace StandInServer
{
    /// <summary>
    /// One incoming request: the normalised path, query, headers, body and the values taken from
    /// the path's {name} segments; BaseUrl is the scheme, host and port it came to.
    /// </summary>
    public class Request
    {
        public string Method;
        public string BaseUrl = "";
        public string Path;
        public Dictionary<string, string> Query = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        public NameValueCollection Headers = new NameValueCollection();
        public string Body = "";

        /// <summary>The body's bytes as sent (after gzip), for uploads; Body is their text.</summary>
        public byte[] Content = new byte[0];

        public Dictionary<string, string> Values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Builds the request from the raw URL, so that a path such as "//API/token" is kept as
        /// sent and then normalised to "/API/token".
        /// </summary>
        public static Request From(HttpListenerRequest raw)
        {
            var request = new Request { Method = raw.HttpMethod.ToUpperInvariant(), Headers = raw.Headers };
            request.BaseUrl = raw.Url.GetLeftPart(UriPartial.Authority);
            string url = raw.RawUrl ?? "/";
            int question = url.IndexOf('?');
            string query = question < 0 ? "" : url.Substring(question + 1);
            request.Path = NormalisePath(Uri.UnescapeDataString(question < 0 ? url : url.Substring(0, question)));
            request.Query = ParseForm(query);
            if (raw.HasEntityBody)
            {
                // Google's client library sends its bodies gzipped.
                Stream body = string.Equals(raw.Headers["Content-Encoding"], "gzip", StringComparison.OrdinalIgnoreCase)
                    ? new System.IO.Compression.GZipStream(raw.InputStream, System.IO.Compression.CompressionMode.Decompress) : raw.InputStream;
                using (var bytes = new MemoryStream())
                {
                    body.CopyTo(bytes);
                    request.Content = bytes.ToArray();
                }
                using (var reader = new StreamReader(new MemoryStream(request.Content), raw.ContentEncoding))
                {
                    request.Body = reader.ReadToEnd();
                }
            }
            return request;
        }

        /// <summary>Collapses repeated slashes and drops a trailing slash ("//a//b/" gives "/a/b").</summary>
        public static string NormalisePath(string path)
        {
            return "/" + string.Join("/", path.Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries));
        }

        /// <summary>Parses "a=1&amp;b=x+y" (a query string or a form body) into names and values.</summary>
        public static Dictionary<string, string> ParseForm(string text)
        {
            var values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (string pair in (text ?? "").Split('&'))
            {
                if (pair.Length == 0)
                {
                    continue;
                }
                int equals = pair.IndexOf('=');
                string name = equals < 0 ? pair : pair.Substring(0, equals);
                string value = equals < 0 ? "" : pair.Substring(equals + 1);
                values[Decode(name)] = Decode(value);
            }
            return values;
        }

        private static string Decode(string text)
        {
            return Uri.UnescapeDataString(text.Replace('+', ' '));
        }

        /// <summary>A query value as a number, or the default when missing or not a number.</summary>
        public int QueryInt(string name, int defaultValue)
        {
            return Query.TryGetValue(name, out string text) && int.TryParse(text, out int value) ? value : defaultValue;
        }
    }

    /// <summary>A JSON answer with its status and any extra headers.</summary>
    public class Reply
    {
        public int Status;
        public JToken Body;
        public Dictionary<string, string> Headers = new Dictionary<string, string>();

        public static Reply Json(int status, JToken body)
        {
            return new Reply { Status = status, Body = body };
        }

        public static Reply Ok(JToken body)
        {
            return Json(200, body);
        }

        public static Reply NotFound()
        {
            return Json(404, new JObject { ["error"] = "not found" });
        }

        public static Reply Unauthorized(string error)
        {
            return Json(401, new JObject { ["error"] = error });
        }
    }

    /// <summary>
    /// The route table. A pattern is a path whose "{name}" segments match any one segment and
    /// whose last segment may be "{*name}", matching one or more segments (kept with their "/");
    /// paths are matched case-insensitively. The first route that matches method and path answers.
    /// </summary>
    public static class Routes
    {
        private class Route
        {
            public string Method;
            public string[] Segments;
            public Func<Request, Reply> Handler;
        }

        private static readonly List<Route> table = new List<Route>();

        /// <summary>Adds a route, e.g. Add("GET", "/ws/v1/student/{id}", handler).</summary>
        public static void Add(string method, string pattern, Func<Request, Reply> handler)
        {
            table.Add(new Route
            {
                Method = method.ToUpperInvariant(),
                Segments = Request.NormalisePath(pattern).Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries),
                Handler = handler,
            });
        }

        /// <summary>Runs the handler of the matching route, or answers 404.</summary>
        public static Reply Dispatch(Request request)
        {
            string[] segments = request.Path.Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries);
            foreach (Route route in table.Where(r => r.Method == request.Method && Fits(r.Segments, segments.Length)))
            {
                var values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                bool match = true;
                for (int i = 0; i < route.Segments.Length && match; i++)
                {
                    string part = route.Segments[i];
                    if (part.StartsWith("{*") && part.EndsWith("}"))
                    {
                        values[part.Substring(2, part.Length - 3)] = string.Join("/", segments.Skip(i));
                    }
                    else if (part.StartsWith("{") && part.EndsWith("}"))
                    {
                        values[part.Substring(1, part.Length - 2)] = segments[i];
                    }
                    else
                    {
                        match = string.Equals(part, segments[i], StringComparison.OrdinalIgnoreCase);
                    }
                }
                if (match)
                {
                    request.Values = values;
                    return route.Handler(request);
                }
            }
            return Reply.NotFound();
        }

        /// <summary>True when a path of that many segments can match the pattern's segments.</summary>
        private static bool Fits(string[] pattern, int count)
        {
            bool rest = pattern.Length > 0 && pattern[pattern.Length - 1].StartsWith("{*");
            return rest ? count >= pattern.Length : count == pattern.Length;
        }
    }
}
