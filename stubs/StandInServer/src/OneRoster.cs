// Stand-in for the OneRoster v1.1 REST API (not reachable here): the OAuth token, schools and a
// school's students and teachers, served from <data>/oneroster/*.json.
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace StandInServer
{
    public static class OneRoster
    {
        private const string Service = "oneroster";

        public static void Register()
        {
            Routes.Add("POST", "/API/token/oauth/access_token", r => Data.IssueToken(Service, r));
            Routes.Add("GET", "/ims/oneroster/v1p1/schools", r => Guarded(r, Schools));
            Routes.Add("GET", "/ims/oneroster/v1p1/schools/{id}/students", r => Guarded(r, q => Users(q, "student", "student")));
            Routes.Add("GET", "/ims/oneroster/v1p1/schools/{id}/teachers", r => Guarded(r, q => Users(q, "teacher", "staff")));
        }

        private static Reply Guarded(Request request, Func<Request, Reply> handler)
        {
            return Data.CheckBearer(Service, request) ?? handler(request);
        }

        /// <summary>A page of items from ?offset= (default 0), at most ?limit= (default 100).</summary>
        private static JObject Page(Request request, string outer, string inner, IEnumerable<JToken> items)
        {
            return Data.Page(outer, inner, items, request.QueryInt("offset", 0), request.QueryInt("limit", 100));
        }

        private static Reply Schools(Request request)
        {
            return Reply.Ok(Page(request, "orgs", "school", Data.Items(Data.Get(Service + "/schools.json"))));
        }

        /// <summary>
        /// The users of one role in the school named by the path. The school may be named by its
        /// "sourcedId" or its "sourceId"; either of that school's ids matches a user's org.
        /// </summary>
        private static Reply Users(Request request, string role, string inner)
        {
            string id = request.Values["id"];
            var schoolIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { id };
            foreach (JToken school in Data.Items(Data.Get(Service + "/schools.json")))
            {
                var ids = Data.Values(school, "sourcedId").Concat(Data.Values(school, "sourceId")).ToList();
                if (ids.Contains(id, StringComparer.OrdinalIgnoreCase))
                {
                    schoolIds.UnionWith(ids);
                }
            }

            var users = Data.Items(Data.Get(Service + "/users.json"))
                .Where(u => Data.Has(u, "role", role))
                .Where(u => Data.Values(u, "orgs.sourcedId").Concat(Data.Values(u, "orgs.sourceId")).Any(schoolIds.Contains));
            return Reply.Ok(Page(request, "users", inner, users));
        }
    }
}
