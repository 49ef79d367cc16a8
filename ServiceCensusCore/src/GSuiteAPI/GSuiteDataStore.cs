/*
 * Implements the Google library's IDataStore by keeping JSON-serialized values in one static
 * in-memory list, SessionGsuite.Credentials, shared by every store instance. Values whose key
 * lacks "oauth_" are also mirrored into the Configuration field of the ImportRule record picked by
 * the integration ID. Reads check the list first and fall back to that field; writes update the
 * list and then the field; deletes and clears remove from the list and blank the field. The
 * constructor must create the list before any other member uses it.
 */
using Google.Apis.Util.Store;
using MqCenCore;
using MqUtilsNET;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using CyneZo;

namespace GSuiteAPI
{
    public class GSuiteDataStore : IDataStore
    {
        /// <summary>
        /// ID of the ImportRule record whose Configuration field holds the persisted token. With 0,
        /// reads fall back to the first Google identity-provider rule from
        /// ImportRuleCollection.GetFirst, while writes look up record 0 directly.
        /// </summary>
        readonly int _integrationRecID;

        public GSuiteDataStore(int integrationRecID, string token)
        {
            MqEventLog.LogInformation("GSuiteDataStore.GSuiteDataStore being created.");
            // The first store makes the shared list; later ones keep its entries. The token
            // argument is not used.
            if (SessionGsuite.Credentials == null)
                SessionGsuite.Credentials = new List<Item>();
            _integrationRecID = integrationRecID;
        }

        #region Custom methods

        /// <summary>
        /// Replaces the shared list with an empty one, which drops cached entries for every store
        /// instance. The persisted database value is left as it is.
        /// </summary>
        public async Task ClearAsync()
        {
            MqEventLog.LogInformation("GSuiteDataStore.ClearAsync: ");
            await Task.Run(() =>
           {
               SessionGsuite.Credentials = null;
               SessionGsuite.Credentials = new List<Item>();
           });
        }

        #endregion Custom methods

        public async Task DeleteAsync<T>(string key)
        {
            MqEventLog.LogInformation("GSuiteDataStore.DeleteAsync: " + key);

            if (string.IsNullOrEmpty(key))
            {
                throw new ArgumentException("Key MUST have a value");
            }
            await Task.Run(() =>
            {
                // When no entry matches, cred is null and Remove finds nothing, so only the
                // database blanking below has an effect.
                var cred = SessionGsuite.Credentials.Where(y => y.Key == key).FirstOrDefault();
                SessionGsuite.Credentials.Remove(cred);
                // The persisted token is what GetAsync reads for such a key.
                if (!key.Contains("oauth_"))
                {
                    SaveTokenToDB("");
                }
            });
        }

