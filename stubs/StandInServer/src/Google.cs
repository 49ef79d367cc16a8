// Stand-in for Google's OAuth 2.0 consent and token endpoints and the Admin SDK Directory API v1
// (not reachable here): an automatic consent that hands out a code, service-account, refresh-token
// and authorization-code grants, and the ChromeOS device, org unit, user, group, member, customer
// and domain calls the product makes, served from <data>/google/*.json with the service account
// and OAuth client of clients.json "google". Drive is in GoogleDrive.cs.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.RegularExpressions;
using Newtonsoft.Json.Linq;

namespace StandInServer
{
    public static partial class Google
    {
        private const string Service = "google";
        private const string Root = "/admin/directory/v1";
        private const string Devices = Root + "/customer/{customer}/devices/chromeos";

        /// <summary>The "aud" Google's documentation gives for a service account's JWT (this endpoint's own URL is taken too).</summary>
        private const string GoogleTokenUrl = "https://oauth2.googleapis.com/token";

        /// <summary>The device fields a BASIC projection leaves out (the reports and lists of a FULL one).</summary>
        private static readonly string[] FullOnlyFields =
        {
            "recentUsers", "activeTimeRanges", "deviceFiles", "cpuStatusReports", "diskVolumeReports",
            "systemRamFreeReports", "screenshotFiles", "lastKnownNetwork", "cpuInfo", "backlightInfo", "fanInfo",
        };

        /// <summary>The commands issued to devices, by command id.</summary>
        private static readonly Dictionary<string, JObject> commands = new Dictionary<string, JObject>();

        public static void Register()
        {
            Routes.Add("GET", "/o/oauth2/v2/auth", Consent);
            Routes.Add("POST", "/token", Token);
            Routes.Add("GET", Devices, r => Guarded(r, "devices.list", ListDevices));
            Routes.Add("POST", Devices + "/moveDevicesToOu", r => Guarded(r, "devices.moveDevicesToOu", MoveDevices));
            Routes.Add("GET", Devices + "/{deviceId}", r => Guarded(r, "devices.get", GetDevice));
            Routes.Add("PUT", Devices + "/{deviceId}", r => Guarded(r, "devices.update", UpdateDevice));
            Routes.Add("PATCH", Devices + "/{deviceId}", r => Guarded(r, "devices.update", UpdateDevice));
            Routes.Add("POST", Devices + "/{deviceId}", r => Guarded(r, "devices.issueCommand", IssueCommand));
            Routes.Add("GET", Devices + "/{deviceId}/commands/{commandId}", r => Guarded(r, "devices.getCommand", GetCommand));
            Routes.Add("POST", Devices + "/{deviceId}/action", r => Guarded(r, "devices.action", DeviceAction));
            Routes.Add("GET", Root + "/customer/{customer}/orgunits", r => Guarded(r, "orgunits.list", ListOrgUnits));
            Routes.Add("GET", Root + "/customer/{customer}/orgunits/{*orgUnitPath}", r => Guarded(r, "orgunits.get", GetOrgUnit));
            Routes.Add("GET", Root + "/users", r => Guarded(r, "users.list", ListUsers));
            Routes.Add("PUT", Root + "/users/{userKey}", r => Guarded(r, "users.update", UpdateUser));
            Routes.Add("PATCH", Root + "/users/{userKey}", r => Guarded(r, "users.update", UpdateUser));
            Routes.Add("GET", Root + "/groups", r => Guarded(r, "groups.list", ListGroups));
            Routes.Add("GET", Root + "/groups/{groupKey}/members", r => Guarded(r, "members.list", ListMembers));
            Routes.Add("GET", Root + "/customers/{customerKey}", r => Guarded(r, "customers.get", GetCustomer));
            Routes.Add("GET", Root + "/customer/{customer}/domains", r => Guarded(r, "domains.list", ListDomains));
            RegisterDrive();
        }

        private static JToken File(string name)
        {
            return Data.Get(Service + "/" + name);
        }

        /// <summary>
        /// Runs a Directory call: 404 when Google is not served, 401 without a token from /token,
        /// the fault of faults.json when one is due (its default message naming the API), else the handler.
        /// </summary>
        private static Reply Guarded(Request request, string operation, Func<Request, Reply> handler, string api = "admin.googleapis.com")
        {
            if (Data.Client(Service) == null)
            {
                return Reply.NotFound();
            }
            if (!Data.HasToken(Service, request))
            {
                Reply reply = Error(401, "Request had invalid authentication credentials. Expected OAuth 2 access token, login cookie or other valid authentication credential.", "authError");
                reply.Headers["WWW-Authenticate"] = "Bearer realm=\"https://accounts.google.com/\"";
                return reply;
            }
            JObject fault = Data.Fault(Service, operation);
            if (fault != null)
            {
                Reply reply = Error((int?)fault["status"] ?? 403,
                    (string)fault["message"] ?? "Quota exceeded for quota metric 'Queries' and limit 'Queries per minute per user' of service '" + api + "'.",
                    (string)fault["reason"] ?? "quotaExceeded");
                if (fault["retry_after"] != null)
                {
                    reply.Headers["Retry-After"] = (string)fault["retry_after"];
                }
                return reply;
            }
            return handler(request);
        }

