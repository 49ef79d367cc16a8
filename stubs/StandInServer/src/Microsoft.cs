// Stand-in for the Microsoft identity platform (Entra ID token endpoint, OpenID and instance
// discovery metadata) and Microsoft Graph v1.0 (not reachable here): the client-credentials,
// authorization-code and refresh-token grants of clients.json "microsoft", and the devices,
// registered owners and users, Intune managed devices, groups, members and permission grants the
// product reads, served from <data>/graph/*.json.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using Newtonsoft.Json.Linq;

namespace StandInServer
{
    public static class Microsoft
    {
        private const string Service = "microsoft";
        private const string Folder = "graph";

        public static void Register()
        {
            Routes.Add("POST", "/{tenant}/oauth2/v2.0/token", Token);
            Routes.Add("GET", "/{tenant}/v2.0/.well-known/openid-configuration", OpenIdConfiguration);
            // The identity platform publishes the tenant's signing keys at this endpoint; this
            // stub always answers with an empty key set.
            Routes.Add("GET", "/{tenant}/discovery/v2.0/keys", r => Served(r, q => Reply.Ok(new JObject { ["keys"] = new JArray() })));
            Routes.Add("GET", "/{tenant}/discovery/instance", InstanceDiscovery);
            Routes.Add("GET", "/v1.0/devices", r => Guarded(r, "devices", q => List(q, "devices", Items("devices.json"))));
            Routes.Add("GET", "/v1.0/devices/{id}/registeredOwners", r => Guarded(r, "devices/registeredOwners", q => Related(q, "registeredOwners.json")));
            Routes.Add("GET", "/v1.0/devices/{id}/registeredUsers", r => Guarded(r, "devices/registeredUsers", q => Related(q, "registeredUsers.json")));
            Routes.Add("GET", "/v1.0/deviceManagement/managedDevices", r => Guarded(r, "deviceManagement/managedDevices", q => List(q, "deviceManagement/managedDevices", Items("managedDevices.json"))));
            Routes.Add("GET", "/v1.0/groups", r => Guarded(r, "groups", q => List(q, "groups", Items("groups.json"))));
            Routes.Add("GET", "/v1.0/groups/{id}/members", r => Guarded(r, "groups/members", GroupMembers));
            // Graph allows /me only with delegated tokens and returns only the signed-in user's
            // grants; here the grant type behind the token is not checked, and every grant in
            // oauth2PermissionGrants.json is listed.
            Routes.Add("GET", "/v1.0/me/oauth2PermissionGrants", r => Guarded(r, "me/oauth2PermissionGrants", q => List(q, "oauth2PermissionGrants", Items("oauth2PermissionGrants.json"))));
        }

        private static List<JToken> Items(string file)
        {
            return Data.Items(Data.Get(Folder + "/" + file));
        }

        /// <summary>Runs the handler when Microsoft is served (clients.json "microsoft" and the graph folder), else 404.</summary>
        private static Reply Served(Request request, Func<Request, Reply> handler)
        {
            return Data.Client(Service, Folder) == null ? Reply.NotFound() : handler(request);
        }

        /// <summary>True when the tenant in the path is one that clients.json "tenant" names (any, when it names none).</summary>
        private static bool KnownTenant(JObject client, string tenant)
        {
            return client["tenant"] == null || Data.Has(client, "tenant", tenant);
        }

        // ---- identity platform ----

