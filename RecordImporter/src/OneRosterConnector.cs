/*
 * Runs the OneRoster user imports for a session. User rules for the OneRoster source are loaded
 * and filtered to those due to run, and the session's project assignments are refreshed. Then, for
 * each rule in turn, an OAuth client-credentials token is fetched and a OneRosterImporter is run
 * with it. Each of the two steps gets its own 720-minute wait, and an OK run is recorded only when
 * the import finishes within it. The token comes from a Basic-authenticated POST whose JSON body
 * supplies access_token.
 */
using System;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net;
using MqUtilsNET;
using MqCenCore;
using Newtonsoft.Json;

namespace RecordImporter
{
    public class OneRosterConnector
    {
        /// <summary>
        /// 720 × 60 × 1000 = 43,200,000 ms, well within int range. The token wait and the import
        /// wait each get this limit, so one rule can block for up to twice this long.
        /// </summary>
        private const int MAX_WAITING_IMPORT_USERS_FROM_OR = 720 * 60 * 1000; //720 min in ms

        public OneRosterConnector()
        {
        }

        /// <summary>
        /// Declared async void with no await, so callers cannot await it or observe its failures;
        /// every exception is caught and logged inside.
        /// </summary>
        public async void ImportUsers(MqCensusSessionCore session)
        {
            try
            {
                MqEventLog.LogInformation("Start");

                // Load rule.
                var rules = ImportRuleCollection.Load(ImportRule.ImportEntityType.TYPE_USER, ImportRule.SourceSystemType.TYPE_ONEROSTER, session);
                if (rules != null)
                {
                    // Choose rules run time.
                    rules = (from r in rules where r.IsTimeToRun() select r).ToList();
                    // When rules exist but none is due, no per-rule message is logged; the "no
                    // import rules" message covers only a null collection.
                    if (rules.Count > 0)
                    {
                        MqEventLog.LogInformation("Executing # rules: " + rules.Count);

                        //to refesh with new assigned projects to import users
                        session.Projects.GetUsersProject();

                        foreach (ImportRule rule in rules)
                        {
                            MqEventLog.LogInformation("Executing rule #: " + rule.ID);
                            var impUserRule = new UserImportRule(session, rule);

                            var authNTokenTask = GetAuthenticationToken(rule);
                            // If the token task times out, the rule is skipped with no log entry
                            // and no last-run data. An empty token from a failed request still
                            // completes the wait, and the import is tried with it.
                            if (authNTokenTask.Wait(MAX_WAITING_IMPORT_USERS_FROM_OR))
                            {
                                var authToken = authNTokenTask.Result;
                                MqEventLog.LogInformation("authToken=" + (string.IsNullOrEmpty(authToken) ? "" : "***"));
                                var oneRosterImporter = new OneRosterImporter(impUserRule, session, authToken);

                                var taskImport = oneRosterImporter.Import();

                                // On timeout only a warning is written; SetLastRunData is not
                                // called for this rule.
                                if (taskImport.Wait(MAX_WAITING_IMPORT_USERS_FROM_OR))
                                {
                                    MqEventLog.LogInformation("Finished getting Users");

                                    // Save run.
                                    rule.SetLastRunData((int)ResultType.OK);
                                }
                                else
                                {
                                    MqEventLog.LogWarning("OneRosterConnector.GetUsers: Timeout exceeded getting Users");
                                }
                            }
                        }
                    }
                }
                else
                {
                    MqEventLog.LogInformation("OneRosterConnector.ImportUsers: there are no import rules to execute", MqEventLog.EventLogLevel.Information);
                }
                MqEventLog.LogInformation("End");
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
            }
        }

        /// <summary>
        /// Builds a Basic Authorization header from the rule's client id and secret. It posts
        /// grant_type=client_credentials as a form body and returns the access_token from the JSON
        /// reply. Any failure returns an empty string.
        /// </summary>
        public async Task<string> GetAuthenticationToken(ImportRule rule)
        {
            try
            {
                var strResponse = "";
                var strURL = rule.ServiceURL;
                var strClientID = rule.ClientID;
                var strClientSecret = rule.SecretKey;

                MqEventLog.LogInformation("strURL=" + strURL + "; strClientID=" + strClientID + "; strClientSecret=" + (string.IsNullOrEmpty(strClientSecret) ? "" : "***"));

                // Encodes "clientId:secret" as UTF-8 and then Base64; for example, "abc" and "xyz"
                // give "YWJjOnh5eg==".
                var authKey = Convert.ToBase64String(ASCIIEncoding.UTF8.GetBytes(string.Format("{0}:{1}", strClientID, strClientSecret)));

                var client = new HttpClient
                {
                    BaseAddress = new Uri($"{strURL}/API/token/")
                };
                client.DefaultRequestHeaders.TryAddWithoutValidation("Authorization", string.Format("Basic {0}", authKey));
                // The relative path resolves against the BaseAddress, which ends in a slash,
                // giving {ServiceURL}/API/token/oauth/access_token/.
                var request = new HttpRequestMessage(HttpMethod.Post, "oauth/access_token/");
                string postData = "grant_type=client_credentials";
                request.Content = new StringContent(postData, Encoding.UTF8, "application/x-www-form-urlencoded");
                var response = await client.SendAsync(request).ConfigureAwait(false);

                // A non-success status leaves strResponse empty; that path ends in the catch
                // block, and the method returns an empty string.
                if (response.IsSuccessStatusCode)
                {
                    strResponse = await response.Content.ReadAsStringAsync();
                }
                return JsonConvert.DeserializeObject<OneRosterOAuth>(strResponse).access_token;
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
            }
            return "";
        }
    }

    /// <summary>
    /// The property names match the token response's JSON keys so that Json.NET can bind them; only
    /// access_token is read.
    /// </summary>
    internal class OneRosterOAuth
    {
        public string access_token { get; set; }
        public string token_type { get; set; }
        public string expires_in { get; set; }
    }
}