        /// <summary>Google's error JSON: {"error": {code, message, errors: [{message, domain, reason}], status}}.</summary>
        private static Reply Error(int code, string message, string reason)
        {
            string status;
            switch (code)
            {
                case 400: status = "INVALID_ARGUMENT"; break;
                case 401: status = "UNAUTHENTICATED"; break;
                case 403: status = "PERMISSION_DENIED"; break;
                case 404: status = "NOT_FOUND"; break;
                case 412: status = "FAILED_PRECONDITION"; break;
                case 429: status = "RESOURCE_EXHAUSTED"; break;
                case 503: status = "UNAVAILABLE"; break;
                default: status = "INTERNAL"; break;
            }
            string domain = reason.EndsWith("Exceeded") ? "usageLimits" : "global";
            var error = new JObject
            {
                ["code"] = code,
                ["message"] = message,
                ["errors"] = new JArray(new JObject { ["message"] = message, ["domain"] = domain, ["reason"] = reason }),
                ["status"] = status,
            };
            return Reply.Json(code, new JObject { ["error"] = error });
        }

        private static Reply NotFound(string what)
        {
            return Error(404, "Resource Not Found: " + what, "notFound");
        }

        // ---- OAuth 2.0 consent and token endpoints ----

        /// <summary>
        /// GET /o/oauth2/v2/auth?client_id=&amp;redirect_uri=&amp;response_type=code&amp;scope=&amp;state=
        /// (access_type, prompt and the rest are taken as given): the consent is given at once, so
        /// the OAuth client of clients.json gets 302 to redirect_uri?code=&lt;new code&gt;&amp;state=&lt;state&gt;&amp;scope=&lt;scope&gt;,
        /// the code added to its "codes" for one authorization_code grant at /token. Another
        /// client, or a request without what Google requires, gets 400 and Google's error.
        /// </summary>
        private static Reply Consent(Request request)
        {
            JObject client = Data.Client(Service);
            if (client == null)
            {
                return Reply.NotFound();
            }
            request.Query.TryGetValue("client_id", out string clientId);
            request.Query.TryGetValue("redirect_uri", out string redirectUri);
            request.Query.TryGetValue("response_type", out string responseType);
            request.Query.TryGetValue("scope", out string scope);
            if (string.IsNullOrEmpty(clientId) || clientId != (string)client["client_id"])
            {
                return TokenError(400, "invalid_client", "The OAuth client was not found.");
            }
            if (!Uri.TryCreate(redirectUri ?? "", UriKind.Absolute, out Uri redirect)
                || (redirect.Scheme != Uri.UriSchemeHttp && redirect.Scheme != Uri.UriSchemeHttps))
            {
                return TokenError(400, "invalid_request", string.IsNullOrEmpty(redirectUri)
                    ? "Missing required parameter: redirect_uri" : "Invalid parameter value for redirect_uri: " + redirectUri);
            }
            if (string.IsNullOrEmpty(responseType))
            {
                return TokenError(400, "invalid_request", "Required parameter is missing: response_type");
            }
            if (responseType != "code")
            {
                return TokenError(400, "unsupported_response_type", "Invalid response_type: " + responseType);
            }
            if (string.IsNullOrWhiteSpace(scope))
            {
                return TokenError(400, "invalid_request", "Missing required parameter: scope");
            }

            string location = redirectUri.Split('#')[0];
            location += (location.Contains("?") ? "&" : "?") + "code=" + Uri.EscapeDataString(Data.NewCode(client));
            if (request.Query.TryGetValue("state", out string state))
            {
                location += "&state=" + Uri.EscapeDataString(state);
            }
            location += "&scope=" + Uri.EscapeDataString(scope);
            var reply = new Reply { Status = 302 };
            reply.Headers["Location"] = location;
            return reply;
        }