        /// <summary>
        /// This method is not async, so the ArgumentException and any rethrown error escape the
        /// call itself instead of arriving in a faulted task. The result is wrapped with
        /// Task.FromResult.
        /// </summary>
        public Task<T> GetAsync<T>(string key)
        {
            T value = default(T);

            try
            {
                MqEventLog.LogInformation("GSuiteDataStore.GetAsync: external key:" + key);
                if (string.IsNullOrEmpty(key))
                {
                    throw new ArgumentException("Key MUST have a value");
                }

                var cred = SessionGsuite.Credentials.Where(x => x.Key == key).FirstOrDefault();

                if (cred != null)
                {
                    MqEventLog.LogInformation("GSuiteDataStore.GetAsync, value found for key: " + key);
                    // Example: a key such as "user-1" that was stored earlier with a token
                    // response returns that JSON deserialized back into T.
                    value = (cred != null) ? JsonConvert.DeserializeObject<T>(cred.Value) : default(T);
                }
                else
                {
                    MqEventLog.LogInformation("GSuiteDataStore.GetAsync, no entry found for key: " + key);
                    string token = null;
                    // verify if token available when key is not google auth token
                    if (!key.Contains("oauth_"))
                    {
                        // For a key without "oauth_" that is missing from the cache, the stored
                        // JSON is read from the database. An empty field leaves value as
                        // default(T), which is null for reference types. Keys containing "oauth_"
                        // that miss the cache return default(T) without a database read.
                        token = GetTokenFromDB(_integrationRecID);

                        if (!string.IsNullOrEmpty(token))
                        {
                            value = JsonConvert.DeserializeObject<T>(token);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
                throw;
            }

            return Task.FromResult(value);
        }

        public async Task StoreAsync<T>(string key, T value)
        {
            await Task.Run(() =>
            {
                try
                {
                    MqEventLog.LogInformation("GSuiteDataStore.StoreAsync, key: " + key);

                    // Example: StoreAsync("user-1", response) serializes response to JSON and
                    // caches it under "user-1". Because the key lacks "oauth_", it also writes the
                    // JSON to the integration record. StoreAsync("oauth_x", ...) stays in memory
                    // only and does not outlive the process.
                    var token = JsonConvert.SerializeObject(value);
                    AddTokenToCache(token, key);

                    // only save token if token is not google auth token
                    if (!key.Contains("oauth_"))
                    {
                        SaveTokenToDB(token);
                    }
                }
                catch (Exception ex)
                {
                    MqEventLog.LogError(ex);
                    MqEventLog.LogError("GSuiteDataStore.StoreAsync:" + ex.InnerException?.Message);

                    // The exception is rethrown inside Task.Run, so the awaiting caller receives
                    // it after it has been logged.
                    throw ex;
                }
            });
        }

        #region Utility methods

        public void AddTokenToCache(string token, string key)
        {
            MqEventLog.LogInformation("Adding the token to the cache with key: " + key);
            // SingleOrDefault throws if two entries share a key. Adding only when no match exists
            // keeps keys unique, as long as the list is changed only through these methods.
            var cred = SessionGsuite.Credentials.SingleOrDefault(x => x.Key == key);

            // Add value if not found, update if found
            if (cred == null)
            {
                SessionGsuite.Credentials.Add(new Item() { Key = key, Value = token });
            }
            else
            {
                cred.Value = token;
            }
        }

        public void ClearToken()
        {
            MqEventLog.LogInformation("GSuiteDataStore.ClearToken for integration:" + _integrationRecID, MqEventLog.EventLogLevel.Always);
            // Empties the shared cache for all integrations and blanks this integration's
            // persisted token. After this, the next GetAsync for a non-"oauth_" key finds nothing
            // in either place.
            SessionGsuite.Credentials = null;
            SessionGsuite.Credentials = new List<Item>();
            SaveTokenToDB("");
        }

        #endregion Utility methods

        #region Database
        /// <summary>
        /// Retrieve the token from the DB if no current token is in the cache
        /// </summary>
        /// <returns></returns>
        private string GetTokenFromDB(int integrationRecordID)
        {
            string token = "";
            ImportRule integrationRecord = null;

            try
            {
                // Each database read opens its own trusted session from the service logon file
                // instead of using a caller's session, and closes it before returning. An error is
                // logged and yields an empty string, which GetAsync treats as no token.
                MqCensusSessionCore session = new MqCensusSessionCore();
                VNLogonInfoFile logonFile = new VNLogonInfoFile(VNLogonInfoFile.GetServiceLogonInfoFile());
                session.OpenTrustedSession(logonFile.User, logonFile.CenSessionFile, "<trusted-session-key>");

                if (integrationRecordID != 0)
                {
                    integrationRecord = ImportRuleCollection.Get(integrationRecordID, session);
                }
                else
                {
                    integrationRecord = ImportRuleCollection.GetFirst(ImportRule.ImportEntityType.IdentityProvider, ImportRule.SourceSystemType.Google, session);
                }

                if (integrationRecord != null)
                {
                    token = MqCenUtils.IfNull(integrationRecord.DtsRecord.GetFieldValue(ConfigurationItem.DtsFields.Configuration.ID));
                    MqEventLog.LogInformation("GSuiteDataStore.GetTokenFromDB, value retrieved.");
                }

                session.CloseSession();
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
            }

            return token;
        }

        /// <summary>
        /// Save the token to the DB
        /// </summary>
        /// <param name="token"></param>
        /// <returns></returns>
        private bool SaveTokenToDB(string token)
        {
            bool bResult = false;

            try
            {
                MqEventLog.LogInformation("Updating the Google config token");

                // Uses the same separate-session pattern as GetTokenFromDB. It returns false when
                // the rule is missing, the update fails or an error is logged. Passing an empty
                // token string is how DeleteAsync and ClearToken blank the stored value.
                MqCensusSessionCore session = new MqCensusSessionCore();
                VNLogonInfoFile logonFile = new VNLogonInfoFile(VNLogonInfoFile.GetServiceLogonInfoFile());
                session.OpenTrustedSession(logonFile.User, logonFile.CenSessionFile, "<trusted-session-key>");

                ImportRule integrationRecord = ImportRuleCollection.Get(_integrationRecID, session);

                if (integrationRecord != null) {
                    FieldValueCollection updateFVC = new FieldValueCollection(session.Projects.Get((VNProject.ProjTemplate)VNProject.DefaultProjectTemplate.Configuration));
                    updateFVC.Add(ConfigurationItem.DtsFields.Configuration, token);
                    bResult = integrationRecord.DtsRecord.Update(updateFVC);
                }

                session.CloseSession();
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
            }

            return bResult;
        }
        #endregion Database
    } //IDataStore

    /// <summary>
    /// A collection used to temporarily store the auth token until the user is auth'd.
    /// </summary>
    public static class SessionGsuite
    {
        /// <summary>
        /// Static and null until the first GSuiteDataStore is constructed, so cache methods called
        /// before that would throw a NullReferenceException.
        /// </summary>
        public static List<Item> Credentials { get; set; }
    }

    /// <summary>
    /// Put in session as a workaround for the Google library not supporting ADO.Net
    /// </summary>
    public class Item
    {
        /// <summary>
        ///     This is the key that is used for the value.
        /// </summary>
        public string Key { get; set; }

        /// <summary>
        ///     The alue to store here. This can be any type that can be serialized via JSON.
        /// </summary>
        public string Value { get; set; }
    }
} //namespace