        /// <summary>
        /// POST /{tenant}/oauth2/v2.0/token (form): client_credentials with a scope ending in
        /// "/.default", or authorization_code / refresh_token (a code or refresh token listed in
        /// clients.json), each with the client_id and client_secret of clients.json "microsoft".
        /// </summary>
        private static Reply Token(Request request)
        {
            JObject client = Data.Client(Service, Folder);
            if (client == null)
            {
                return Reply.NotFound();
            }
            string tenant = request.Values["tenant"];
            if (!KnownTenant(client, tenant))
            {
                return TokenError(400, "invalid_request", 90002, "Tenant '" + tenant + "' not found. Check to make sure you have the correct tenant ID and are signing into the correct cloud.");
            }
            Dictionary<string, string> form = Request.ParseForm(request.Body);
            form.TryGetValue("grant_type", out string grantType);
            // Client credentials are read only from the form, although the configuration below
            // also advertises client_secret_basic; the identity platform also accepts them in a
            // Basic Authorization header.
            form.TryGetValue("client_id", out string clientId);
            form.TryGetValue("client_secret", out string clientSecret);
            form.TryGetValue("scope", out string scope);
            if (grantType != "client_credentials" && grantType != "authorization_code" && grantType != "refresh_token")
            {
                return TokenError(400, "unsupported_grant_type", 70003, "The app requested an unsupported grant type '" + grantType + "'.");
            }
            if (clientId != (string)client["client_id"])
            {
                return TokenError(400, "unauthorized_client", 700016, "Application with identifier '" + clientId + "' was not found in the directory '" + tenant + "'.");
            }
            if (clientSecret != (string)client["client_secret"])
            {
                return TokenError(401, "invalid_client", 7000215, "Invalid client secret provided. Ensure the secret being sent in the request is the client secret value, not the client secret ID, for a secret added to app '" + clientId + "'.");
            }

            var answer = new JObject { ["token_type"] = "Bearer" };
            if (grantType == "client_credentials")
            {
                string[] scopes = (scope ?? "").Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                if (scopes.Length != 1 || !scopes[0].EndsWith("/.default", StringComparison.Ordinal))
                {
                    return TokenError(400, "invalid_scope", 1002012, "The provided value for scope " + scope + " is not valid. Client credential flows must have a scope value with /.default suffixed to the resource identifier (application ID URI).");
                }
            }
            else if (grantType == "authorization_code")
            {
                // The identity platform also checks redirect_uri, and code_verifier under PKCE,
                // against the authorize request; this stub reads only the code.
                form.TryGetValue("code", out string code);
                if (!Data.TakeCode(client, code))
                {
                    return TokenError(400, "invalid_grant", 70000, "The provided value for the 'code' parameter is not valid.");
                }
                answer["refresh_token"] = Data.NewRefreshToken(client);
            }
            else
            {
                // The identity platform normally returns a new refresh token on this grant as
                // well; this stub answers without one.
                form.TryGetValue("refresh_token", out string refreshToken);
                if (!Data.KnownRefreshToken(client, refreshToken))
                {
                    return TokenError(400, "invalid_grant", 70000, "The provided value for the 'refresh_token' parameter is not valid.");
                }
            }
            if (grantType != "client_credentials" && scope != null)
            {
                answer["scope"] = scope;
            }
            answer["expires_in"] = 3599;
            answer["ext_expires_in"] = 3599;
            answer["access_token"] = Data.NewToken(Service);
            return Reply.Ok(answer);
        }

        /// <summary>The identity platform's error JSON: error, "AADSTSn: ..." description, error_codes and ids.</summary>
        private static Reply TokenError(int status, string error, int code, string message)
        {
            string traceId = Guid.NewGuid().ToString();
            string correlationId = Guid.NewGuid().ToString();
            string timestamp = DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss'Z'", CultureInfo.InvariantCulture);
            return Reply.Json(status, new JObject
            {
                ["error"] = error,
                ["error_description"] = "AADSTS" + code + ": " + message + "\r\nTrace ID: " + traceId + "\r\nCorrelation ID: " + correlationId + "\r\nTimestamp: " + timestamp,
                ["error_codes"] = new JArray(code),
                ["timestamp"] = timestamp,
                ["trace_id"] = traceId,
                ["correlation_id"] = correlationId,
            });
        }

        /// <summary>GET /{tenant}/v2.0/.well-known/openid-configuration: the tenant's endpoints on this server.</summary>
        private static Reply OpenIdConfiguration(Request request)
        {
            JObject client = Data.Client(Service, Folder);
            string tenant = request.Values["tenant"];
            if (client == null)
            {
                return Reply.NotFound();
            }
            if (!KnownTenant(client, tenant))
            {
                return TokenError(400, "invalid_tenant", 90002, "Tenant '" + tenant + "' not found.");
            }
            string root = request.BaseUrl + "/" + tenant;
            return Reply.Ok(new JObject
            {
                ["token_endpoint"] = root + "/oauth2/v2.0/token",
                ["token_endpoint_auth_methods_supported"] = new JArray("client_secret_post", "client_secret_basic"),
                ["jwks_uri"] = root + "/discovery/v2.0/keys",
                ["response_modes_supported"] = new JArray("query", "fragment", "form_post"),
                ["subject_types_supported"] = new JArray("pairwise"),
                ["id_token_signing_alg_values_supported"] = new JArray("RS256"),
                ["response_types_supported"] = new JArray("code", "id_token", "code id_token", "id_token token"),
                ["scopes_supported"] = new JArray("openid", "profile", "email", "offline_access"),
                ["issuer"] = root + "/v2.0",
                ["authorization_endpoint"] = root + "/oauth2/v2.0/authorize",
                ["device_authorization_endpoint"] = root + "/oauth2/v2.0/devicecode",
                ["end_session_endpoint"] = root + "/oauth2/v2.0/logout",
            });
        }