        /// <summary>
        /// POST /token (form): a service account's signed JWT (grant_type jwt-bearer), or the OAuth
        /// client's refresh_token / authorization_code grant with client_id and client_secret.
        /// </summary>
        private static Reply Token(Request request)
        {
            JObject client = Data.Client(Service);
            if (client == null)
            {
                return Reply.NotFound();
            }
            Dictionary<string, string> form = Request.ParseForm(request.Body);
            form.TryGetValue("grant_type", out string grantType);
            var answer = new JObject { ["access_token"] = "", ["expires_in"] = 3599, ["token_type"] = "Bearer" };

            if (grantType == "urn:ietf:params:oauth:grant-type:jwt-bearer")
            {
                form.TryGetValue("assertion", out string assertion);
                string problem = CheckAssertion(client, assertion, request.BaseUrl + "/token");
                if (problem != null)
                {
                    return TokenError(400, "invalid_grant", problem);
                }
                answer["access_token"] = Data.NewToken(Service);
                return Reply.Ok(answer);
            }
            if (grantType != "refresh_token" && grantType != "authorization_code")
            {
                return TokenError(400, "unsupported_grant_type", "Invalid grant_type: " + grantType);
            }
            form.TryGetValue("client_id", out string clientId);
            form.TryGetValue("client_secret", out string clientSecret);
            if (clientId != (string)client["client_id"] || clientSecret != (string)client["client_secret"])
            {
                return TokenError(401, "invalid_client", "Unauthorized");
            }
            if (grantType == "refresh_token")
            {
                form.TryGetValue("refresh_token", out string refreshToken);
                if (!Data.KnownRefreshToken(client, refreshToken))
                {
                    return TokenError(400, "invalid_grant", "Token has been expired or revoked.");
                }
            }
            else
            {
                form.TryGetValue("code", out string code);
                if (!Data.TakeCode(client, code))
                {
                    return TokenError(400, "invalid_grant", "Malformed auth code.");
                }
                answer["refresh_token"] = Data.NewRefreshToken(client);
            }
            answer["access_token"] = Data.NewToken(Service);
            return Reply.Ok(answer);
        }

        private static Reply TokenError(int status, string error, string description)
        {
            return Reply.Json(status, new JObject { ["error"] = error, ["error_description"] = description });
        }

        /// <summary>
        /// Checks a service account's JWT: RS256, "iss" the client_email of clients.json, "aud"
        /// Google's token URL or this endpoint's, a lifetime of at most an hour around now, and a signature made with the
        /// key of the PEM "certificate" there. Null when it holds, else Google's description.
        /// </summary>
        private static string CheckAssertion(JObject client, string assertion, string audience)
        {
            string[] parts = (assertion ?? "").Split('.');
            JObject header;
            JObject claims;
            try
            {
                header = JObject.Parse(Encoding.UTF8.GetString(Base64Url(parts[0])));
                claims = JObject.Parse(Encoding.UTF8.GetString(Base64Url(parts[1])));
            }
            catch (Exception)
            {
                return "Invalid JWT: the assertion is not a signed JWT.";
            }
            if (parts.Length != 3 || (string)header["alg"] != "RS256")
            {
                return "Invalid JWT: the signing algorithm must be RS256.";
            }
            if ((string)claims["iss"] != (string)client["client_email"] || client["certificate"] == null)
            {
                return "Invalid grant: account not found";
            }
            string aud = (string)claims["aud"];
            if (aud != audience && aud != GoogleTokenUrl)
            {
                return "Invalid JWT: Failed audience check. The expected audience is " + GoogleTokenUrl + ".";
            }
            long now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            long issued = (long?)claims["iat"] ?? 0;
            long expires = (long?)claims["exp"] ?? 0;
            if (expires < now - 300 || issued > now + 300 || expires - issued > 3600)
            {
                return "Invalid JWT: Token must be a short-lived token (60 minutes) and in a reasonable timeframe. Check your iat and exp values in the JWT claim.";
            }

            string pem = (string)client["certificate"];
            string body = string.Concat(pem.Split('\n').Where(line => !line.StartsWith("-----")).Select(line => line.Trim()));
            using (var certificate = new X509Certificate2(Convert.FromBase64String(body)))
            using (RSA key = certificate.GetRSAPublicKey())
            {
                byte[] signed = Encoding.ASCII.GetBytes(parts[0] + "." + parts[1]);
                if (!key.VerifyData(signed, Base64Url(parts[2]), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1))
                {
                    return "Invalid JWT Signature.";
                }
            }
            return null;
        }

        private static byte[] Base64Url(string text)
        {
            string padded = text.Replace('-', '+').Replace('_', '/');
            return Convert.FromBase64String(padded + new string('=', (4 - padded.Length % 4) % 4));
        }

        // ---- paging, customers, queries ----

        /// <summary>
        /// One page as {kind, name: [...], nextPageToken}: maxResults items (else clients.json
        /// "page_size", else 100) from the offset that pageToken carries. An empty page has no list.
        /// </summary>
        private static Reply Page(Request request, string kind, string name, IEnumerable<JToken> items)
        {
            int size = Math.Max(request.QueryInt("maxResults", (int?)Data.Client(Service)["page_size"] ?? 100), 1);
            int offset = 0;
            if (request.Query.TryGetValue("pageToken", out string pageToken) && pageToken != ""
                && (!int.TryParse(pageToken, out offset) || offset < 0))
            {
                return Error(400, "Invalid Input: pageToken", "invalid");
            }
            var all = items.ToList();
            var result = new JObject { ["kind"] = kind };
            var page = all.Skip(offset).Take(size).ToList();
            if (page.Count > 0)
            {
                result[name] = new JArray(page);
            }
            if (offset + size < all.Count)
            {
                result["nextPageToken"] = (offset + size).ToString(CultureInfo.InvariantCulture);
            }
            return Reply.Ok(result);
        }

