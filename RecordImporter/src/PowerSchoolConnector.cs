/*
 * Runs user-import rules for the POWERSCHOOL source against a remote service: it loads the rules,
 * gets an OAuth client-credentials token for each rule, and hands that token to
 * PowerSchoolImporter to count students, test extensions or import users. The three public entry
 * points take the same path: load the rules, optionally filter them, build a UserImportRule per
 * rule, block on GetAuthenticationToken up to the shared timeout, then run the importer. Each
 * method catches and logs its own exceptions. The only shared state is the timeout constant.
 */
using MqCenCore;
using MqUtilsNET;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using CyneZo;

namespace RecordImporter
{
    public class PowerSchoolConnector
    {
        /// <summary>
        /// Passed to Task.Wait, which reads it as milliseconds, so 43,200,000 ms is twelve hours;
        /// it bounds both the token request and, in ImportUsers, the whole import.
        /// </summary>
        private const int MAX_WAITING_IMPORT_USERS_FROM_PS = 43200000;
        

        public PowerSchoolConnector()
        {
        }

        /// <summary>
        /// Runs every loaded rule regardless of schedule and awaits the importer's student count
        /// for conditionsQuery; being async void, it gives the caller nothing to await, so the
        /// caller cannot observe completion.
        /// </summary>
        public async void GetStudentsCount(MqCensusSessionCore session, string conditionsQuery)
        {
            try
            {
                MqEventLog.LogInformation($"PowerSchoolConnector.GetStudentsCount - Start");
                List<ImportRule> rules = ImportRuleCollection.Load(ImportRule.ImportEntityType.USERS, ImportRule.SourceSystemType.POWERSCHOOL, session);
                // A null list logs that there is nothing to run, while an empty list skips the
                // loop silently and goes straight to the End log.
                if (rules != null)
                {
                    if (rules.Count > 0)
                    {
                        foreach (ImportRule rule in rules)
                        {
                            MqEventLog.LogInformation($"PowerSchoolConnector.GetStudentsCount. Executing # rule: {rule.ID}");
                            UserImportRule userImportRule = new UserImportRule(session, rule);
                            string authToken = "";
                            var tokenTask = this.GetAuthenticationToken(rule);
                            // If the token task has not finished within the timeout, this rule is
                            // skipped without any log; a failed fetch instead finishes with an
                            // empty token, which is still passed on.
                            if (tokenTask.Wait(MAX_WAITING_IMPORT_USERS_FROM_PS))
                            {
                                authToken = tokenTask.Result;
                                // The token is logged only as empty or masked, never its value.
                                MqEventLog.LogInformation($"PowerSchoolConnector.GetStudentsCount authToken={(string.IsNullOrEmpty(authToken) ? "" : "***")}");
                                var countTask = new PowerSchoolImporter(userImportRule, session, authToken).GetStudentCount(conditionsQuery);
                                await countTask;

                            }
                        }
                    }
                }
                else
                    MqEventLog.LogInformation($"PowerSchoolConnector.GetStudentsCount: there are no import rules to execute", MqEventLog.EventLogLevel.DebugInformation);
                MqEventLog.LogInformation($"PowerSchoolConnector.GetStudentsCount - End");

            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
            }
        }
        /// <summary>
        /// Follows the same per-rule path as GetStudentsCount but calls the importer's extension
        /// test, and it also logs how many rules it found.
        /// </summary>
        public async void TestPowerSchoolExtensions(MqCensusSessionCore session)
        {
            try
            {
                MqEventLog.LogInformation($"PowerSchoolConnector.TestPowerSchoolExtensions - Start");
                List<ImportRule> rules = ImportRuleCollection.Load(ImportRule.ImportEntityType.USERS, ImportRule.SourceSystemType.POWERSCHOOL, session);
                if (rules != null)
                {
                    if (rules.Count > 0)
                    {
                        MqEventLog.LogInformation($"PowerSchoolConnector.TestPowerSchoolExtensions. Executing # rules: {rules.Count}");
                        foreach (ImportRule rule in rules)
                        {
                            MqEventLog.LogInformation($"PowerSchoolConnector.TestPowerSchoolExtensions. Executing # rule: {rule.ID}");
                            UserImportRule userImportRule = new UserImportRule(session, rule);
                            string authToken = "";
                            var tokenTask = this.GetAuthenticationToken(rule);
                            if (tokenTask.Wait(MAX_WAITING_IMPORT_USERS_FROM_PS))
                            {
                                authToken = tokenTask.Result;
                                MqEventLog.LogInformation($"PowerSchoolConnector.TestPowerSchoolExtensions authToken={(string.IsNullOrEmpty(authToken) ? "" : "***")}");
                                var extensionsTask = new PowerSchoolImporter(userImportRule, session, authToken).TestPowerSchoolExtensions();
                                await extensionsTask;

                            }
                        }
                    }
                }
                else
                    MqEventLog.LogInformation($"PowerSchoolConnector.TestPowerSchoolExtensions: there are no import rules to execute", MqEventLog.EventLogLevel.DebugInformation);
                MqEventLog.LogInformation($"PowerSchoolConnector.TestPowerSchoolExtensions - End");

            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
            }
        }
        /// <summary>
        /// Unlike the other entry points, this one runs only rules whose IsTimeToRun is true, and
        /// it blocks on the import itself; a finished import records an OK last run, and a
        /// timed-out one only logs a warning and leaves the last-run data unchanged.
        /// </summary>
        public async void ImportUsers(MqCensusSessionCore session)
        {
            try
            {
                MqEventLog.LogInformation($"PowerSchoolConnector.ImportUsers - Start");
                List<ImportRule> rules = ImportRuleCollection.Load(ImportRule.ImportEntityType.USERS, ImportRule.SourceSystemType.POWERSCHOOL, session);
                if (rules != null)
                {
                    // The filter runs after the null check, so a list where no rule is due becomes
                    // empty and nothing executes.
                    rules = rules.Where(r => r.IsTimeToRun()).ToList();
                    if (rules.Count > 0)
                    {
                        MqEventLog.LogInformation($"PowerSchoolConnector.ImportUsers. Executing # rules: {rules.Count}");
                        foreach (ImportRule rule in rules)
                        {
                            MqEventLog.LogInformation($"PowerSchoolConnector.ImportUsers. Executing # rule: {rule.ID}");
                            UserImportRule userImportRule = new UserImportRule(session, rule);
                            string authToken = "";
                            var tokenTask = this.GetAuthenticationToken(rule);
                            if (tokenTask.Wait(MAX_WAITING_IMPORT_USERS_FROM_PS))
                            {
                                authToken = tokenTask.Result;
                                MqEventLog.LogInformation($"PowerSchoolConnector.ImportUsers authToken={(string.IsNullOrEmpty(authToken) ? "" : "***")}");
                                // This must be set before the importer is constructed so that the
                                // importer receives the rule with the flag already on.
                                userImportRule.SkipIfNoEmail = true;
                                PowerSchoolImporter importer = new PowerSchoolImporter(userImportRule, session, authToken);
                                var importTask = importer.Import();
                                // Task.Wait rethrows a faulted import as an AggregateException,
                                // which jumps to the outer catch and abandons any remaining rules.
                                if (importTask.Wait(MAX_WAITING_IMPORT_USERS_FROM_PS))
                                {
                                    MqEventLog.LogInformation($"PowerSchoolConnector.GetUsers: Finished getting Users");
                                    rule.SetLastRunData((int)ResultType.OK);
                                }
                                else
                                    MqEventLog.LogWarning($"PowerSchoolConnector.GetUsers: Timeout exceeded getting Users");
                            }
                        }
                    }
                }
                else
                    MqEventLog.LogInformation($"PowerSchoolConnector.ImportUsers: there are no import rules to execute", MqEventLog.EventLogLevel.DebugInformation);
                MqEventLog.LogInformation($"PowerSchoolConnector.ImportUsers - End");

            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
            }
        }

