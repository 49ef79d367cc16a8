// Stand-in for the outside web services the product calls (not reachable here): the data folder
// held in memory, the client credentials of clients.json, the tokens, codes and refresh tokens, the
// faults the data asks for and the helpers the services share (authentication checks, paging,
// dotted-path matching).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace StandInServer
{
    public static class Data
    {
        /// <summary>Held while a request runs, as the data and tokens are shared.</summary>
        public static readonly object Sync = new object();

        private static string root;
        private static JObject clients = new JObject();

        /// <summary>Every JSON file of the data folder, keyed by its relative path ("powerschool/schools.json").</summary>
        private static readonly Dictionary<string, JToken> files = new Dictionary<string, JToken>(StringComparer.OrdinalIgnoreCase);

        /// <summary>The tokens issued, per service.</summary>
        private static readonly Dictionary<string, HashSet<string>> tokens = new Dictionary<string, HashSet<string>>(StringComparer.OrdinalIgnoreCase);

        /// <summary>Reads every *.json file under the folder into memory.</summary>
        public static void Load(string folder)
        {
            root = Path.GetFullPath(folder);
            foreach (string file in Directory.GetFiles(root, "*.json", SearchOption.AllDirectories))
            {
                string key = file.Substring(root.Length).TrimStart(Path.DirectorySeparatorChar).Replace(Path.DirectorySeparatorChar, '/');
                files[key] = Parse(File.ReadAllText(file));
            }
            clients = Get("clients.json") as JObject ?? new JObject();
        }

        /// <summary>The full path of a file or folder of the data folder ("google/drive").</summary>
        public static string PathOf(string relativePath)
        {
            return Path.Combine(root, relativePath.Replace('/', Path.DirectorySeparatorChar));
        }

        /// <summary>JSON text as a token, dates kept as the text they are written in.</summary>
        public static JToken Parse(string text)
        {
            using (var reader = new JsonTextReader(new StringReader(text)) { DateParseHandling = DateParseHandling.None })
            {
                return JToken.ReadFrom(reader);
            }
        }

        /// <summary>A loaded file (the in-memory copy, which requests may change), or null.</summary>
        public static JToken Get(string relativePath)
        {
            return files.TryGetValue(relativePath, out JToken token) ? token : null;
        }

        /// <summary>A service is served when clients.json has its key and its folder exists.</summary>
        public static JObject Client(string service)
        {
            return Client(service, service);
        }

        /// <summary>The same, for a service whose data folder has another name ("microsoft", "graph").</summary>
        public static JObject Client(string service, string folder)
        {
            return Directory.Exists(Path.Combine(root, folder)) ? clients[service] as JObject : null;
        }

        /// <summary>Decodes "Authorization: Basic ..." into user and password, or null.</summary>
        public static string[] BasicCredentials(Request request)
        {
            string header = request.Headers["Authorization"] ?? "";
            if (!header.StartsWith("Basic ", StringComparison.OrdinalIgnoreCase))
            {
                return null;
            }
            try
            {
                string text = Encoding.UTF8.GetString(Convert.FromBase64String(header.Substring(6).Trim()));
                int colon = text.IndexOf(':');
                return colon < 0 ? null : new[] { text.Substring(0, colon), text.Substring(colon + 1) };
            }
            catch (FormatException)
            {
                return null;
            }
        }

        /// <summary>
        /// The client-credentials token endpoint: Basic client_id:client_secret and
        /// grant_type=client_credentials give a new Bearer token for the service.
        /// </summary>
        public static Reply IssueToken(string service, Request request)
        {
            JObject client = Client(service);
            if (client == null)
            {
                return Reply.NotFound();
            }
            string[] credentials = BasicCredentials(request);
            Request.ParseForm(request.Body).TryGetValue("grant_type", out string grantType);
            if (credentials == null || grantType != "client_credentials"
                || credentials[0] != (string)client["client_id"] || credentials[1] != (string)client["client_secret"])
            {
                return Reply.Unauthorized("invalid_client");
            }

            return Reply.Ok(new JObject { ["access_token"] = NewToken(service), ["token_type"] = "Bearer", ["expires_in"] = 3600 });
        }

        /// <summary>A new random token, kept as issued for the service.</summary>
        public static string NewToken(string service)
        {
            string token = RandomText();
            if (!tokens.ContainsKey(service))
            {
                tokens[service] = new HashSet<string>();
            }
            tokens[service].Add(token);
            return token;
        }

        /// <summary>48 random hex digits.</summary>
        public static string RandomText()
        {
            byte[] random = new byte[24];
            using (var generator = RandomNumberGenerator.Create())
            {
                generator.GetBytes(random);
            }
            return string.Concat(random.Select(b => b.ToString("x2")));
        }

        /// <summary>True when the request has "Authorization: Bearer" with a token issued for the service.</summary>
        public static bool HasToken(string service, Request request)
        {
            string header = request.Headers["Authorization"] ?? "";
            return header.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase)
                && tokens.TryGetValue(service, out HashSet<string> known) && known.Contains(header.Substring(7).Trim());
        }

        /// <summary>
        /// An authorization code grant: true when the code is one of the client's "codes" (each
        /// can be used once, so it is taken off the list).
        /// </summary>
        public static bool TakeCode(JObject client, string code)
        {
            JToken listed = (client["codes"] as JArray)?.FirstOrDefault(c => (string)c == code);
            listed?.Remove();
            return !string.IsNullOrEmpty(code) && listed != null;
        }

        /// <summary>A new authorization code, added to the client's "codes" (for TakeCode).</summary>
        public static string NewCode(JObject client)
        {
            if (!(client["codes"] is JArray codes))
            {
                codes = new JArray();
                client["codes"] = codes;
            }
            string code = RandomText();
            codes.Add(code);
            return code;
        }

        /// <summary>A new refresh token, added to the client's "refresh_tokens".</summary>
        public static string NewRefreshToken(JObject client)
        {
            if (!(client["refresh_tokens"] is JArray known))
            {
                known = new JArray();
                client["refresh_tokens"] = known;
            }
            string token = RandomText();
            known.Add(token);
            return token;
        }

        /// <summary>True when the text is one of the client's "refresh_tokens".</summary>
        public static bool KnownRefreshToken(JObject client, string token)
        {
            return !string.IsNullOrEmpty(token) && Items(client["refresh_tokens"]).Any(t => (string)t == token);
        }

        /// <summary>
        /// The fault the data asks for on this call, or null: &lt;folder&gt;/faults.json maps an
        /// operation name to {"status": .., "times": ..} and more; "times" (when given) counts
        /// down in memory, so the call fails that many times and then goes through.
        /// </summary>
        public static JObject Fault(string folder, string operation)
        {
            if (!(Get(folder + "/faults.json")?[operation] is JObject fault))
            {
                return null;
            }
            if (fault["times"] == null)
            {
                return fault;
            }
            int times = (int)fault["times"];
            if (times <= 0)
            {
                return null;
            }
            fault["times"] = times - 1;
            return fault;
        }

        /// <summary>
        /// Checks a service call: null when it may go on, else the answer to give (404 when the
        /// service is not served, 401 without a Bearer token that this service issued).
        /// </summary>
        public static Reply CheckBearer(string service, Request request)
        {
            if (Client(service) == null)
            {
                return Reply.NotFound();
            }
            return HasToken(service, request) ? null : Reply.Unauthorized("invalid_token");
        }

        /// <summary>
        /// Checks a call made with Basic username:password of the service: null when it may go on,
        /// else 404 (not served) or 401.
        /// </summary>
        public static Reply CheckBasic(string service, Request request)
        {
            JObject client = Client(service);
            if (client == null)
            {
                return Reply.NotFound();
            }
            string[] credentials = BasicCredentials(request);
            if (credentials != null && credentials[0] == (string)client["username"] && credentials[1] == (string)client["password"])
            {
                return null;
            }
            Reply reply = Reply.Unauthorized("unauthorized");
            reply.Headers["WWW-Authenticate"] = "Basic realm=\"" + service + "\"";
            return reply;
        }

        /// <summary>The items of a JSON array (or a lone object as one item); none for anything else.</summary>
        public static List<JToken> Items(JToken token)
        {
            if (token is JArray array)
            {
                return array.ToList();
            }
            return token is JObject ? new List<JToken> { token } : new List<JToken>();
        }

        /// <summary>
        /// Wraps one page of items as {outer:{inner:[...]}}; with no items on the page, {outer:{}}.
        /// </summary>
        public static JObject Page(string outer, string inner, IEnumerable<JToken> items, int skip, int take)
        {
            var page = items.Skip(Math.Max(skip, 0)).Take(Math.Max(take, 0)).ToList();
            var container = new JObject();
            if (page.Count > 0)
            {
                container[inner] = new JArray(page);
            }
            return new JObject { [outer] = container };
        }

        /// <summary>
        /// The text values found at a dotted path ("school_enrollment.school_id"); an array on the
        /// way is entered item by item, so every match is returned.
        /// </summary>
        public static IEnumerable<string> Values(JToken token, string path)
        {
            IEnumerable<JToken> current = new[] { token };
            foreach (string name in path.Split('.'))
            {
                current = current
                    .SelectMany(t => t is JArray a ? a.Children().ToList() : new List<JToken> { t })
                    .OfType<JObject>()
                    .Select(o => o.GetValue(name, StringComparison.OrdinalIgnoreCase))
                    .Where(t => t != null);
            }
            return current
                .SelectMany(t => t is JArray a ? a.Children().ToList() : new List<JToken> { t })
                .OfType<JValue>()
                .Select(v => v.Value == null ? "" : Convert.ToString(v.Value, System.Globalization.CultureInfo.InvariantCulture));
        }

        /// <summary>True when some value at the path equals the given text (case-insensitive).</summary>
        public static bool Has(JToken token, string path, string value)
        {
            return Values(token, path).Any(v => string.Equals(v, value, StringComparison.OrdinalIgnoreCase));
        }
    }
}