        /// <summary>
        /// GET /common/discovery/instance?authorization_endpoint=...: the instance metadata MSAL
        /// asks for, naming this server (and the host asked about) as the one cloud instance.
        /// </summary>
        private static Reply InstanceDiscovery(Request request)
        {
            if (Data.Client(Service, Folder) == null)
            {
                return Reply.NotFound();
            }
            string host = new Uri(request.BaseUrl).Authority;
            string tenant = "common";
            Uri asked = null;
            if (request.Query.TryGetValue("authorization_endpoint", out string endpoint) && Uri.TryCreate(endpoint, UriKind.Absolute, out asked))
            {
                tenant = asked.Segments.Length > 1 ? asked.Segments[1].Trim('/') : tenant;
            }
            var aliases = new JArray(host);
            if (asked != null && asked.Authority != host)
            {
                aliases.Add(asked.Authority);
            }
            return Reply.Ok(new JObject
            {
                ["tenant_discovery_endpoint"] = request.BaseUrl + "/" + tenant + "/v2.0/.well-known/openid-configuration",
                ["api-version"] = "1.1",
                ["metadata"] = new JArray(new JObject { ["preferred_network"] = host, ["preferred_cache"] = host, ["aliases"] = aliases }),
            });
        }

        // ---- Graph ----

        /// <summary>
        /// Runs a Graph call: 404 when Microsoft is not served, 401 without a token from the token
        /// endpoint, the fault of graph/faults.json when one is due, else the handler.
        /// </summary>
        private static Reply Guarded(Request request, string operation, Func<Request, Reply> handler)
        {
            if (Data.Client(Service, Folder) == null)
            {
                return Reply.NotFound();
            }
            if (!Data.HasToken(Service, request))
            {
                bool empty = string.IsNullOrEmpty(request.Headers["Authorization"]);
                Reply reply = Error(401, "InvalidAuthenticationToken", empty ? "Access token is empty." : "Access token validation failure.");
                reply.Headers["WWW-Authenticate"] = "Bearer realm=\"\", authorization_uri=\"" + request.BaseUrl + "/common/oauth2/authorize\"";
                return reply;
            }
            JObject fault = Data.Fault(Folder, operation);
            if (fault != null)
            {
                int status = (int?)fault["status"] ?? 403;
                Reply reply = Error(status, (string)fault["code"] ?? (status == 429 ? "TooManyRequests" : status == 403 ? "Forbidden" : "BadRequest"),
                    (string)fault["message"] ?? "Application is not authorized to perform this operation.");
                if (fault["retry_after"] != null)
                {
                    reply.Headers["Retry-After"] = (string)fault["retry_after"];
                }
                return reply;
            }
            return handler(request);
        }

        /// <summary>Graph's error JSON: {"error": {code, message, innerError: {date, request-id, client-request-id}}}.</summary>
        private static Reply Error(int status, string code, string message)
        {
            var inner = new JObject
            {
                ["date"] = DateTime.UtcNow.ToString("yyyy-MM-dd'T'HH:mm:ss", CultureInfo.InvariantCulture),
                ["request-id"] = Guid.NewGuid().ToString(),
                ["client-request-id"] = Guid.NewGuid().ToString(),
            };
            return Reply.Json(status, new JObject { ["error"] = new JObject { ["code"] = code, ["message"] = message, ["innerError"] = inner } });
        }