        /// <summary>
        /// True when the key names the customer: "my_customer" or an "id" of customers.json (with
        /// no customers.json, any key stands for the one customer).
        /// </summary>
        private static bool KnownCustomer(string key)
        {
            JToken customers = File("customers.json");
            return customers == null || key == "my_customer" || Data.Items(customers).Any(c => Data.Has(c, "id", key));
        }

        private static Reply UnknownCustomer()
        {
            return Error(403, "Not Authorized to access this resource/api", "forbidden");
        }

        /// <summary>
        /// Splits a query into its terms at spaces outside quotes, so that orgUnitPath='/A B' and
        /// user:"tom sawyer" stay whole; in quotes a backslash escapes the next character.
        /// </summary>
        private static List<string> Terms(string query)
        {
            var terms = new List<string>();
            var term = new StringBuilder();
            char quote = '\0';
            string text = (query ?? "") + " ";
            for (int i = 0; i < text.Length; i++)
            {
                char c = text[i];
                if (quote == '\0' && char.IsWhiteSpace(c))
                {
                    if (term.Length > 0)
                    {
                        terms.Add(term.ToString());
                    }
                    term.Clear();
                    continue;
                }
                if (quote != '\0' && c == '\\' && i + 1 < text.Length)
                {
                    term.Append(c).Append(text[++i]);
                    continue;
                }
                if (c == '\'' || c == '"')
                {
                    quote = quote == '\0' ? c : (quote == c ? '\0' : quote);
                }
                term.Append(c);
            }
            return terms;
        }

        /// <summary>A value without its quotes and escapes ('O\'Neil' gives O'Neil).</summary>
        private static string Unquote(string value)
        {
            value = value.Trim();
            bool quoted = value.Length >= 2 && (value[0] == '\'' || value[0] == '"') && value[value.Length - 1] == value[0];
            return quoted ? Regex.Replace(value.Substring(1, value.Length - 2), @"\\(.)", "$1") : value;
        }

        /// <summary>An org unit path with one leading "/" ("a/b" and "/a/b/" give "/a/b").</summary>
        private static string OuPath(string path)
        {
            return "/" + (path ?? "").Trim().Trim('/');
        }

        /// <summary>The path of an org unit given by path or by "id:..." (its orgUnitId in orgunits.json).</summary>
        private static string ResolveOu(string pathOrId)
        {
            if (pathOrId.StartsWith("id:", StringComparison.OrdinalIgnoreCase))
            {
                string id = pathOrId.Substring(3);
                JToken unit = Data.Items(File("orgunits.json")).FirstOrDefault(o => Data.Has(o, "orgUnitId", id) || Data.Has(o, "orgUnitId", pathOrId));
                return unit == null ? null : OuPath((string)unit["orgUnitPath"]);
            }
            return OuPath(pathOrId);
        }

        /// <summary>True when the path is the unit itself or, with children, one below it.</summary>
        private static bool InOu(string path, string unit, bool children)
        {
            path = OuPath(path);
            return string.Equals(path, unit, StringComparison.OrdinalIgnoreCase)
                || (children && (unit == "/" || path.StartsWith(unit + "/", StringComparison.OrdinalIgnoreCase)));
        }

