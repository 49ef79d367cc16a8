// Stand-in for the PowerSchool REST API (not reachable here): the OAuth token, district, schools,
// staff and students endpoints the import calls, served from <data>/powerschool/*.json.
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace StandInServer
{
    public static class PowerSchool
    {
        private const string Service = "powerschool";

        public static void Register()
        {
            Routes.Add("POST", "/oauth/access_token", r => Data.IssueToken(Service, r));
            Routes.Add("GET", "/ws/v1/district", r => Guarded(r, District));
            Routes.Add("GET", "/ws/v1/district/school", r => Guarded(r, Schools));
            Routes.Add("GET", "/ws/v1/school/{id}/staff", r => Guarded(r, Staff));
            Routes.Add("GET", "/ws/v1/school/{id}/student", r => Guarded(r, Students));
            Routes.Add("GET", "/ws/v1/student/{id}", r => Guarded(r, Student));
        }

        private static Reply Guarded(Request request, Func<Request, Reply> handler)
        {
            return Data.CheckBearer(Service, request) ?? handler(request);
        }

        private static JToken File(string name)
        {
            return Data.Get(Service + "/" + name);
        }

        /// <summary>A page of items: page is 1-based, pagesize defaults to 100.</summary>
        private static JObject Page(Request request, string outer, string inner, IEnumerable<JToken> items)
        {
            int size = request.QueryInt("pagesize", 100);
            int page = Math.Max(request.QueryInt("page", 1), 1);
            return Data.Page(outer, inner, items, (page - 1) * size, size);
        }

        private static Reply District(Request request)
        {
            JToken district = File("district.json");
            return district == null ? Reply.NotFound() : Reply.Ok(new JObject { ["district"] = district });
        }

        private static Reply Schools(Request request)
        {
            return Reply.Ok(Page(request, "schools", "school", Data.Items(File("schools.json"))));
        }

        private static Reply Staff(Request request)
        {
            string school = request.Values["id"];
            var staff = Data.Items(File("staff.json"))
                .Where(s => Data.Has(s, "school_affiliations.school_affiliation.school_id", school));
            return Reply.Ok(Page(request, "staffs", "staff", staff));
        }

        private static Reply Students(Request request)
        {
            string school = request.Values["id"];
            var students = Data.Items(File("students.json"))
                .Where(s => Data.Has(s, "school_enrollment.school_id", school));
            if (request.Query.TryGetValue("q", out string q))
            {
                students = students.Where(s => MatchesQuery(s, q));
            }
            return Reply.Ok(Page(request, "students", "student", students));
        }

        /// <summary>
        /// A PowerSchool query: conditions "path==value" separated by ";", all of which must hold;
        /// a value ending in "*" matches as a prefix.
        /// </summary>
        private static bool MatchesQuery(JToken item, string q)
        {
            foreach (string condition in q.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries))
            {
                int equals = condition.IndexOf("==", StringComparison.Ordinal);
                // Only "==" conditions are understood here, optionally with a trailing "*" for a
                // prefix match, so a condition using another PowerSchool operator such as =gt= or
                // =lt= makes the item fail to match rather than being applied.
                if (equals < 0)
                {
                    return false;
                }
                string path = condition.Substring(0, equals).Trim();
                string value = condition.Substring(equals + 2).Trim();
                bool prefix = value.EndsWith("*");
                if (prefix)
                {
                    value = value.Substring(0, value.Length - 1);
                }
                bool holds = Data.Values(item, path).Any(v => prefix
                    ? v.StartsWith(value, StringComparison.OrdinalIgnoreCase)
                    : string.Equals(v, value, StringComparison.OrdinalIgnoreCase));
                if (!holds)
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>One student; of its table extensions only those named in ?extensions= are kept.</summary>
        private static Reply Student(Request request)
        {
            string id = request.Values["id"];
            JToken found = Data.Items(File("students.json")).FirstOrDefault(s => Data.Has(s, "id", id));
            if (found == null)
            {
                return Reply.NotFound();
            }

            // The whole stored record is returned whatever ?expansions= names, whereas PowerSchool
            // adds expanded parts of a student only when they are asked for.
            JObject student = (JObject)found.DeepClone();
            request.Query.TryGetValue("extensions", out string list);
            var wanted = new HashSet<string>((list ?? "").Split(',').Select(e => e.Trim()), StringComparer.OrdinalIgnoreCase);
            if (student["_extension_data"] is JObject extensionData && extensionData["_table_extension"] is JToken tables)
            {
                var kept = Data.Items(tables).Where(t => wanted.Contains((string)t["name"] ?? "")).ToList();
                if (kept.Count == 0)
                {
                    extensionData.Remove("_table_extension");
                }
                else
                {
                    extensionData["_table_extension"] = tables is JObject ? kept[0] : new JArray(kept);
                }
            }
            return Reply.Ok(new JObject { ["student"] = student });
        }
    }
}