        /// <summary>
        /// Performs a client-credentials grant: it sends a Basic header built from the rule's
        /// client ID and secret and posts a form body to oauth/access_token/ relative to the rule's
        /// ServiceURL, then returns access_token from the JSON reply, or an empty string on any
        /// exception.
        /// </summary>
        public async Task<string> GetAuthenticationToken(ImportRule rule)
        {
            try
            {
                string strResponse = "";

                string strURL = rule.ServiceURL;
                string strClientID = rule.ClientID;
                string strClientSecret = rule.SecretKey;

                MqEventLog.LogInformation($"PowerSchoolConnector.GetAuthenticationToken - strURL={strURL}; strClientID={strClientID}; strClientSecret=***");
                // For example, client ID "abc" and secret "xyz" give "abc:xyz", whose UTF-8 bytes
                // encode to "YWJjOnh5eg==".
                var authString = $"{strClientID}:{strClientSecret}";
                var base64Auth = Convert.ToBase64String(Encoding.UTF8.GetBytes(authString));
                // The relative path below resolves against this base by Uri rules, so a ServiceURL
                // without a trailing slash has its last path segment replaced by the token path.
                var client = new HttpClient { BaseAddress = new Uri(strURL) };

                client.DefaultRequestHeaders.TryAddWithoutValidation("Authorization", $"Basic {base64Auth}");

                var message = new HttpRequestMessage(HttpMethod.Post, "oauth/access_token/");
                var strContent = "grant_type=client_credentials";
                message.Content = new StringContent(strContent, Encoding.UTF8, "application/x-www-form-urlencoded");

                HttpResponseMessage response = await client.SendAsync(message).ConfigureAwait(false);
                // On a non-success status the response stays empty, Newtonsoft returns null for
                // it, and reading access_token then throws, so the catch returns an empty string.
                if (response.IsSuccessStatusCode)
                {
                    strResponse = await response.Content.ReadAsStringAsync();
                }

                var psOAuth = JsonConvert.DeserializeObject<PowerSchoolOAuth>(strResponse);
                return (psOAuth.access_token);
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
                return ("");
            }
        }

        /// <summary>
        /// Maps the JSON field names of the token reply; only access_token is read.
        /// </summary>
        private class PowerSchoolOAuth
        {
            public string access_token { get; set; }
            public string token_type { get; set; }
            public string expires_in { get; set; }
        }

        public void SyncCharges(MqCensusSessionCore session)
        {

            try
            {
                MqEventLog.LogInformation("SyncCharges");
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
            }
        }

        /// <summary>
        /// Builds a condition matching records whose Related_Money_Transaction is null and returns
        /// their IDs from the project; if the query throws, the error is logged and null is
        /// returned rather than an empty array.
        /// </summary>
        private int[] GetRecordsThatNeedCreatingTxn(MqCensusSessionCore session, VNProject project)
        {
            int[] response = null;

            try
            {
                SQLStatementBuilder whereSql = new SQLStatementBuilder();

                whereSql.AddCondition_IsNull("Related_Money_Transaction");

                response = project.Records.GetIDs(whereSql);
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
            }
            return response;
        }
    }
}