        /// <summary>The org unit of orgunits.json with that path, or null.</summary>
        private static JToken FindOu(string path)
        {
            return Data.Items(File("orgunits.json")).FirstOrDefault(o => string.Equals(OuPath((string)o["orgUnitPath"]), path, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Sorts by the property orderBy names (SERIAL_NUMBER and serialNumber alike; the map may
        /// name it otherwise, e.g. email as primaryEmail), descending when sortOrder is DESCENDING.
        /// </summary>
        private static IEnumerable<JToken> Order(Request request, IEnumerable<JToken> items, Dictionary<string, string> names)
        {
            if (!request.Query.TryGetValue("orderBy", out string orderBy) || orderBy == "")
            {
                return items;
            }
            string key = orderBy.Replace("_", "").ToLowerInvariant();
            string path = names.TryGetValue(key, out string mapped) ? mapped : key;
            Func<JToken, string> value = item => Data.Values(item, path).FirstOrDefault() ?? "";
            bool descending = request.Query.TryGetValue("sortOrder", out string order) && order.Equals("DESCENDING", StringComparison.OrdinalIgnoreCase);
            return descending ? items.OrderByDescending(value, StringComparer.OrdinalIgnoreCase) : items.OrderBy(value, StringComparer.OrdinalIgnoreCase);
        }

        // ---- ChromeOS devices ----

        private static JObject FindDevice(string deviceId)
        {
            return Data.Items(File("chromeosdevices.json")).FirstOrDefault(d => Data.Has(d, "deviceId", deviceId)) as JObject;
        }

        /// <summary>The device as the projection shows it: BASIC leaves out the FULL-only fields.</summary>
        private static JToken Project(Request request, JToken device)
        {
            if (!request.Query.TryGetValue("projection", out string projection) || !projection.Equals("BASIC", StringComparison.OrdinalIgnoreCase))
            {
                return device;
            }
            var copy = (JObject)device.DeepClone();
            foreach (string field in FullOnlyFields)
            {
                copy.Remove(field);
            }
            return copy;
        }

        /// <summary>
        /// GET devices/chromeos: orgUnitPath (without or with its leading "/", or "id:...") with
        /// includeChildOrgunits, query, orderBy, sortOrder, projection, maxResults and pageToken.
        /// </summary>
        private static Reply ListDevices(Request request)
        {
            if (!KnownCustomer(request.Values["customer"]))
            {
                return UnknownCustomer();
            }
            IEnumerable<JToken> devices = Data.Items(File("chromeosdevices.json"));
            if (request.Query.TryGetValue("orgUnitPath", out string orgUnit) && orgUnit != "")
            {
                string unit = ResolveOu(orgUnit);
                bool children = request.Query.TryGetValue("includeChildOrgunits", out string include) && include.Equals("true", StringComparison.OrdinalIgnoreCase);
                devices = devices.Where(d => unit != null && InOu((string)d["orgUnitPath"], unit, children));
            }
            request.Query.TryGetValue("query", out string query);
            foreach (string term in Terms(query))
            {
                devices = devices.Where(d => DeviceMatches(d, term)).ToList();
            }
            var names = new Dictionary<string, string>();
            devices = Order(request, devices, names).Select(d => Project(request, d));
            return Page(request, "admin#directory#chromeosdevices", "chromeosdevices", devices);
        }

        /// <summary>
        /// One term of a device query: status:managed|provisioned|disabled|deprovisioned,
        /// register:/sync: with a date range (from..until, either end may be left out), id: a part
        /// of the serial number, asset_id:, user:, location:, note: parts of those annotations, any
        /// other field:value a part of that field, and a bare word a part of any top-level value.
        /// </summary>
        private static bool DeviceMatches(JToken device, string term)
        {
            int colon = term.IndexOf(':');
            if (colon < 0)
            {
                string word = Unquote(term);
                return ((JObject)device).Properties().Any(p => p.Value is JValue v && Contains(Convert.ToString(v.Value, CultureInfo.InvariantCulture), word));
            }
            string field = term.Substring(0, colon).ToLowerInvariant();
            string value = Unquote(term.Substring(colon + 1));
            string status = (string)device["status"] ?? "";
            switch (field)
            {
                case "status":
                    switch (value.ToLowerInvariant())
                    {
                        case "managed": return !status.Equals("DEPROVISIONED", StringComparison.OrdinalIgnoreCase);
                        case "provisioned": return status.Equals("ACTIVE", StringComparison.OrdinalIgnoreCase);
                        default: return status.Equals(value, StringComparison.OrdinalIgnoreCase);
                    }
                case "register":
                    return InRange((string)device["firstEnrollmentTime"] ?? (string)device["lastEnrollmentTime"], value);
                case "sync":
                    return InRange((string)device["lastSync"], value);
                case "id": field = "serialNumber"; break;
                case "asset_id": field = "annotatedAssetId"; break;
                case "user": field = "annotatedUser"; break;
                case "location": field = "annotatedLocation"; break;
                case "note": field = "notes"; break;
            }
            return Data.Values(device, field).Any(v => Contains(v, value));
        }

        private static bool Contains(string text, string part)
        {
            return (text ?? "").IndexOf(part, StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// True when the time lies in "from..until", "from..", "..until" or on "day". A bound given
        /// as a date alone takes in that whole day; times without a zone are UTC.
        /// </summary>
        private static bool InRange(string time, string range)
        {
            if (!TryTime(time, out DateTime at))
            {
                return false;
            }
            int dots = range.IndexOf("..", StringComparison.Ordinal);
            string from = dots < 0 ? range : range.Substring(0, dots);
            string until = dots < 0 ? range : range.Substring(dots + 2);
            if (from != "" && (!TryTime(from, out DateTime start) || at < start))
            {
                return false;
            }
            if (until != "")
            {
                if (!TryTime(until, out DateTime end))
                {
                    return false;
                }
                return until.Length <= 10 ? at < end.AddDays(1) : at <= end;
            }
            return true;
        }

        private static bool TryTime(string text, out DateTime time)
        {
            return DateTime.TryParse(text, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out time);
        }

        private static Reply GetDevice(Request request)
        {
            JObject device = FindDevice(request.Values["deviceId"]);
            if (!KnownCustomer(request.Values["customer"]))
            {
                return UnknownCustomer();
            }
            return device == null ? NotFound(request.Values["deviceId"]) : Reply.Ok(Project(request, device));
        }

        /// <summary>PUT/PATCH a device: the body's fields are written over the device's (not its deviceId).</summary>
        private static Reply UpdateDevice(Request request)
        {
            JObject device = FindDevice(request.Values["deviceId"]);
            if (!KnownCustomer(request.Values["customer"]))
            {
                return UnknownCustomer();
            }
            if (device == null)
            {
                return NotFound(request.Values["deviceId"]);
            }
            Merge(device, request.Body, "deviceId");
            return Reply.Ok(device);
        }

        /// <summary>Writes the fields of a JSON body over the item's, but not the named key field.</summary>
        private static void Merge(JObject item, string body, string keyField)
        {
            if (Data.Parse(body) is JObject changes)
            {
                foreach (JProperty property in changes.Properties().Where(p => p.Name != keyField && p.Name != "kind" && p.Name != "etag"))
                {
                    item[property.Name] = property.Value.DeepClone();
                }
            }
        }

        /// <summary>
        /// POST .../{resourceId}/action {action, deprovisionReason}: deprovision (with a reason)
        /// sets DEPROVISIONED, disable an ACTIVE device DISABLED, reenable a DISABLED one ACTIVE.
        /// </summary>
        private static Reply DeviceAction(Request request)
        {
            JObject device = FindDevice(request.Values["deviceId"]);
            if (!KnownCustomer(request.Values["customer"]))
            {
                return UnknownCustomer();
            }
            if (device == null)
            {
                return NotFound(request.Values["deviceId"]);
            }
            var body = Data.Parse(request.Body == "" ? "{}" : request.Body) as JObject ?? new JObject();
            string action = ((string)body["action"] ?? "").ToLowerInvariant();
            string reason = (string)body["deprovisionReason"];
            string status = ((string)device["status"] ?? "").ToUpperInvariant();
            string from = action == "disable" ? "ACTIVE" : action == "reenable" ? "DISABLED" : null;
            if (action != "deprovision" && from == null)
            {
                return Error(400, "Invalid Input: action", "invalid");
            }
            if (action == "deprovision" && string.IsNullOrEmpty(reason))
            {
                return Error(400, "Invalid Input: deprovision_reason", "invalid");
            }
            if ((from != null && status != from) || (action == "deprovision" && status == "DEPROVISIONED"))
            {
                return Error(412, "Illegal device state transition.", "conditionNotMet");
            }
            device["status"] = action == "deprovision" ? "DEPROVISIONED" : action == "disable" ? "DISABLED" : "ACTIVE";
            if (action == "deprovision")
            {
                device["deprovisionReason"] = reason;
            }
            return Reply.Json(204, null);
        }

        /// <summary>POST .../moveDevicesToOu?orgUnitPath= {deviceIds}: every device moves to that org unit.</summary>
        private static Reply MoveDevices(Request request)
        {
            if (!KnownCustomer(request.Values["customer"]))
            {
                return UnknownCustomer();
            }
            request.Query.TryGetValue("orgUnitPath", out string orgUnit);
            string path = string.IsNullOrEmpty(orgUnit) ? null : ResolveOu(orgUnit);
            JToken unit = path == null ? null : FindOu(path);
            if (path == null || (unit == null && path != "/" && File("orgunits.json") != null))
            {
                return Error(400, "Invalid Input: orgUnitPath", "invalid");
            }
            var body = Data.Parse(request.Body == "" ? "{}" : request.Body) as JObject ?? new JObject();
            var devices = Data.Items(body["deviceIds"]).Select(id => FindDevice((string)id)).ToList();
            if (devices.Count == 0 || devices.Contains(null))
            {
                return Error(400, "Invalid Input: deviceIds", "invalid");
            }
            foreach (JObject device in devices)
            {
                device["orgUnitPath"] = unit == null ? path : (string)unit["orgUnitPath"];
                if (unit?["orgUnitId"] != null)
                {
                    device["orgUnitId"] = unit["orgUnitId"].DeepClone();
                }
            }
            return Reply.Json(204, null);
        }

        /// <summary>
        /// POST .../chromeos/{deviceId}:issueCommand {commandType, payload}: answers {commandId}
        /// and keeps the command (state PENDING) for GET .../{deviceId}/commands/{commandId}.
        /// </summary>
        private static Reply IssueCommand(Request request)
        {
            string target = request.Values["deviceId"];
            const string suffix = ":issueCommand";
            if (!target.EndsWith(suffix, StringComparison.OrdinalIgnoreCase))
            {
                return Reply.NotFound();
            }
            if (!KnownCustomer(request.Values["customer"]))
            {
                return UnknownCustomer();
            }
            string deviceId = target.Substring(0, target.Length - suffix.Length);
            if (FindDevice(deviceId) == null)
            {
                return NotFound(deviceId);
            }
            var body = Data.Parse(request.Body == "" ? "{}" : request.Body) as JObject ?? new JObject();
            if (string.IsNullOrEmpty((string)body["commandType"]))
            {
                return Error(400, "Invalid Input: command_type", "invalid");
            }
            string commandId = (commands.Count + 1).ToString(CultureInfo.InvariantCulture);
            commands[commandId] = new JObject
            {
                ["commandId"] = commandId,
                ["deviceId"] = deviceId,
                ["type"] = body["commandType"],
                ["issueTime"] = DateTime.UtcNow.ToString("yyyy-MM-dd'T'HH:mm:ss.fff'Z'", CultureInfo.InvariantCulture),
                ["state"] = "PENDING",
                ["payload"] = body["payload"] ?? "",
            };
            return Reply.Ok(new JObject { ["commandId"] = commandId });
        }

        private static Reply GetCommand(Request request)
        {
            string id = request.Values["commandId"];
            if (!commands.TryGetValue(id, out JObject command) || (string)command["deviceId"] != request.Values["deviceId"])
            {
                return NotFound(id);
            }
            var copy = (JObject)command.DeepClone();
            copy.Remove("deviceId");
            return Reply.Ok(copy);
        }

        // ---- org units ----

        /// <summary>GET orgunits/{orgUnitPath}: by path (leading "/" optional) or "id:...".</summary>
        private static Reply GetOrgUnit(Request request)
        {
            if (!KnownCustomer(request.Values["customer"]))
            {
                return UnknownCustomer();
            }
            string path = ResolveOu(request.Values["orgUnitPath"]);
            JToken unit = path == null ? null : FindOu(path);
            return unit == null ? NotFound("Org unit not found") : Reply.Ok(unit);
        }

        /// <summary>
        /// GET orgunits?type=&amp;orgUnitPath=: the units below orgUnitPath (default "/"), all of them
        /// for type=all (with the unit itself for allIncludingParent), else its children.
        /// </summary>
        private static Reply ListOrgUnits(Request request)
        {
            if (!KnownCustomer(request.Values["customer"]))
            {
                return UnknownCustomer();
            }
            request.Query.TryGetValue("orgUnitPath", out string orgUnit);
            string parent = ResolveOu(orgUnit ?? "");
            if (parent == null || (parent != "/" && FindOu(parent) == null))
            {
                return NotFound("Org unit not found");
            }
            request.Query.TryGetValue("type", out string type);
            type = (type ?? "children").ToLowerInvariant();
            var units = Data.Items(File("orgunits.json")).Where(o =>
            {
                string path = OuPath((string)o["orgUnitPath"]);
                if (string.Equals(path, parent, StringComparison.OrdinalIgnoreCase))
                {
                    return type == "allincludingparent";
                }
                if (type == "children")
                {
                    return string.Equals(OuPath((string)o["parentOrgUnitPath"] ?? path.Substring(0, path.LastIndexOf('/'))), parent, StringComparison.OrdinalIgnoreCase);
                }
                return InOu(path, parent, true);
            }).ToList();
            var result = new JObject { ["kind"] = "admin#directory#orgUnits" };
            if (units.Count > 0)
            {
                result["organizationUnits"] = new JArray(units);
            }
            return Reply.Ok(result);
        }

        // ---- users, groups, members ----

        /// <summary>
        /// One term of a user or group query: field=value (equal) or field:value (starts with),
        /// the value quoted or not. email looks at primaryEmail, emails and aliases; orgUnitPath
        /// takes in the units below; isArchived, isSuspended and isAdmin are archived, suspended and
        /// isAdmin (missing counts as false); givenName, familyName and name are the user's names.
        /// </summary>
        private static bool ItemMatches(JToken item, string term)
        {
            int at = term.IndexOfAny(new[] { '=', ':' });
            if (at < 0)
            {
                return Data.Values(item, "primaryEmail").Concat(Data.Values(item, "email")).Concat(Data.Values(item, "name.fullName"))
                    .Any(v => Contains(v, Unquote(term)));
            }
            string field = term.Substring(0, at).Trim();
            bool exact = term[at] == '=';
            string value = Unquote(term.Substring(at + 1));
            string[] paths;
            switch (field.ToLowerInvariant())
            {
                case "orgunitpath":
                    return InOu((string)item["orgUnitPath"], OuPath(value), true);
                case "email": paths = new[] { "primaryEmail", "email", "emails.address", "aliases" }; break;
                case "isarchived": paths = new[] { "archived" }; break;
                case "issuspended": paths = new[] { "suspended" }; break;
                case "givenname": paths = new[] { "name.givenName" }; break;
                case "familyname": paths = new[] { "name.familyName" }; break;
                case "name": paths = new[] { "name.fullName", "name" }; break;
                default: paths = new[] { field }; break;
            }
            var values = paths.SelectMany(p => Data.Values(item, p)).ToList();
            if (values.Count == 0 && value.Equals("false", StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
            return values.Any(v => exact ? v.Equals(value, StringComparison.OrdinalIgnoreCase) : v.StartsWith(value, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>The items of the customer (customer=) or of a domain (domain=, by their email), else null.</summary>
        private static IEnumerable<JToken> OfCustomer(Request request, string file, string emailField)
        {
            if (request.Query.TryGetValue("domain", out string domain) && domain != "")
            {
                return Data.Items(File(file)).Where(i => ((string)i[emailField] ?? "").EndsWith("@" + domain, StringComparison.OrdinalIgnoreCase));
            }
            if (request.Query.TryGetValue("customer", out string customer) && customer != "")
            {
                return Data.Items(File(file));
            }
            return null;
        }

        /// <summary>
        /// GET users?customer=|domain=&amp;query=&amp;orderBy=&amp;sortOrder=&amp;projection=&amp;maxResults=&amp;pageToken=
        /// (viewType is taken as admin_view). The basic projection leaves out customSchemas.
        /// </summary>
        private static Reply ListUsers(Request request)
        {
            IEnumerable<JToken> users = OfCustomer(request, "users.json", "primaryEmail");
            if (users == null)
            {
                return Error(400, "Bad Request", "badRequest");
            }
            if (request.Query.TryGetValue("customer", out string customer) && customer != "" && !KnownCustomer(customer))
            {
                return UnknownCustomer();
            }
            request.Query.TryGetValue("query", out string query);
            foreach (string term in Terms(query))
            {
                users = users.Where(u => ItemMatches(u, term)).ToList();
            }
            var names = new Dictionary<string, string> { ["email"] = "primaryEmail", ["givenname"] = "name.givenName", ["familyname"] = "name.familyName" };
            users = Order(request, users, names);
            bool full = request.Query.TryGetValue("projection", out string projection) && !projection.Equals("basic", StringComparison.OrdinalIgnoreCase);
            if (!full)
            {
                users = users.Select(u =>
                {
                    var copy = (JObject)u.DeepClone();
                    copy.Remove("customSchemas");
                    return copy;
                });
            }
            return Page(request, "admin#directory#users", "users", users);
        }

        /// <summary>PUT/PATCH users/{userKey} (id, primaryEmail or alias): the body's fields are written over the user's.</summary>
        private static Reply UpdateUser(Request request)
        {
            string key = request.Values["userKey"];
            var user = Data.Items(File("users.json"))
                .FirstOrDefault(u => Data.Has(u, "id", key) || Data.Has(u, "primaryEmail", key) || Data.Has(u, "aliases", key)) as JObject;
            if (user == null)
            {
                return NotFound("userKey");
            }
            Merge(user, request.Body, "id");
            return Reply.Ok(user);
        }

        /// <summary>GET groups?customer=|domain=&amp;query=&amp;maxResults=&amp;pageToken= (query as for users: name='g', email=...).</summary>
        private static Reply ListGroups(Request request)
        {
            IEnumerable<JToken> groups = OfCustomer(request, "groups.json", "email");
            if (groups == null)
            {
                return Error(400, "Bad Request", "badRequest");
            }
            request.Query.TryGetValue("query", out string query);
            foreach (string term in Terms(query))
            {
                groups = groups.Where(g => ItemMatches(g, term)).ToList();
            }
            return Page(request, "admin#directory#groups", "groups", groups);
        }

        /// <summary>
        /// GET groups/{groupKey}/members (groupKey the group's id, email or alias): the list that
        /// members.json holds under the group's id or email, filtered by roles= when given.
        /// </summary>
        private static Reply ListMembers(Request request)
        {
            string key = request.Values["groupKey"];
            JToken group = Data.Items(File("groups.json"))
                .FirstOrDefault(g => Data.Has(g, "id", key) || Data.Has(g, "email", key) || Data.Has(g, "aliases", key));
            if (group == null)
            {
                return NotFound("groupKey");
            }
            JToken lists = File("members.json") ?? new JObject();
            IEnumerable<JToken> members = Data.Items(lists[(string)group["id"] ?? ""] ?? lists[(string)group["email"] ?? ""]);
            if (request.Query.TryGetValue("roles", out string roles) && roles != "")
            {
                var wanted = roles.Split(',').Select(r => r.Trim()).ToList();
                members = members.Where(m => wanted.Contains((string)m["role"] ?? "", StringComparer.OrdinalIgnoreCase));
            }
            return Page(request, "admin#directory#members", "members", members);
        }

        // ---- customers, domains ----

        /// <summary>GET customers/{customerKey}: "my_customer" is the first of customers.json.</summary>
        private static Reply GetCustomer(Request request)
        {
            string key = request.Values["customerKey"];
            var customers = Data.Items(File("customers.json"));
            JToken customer = key == "my_customer" ? customers.FirstOrDefault() : customers.FirstOrDefault(c => Data.Has(c, "id", key));
            return customer == null ? NotFound("customer") : Reply.Ok(customer);
        }

        /// <summary>GET customer/{customer}/domains: domains.json as {kind, domains: [...]}.</summary>
        private static Reply ListDomains(Request request)
        {
            if (!KnownCustomer(request.Values["customer"]))
            {
                return UnknownCustomer();
            }
            return Reply.Ok(new JObject { ["kind"] = "admin#directory#domains2", ["domains"] = new JArray(Data.Items(File("domains.json"))) });
        }
    }
}