        /// <summary>
        /// A collection page: $filter ("property eq 'text'", '' standing for one quote, or
        /// "property eq literal"), then $top items (else clients.json "page_size", else 100) from
        /// $skiptoken, each cut to the $select properties; @odata.nextLink leads to the next page.
        /// </summary>
        private static Reply List(Request request, string context, IEnumerable<JToken> items)
        {
            // Graph also accepts and/or, ne, startswith and other operators; this stub takes
            // exactly one eq clause and answers anything else with 400.
            if (request.Query.TryGetValue("$filter", out string filter) && filter != "")
            {
                Match match = Regex.Match(filter, @"^\s*([\w/.]+)\s+eq\s+(?:'((?:[^']|'')*)'|(\S+))\s*$");
                if (!match.Success)
                {
                    return Error(400, "BadRequest", "Invalid filter clause: " + filter);
                }
                string path = match.Groups[1].Value.Replace('/', '.');
                string value = match.Groups[2].Success ? match.Groups[2].Value.Replace("''", "'") : match.Groups[3].Value;
                items = items.Where(i => Data.Has(i, path, value));
            }
            // Graph applies query options such as $orderby and $count to directory collections
            // like groups; this stub uses only $filter, $top, $skiptoken and $select and ignores
            // the rest.
            int size = Math.Max(request.QueryInt("$top", (int?)Data.Client(Service, Folder)["page_size"] ?? 100), 1);
            // Here $skiptoken is a plain item offset that is built back into @odata.nextLink,
            // whereas Graph's skip tokens are opaque strings that clients copy from nextLink.
            int skip = Math.Max(request.QueryInt("$skiptoken", 0), 0);
            var all = items.ToList();
            var page = all.Skip(skip).Take(size).Select(i => Select(request, i)).ToList();

            var result = new JObject { ["@odata.context"] = request.BaseUrl + "/v1.0/$metadata#" + context };
            if (skip + size < all.Count)
            {
                var query = request.Query.Where(q => !q.Key.Equals("$skiptoken", StringComparison.OrdinalIgnoreCase))
                    .Select(q => q.Key + "=" + Uri.EscapeDataString(q.Value))
                    .Concat(new[] { "$skiptoken=" + (skip + size).ToString(CultureInfo.InvariantCulture) });
                result["@odata.nextLink"] = request.BaseUrl + request.Path + "?" + string.Join("&", query);
            }
            result["value"] = new JArray(page);
            return Reply.Ok(result);
        }

        /// <summary>The item with only the $select properties (names matched case-insensitively) and its @odata annotations.</summary>
        private static JToken Select(Request request, JToken item)
        {
            if (!request.Query.TryGetValue("$select", out string select) || select == "" || !(item is JObject source))
            {
                return item;
            }
            var names = new HashSet<string>(select.Split(',').Select(n => n.Trim()), StringComparer.OrdinalIgnoreCase);
            var copy = new JObject();
            foreach (JProperty property in source.Properties().Where(p => p.Name.StartsWith("@") || names.Contains(p.Name)))
            {
                copy[property.Name] = property.Value.DeepClone();
            }
            return copy;
        }

        /// <summary>
        /// A directory object by id, with its "@odata.type" first: a user of users.json, a group
        /// of groups.json or a device of devices.json; null when there is none.
        /// </summary>
        private static JObject DirectoryObject(string id)
        {
            // Only users, groups and devices are looked up, so entries in members.json or the
            // relation files that name other ids are dropped; Graph's member lists can also hold
            // service principals and contacts.
            foreach (string kind in new[] { "user", "group", "device" })
            {
                JToken found = Items(kind + "s.json").FirstOrDefault(i => Data.Has(i, "id", id));
                if (found is JObject item)
                {
                    var typed = new JObject { ["@odata.type"] = "#microsoft.graph." + kind };
                    foreach (JProperty property in item.Properties().Where(p => p.Name != "@odata.type"))
                    {
                        typed[property.Name] = property.Value.DeepClone();
                    }
                    return typed;
                }
            }
            return null;
        }

        /// <summary>
        /// devices/{id}/registeredOwners or registeredUsers: the directory objects whose ids the
        /// relation file (registeredOwners.json, registeredUsers.json) lists under the device's id.
        /// </summary>
        private static Reply Related(Request request, string file)
        {
            string id = request.Values["id"];
            if (!Items("devices.json").Any(d => Data.Has(d, "id", id)))
            {
                return NotFound(id);
            }
            JToken ids = Data.Get(Folder + "/" + file)?[id];
            var objects = Data.Items(ids).Select(i => (JToken)DirectoryObject((string)i)).Where(o => o != null);
            return List(request, "directoryObjects", objects);
        }

        /// <summary>groups/{id}/members: the directory objects whose ids members.json lists under the group's id.</summary>
        private static Reply GroupMembers(Request request)
        {
            string id = request.Values["id"];
            if (!Items("groups.json").Any(g => Data.Has(g, "id", id)))
            {
                return NotFound(id);
            }
            JToken ids = Data.Get(Folder + "/members.json")?[id];
            var objects = Data.Items(ids).Select(i => (JToken)DirectoryObject((string)i)).Where(o => o != null);
            return List(request, "directoryObjects", objects);
        }

        private static Reply NotFound(string id)
        {
            return Error(404, "Request_ResourceNotFound", "Resource '" + id + "' does not exist or one of its queried reference-property objects are not present.");
        }
    }
}
