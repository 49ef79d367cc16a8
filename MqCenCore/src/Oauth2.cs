using MqUtilsNET;
using Newtonsoft.Json.Linq;

using System;
using System.Collections.Specialized;
using System.Net;
using System.Text;

namespace MqCenCore
{
    /// <summary>
    /// The OAuth2 sign-in of a configuration record (a mail integration signed in with
    /// Microsoft): its access token, refreshed from the refresh token at the tenant's token
    /// endpoint. The endpoint is under the setting AzureAuthorityHost, by default Microsoft's.
    /// </summary>
    public class Oauth2
    {
        public const string MICROSOFT_LOGIN = "https://login.microsoftonline.com/";
        /// <summary>
        /// A token that expires sooner than this is refreshed.
        /// </summary>
        private const int EXPIRY_MARGIN_MINUTES = 5;

        private readonly MqCensusSessionCore _session;
        private string _token = "";

        /// <summary>
        /// Refreshes the record's access token when it has expired or is about to.
        /// </summary>
        public Oauth2(int configRecordID, MqCensusSessionCore session)
        {
            _session = session;
            DtsRecord record = session.Projects.Get(VNProject.ProjTemplate.Configuration).Records.GetRecord(configRecordID);
            if (record != null) RefreshToken(record, false);
        }

        public string GetToken() => _token;

        /// <summary>
        /// Where Microsoft's sign-in is: the setting AzureAuthorityHost, or Microsoft's own when it
        /// is empty.
        /// </summary>
        public static string AuthorityHost(MqCensusSessionCore session) => session.Settings.GetSettingValue(ConfigurationItemManager.Setting.AzureAuthorityHost, MICROSOFT_LOGIN);

        /// <summary>
        /// The tenant's OAuth2 endpoints under the authority host, ending in "/".
        /// </summary>
        public static string AuthorityURL(MqCensusSessionCore session, string tenant) => AuthorityHost(session).TrimEnd('/') + "/" + tenant + "/oauth2/v2.0/";

        /// <summary>
        /// Asks for a new access token with the record's refresh token, unless the one it has
        /// is still valid and no refresh is forced, and saves it in the record. False when the
        /// token endpoint refuses or cannot be reached.
        /// </summary>
        public bool RefreshToken(DtsRecord record, bool force)
        {
            _token = record.GetFieldValueS(ConfigurationItem.DtsFields.AccessToken);
            if (!force && _token != "" && record.GetFieldValueD(ConfigurationItem.DtsFields.ExpirationDate) > DateTime.Now.AddMinutes(EXPIRY_MARGIN_MINUTES))
                return true;
            string refreshToken = record.GetFieldValueS(ConfigurationItem.DtsFields.RefreshToken);
            if (refreshToken == "") return false;
            try
            {
                string uri = AuthorityURL(_session, record.GetFieldValueS(ConfigurationItem.DtsFields.TenantID)) + "token";
                NameValueCollection form = new NameValueCollection
                {
                    { "client_id", record.GetFieldValueS(ConfigurationItem.DtsFields.MailClientID) },
                    { "client_secret", record.GetFieldValueS(ConfigurationItem.DtsFields.MailSecret) },
                    { "grant_type", "refresh_token" },
                    { "refresh_token", refreshToken }
                };
                JObject answer;
                using (WebClient client = new WebClient())
                    answer = JObject.Parse(Encoding.UTF8.GetString(client.UploadValues(uri, form)));

                _token = (string)answer["access_token"] ?? "";
                FieldValueCollection values = new FieldValueCollection(record.Project);
                values.Add(ConfigurationItem.DtsFields.AccessToken, _token);
                values.Add(ConfigurationItem.DtsFields.ExpirationDate, DateTime.Now.AddSeconds((double?)answer["expires_in"] ?? 0));
                if (answer["refresh_token"] != null) values.Add(ConfigurationItem.DtsFields.RefreshToken, (string)answer["refresh_token"]);
                record.Update(values);
                MqEventLog.LogInformation("Oauth2: the access token of configuration item " + record.ID + " was refreshed");
                return true;
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex, "Oauth2: the access token of configuration item " + record.ID + " could not be refreshed");
                return false;
            }
        }
    }
}
