using Google.Apis.Admin.Directory.directory_v1;
using Google.Apis.Auth.OAuth2;
using Google.Apis.Auth.OAuth2.Flows;
using Google.Apis.Auth.OAuth2.Web;
using Google.Apis.Drive.v3;
using Google.Apis.Services;
using MqCenCore;
using MqUtilsNET;
using ServiceCensusCore.RequestResponseEntities;

using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Web;
using System.Web.Mvc;

namespace GSuiteAPI
{
    /// <summary>
    /// The Google sessions: one authorized Directory service per integration, from the token that
    /// its flow keeps (GSuiteDataStore). Without a token, the consent address to send the user to.
    /// </summary>
    public class GSessionDispatcher
    {
        public const string APPLICATION_NAME = "ServiceCensusCore";
        public const string GOOGLE_DIRECTORY_URL = "https://admin.googleapis.com/";

        private static readonly Dictionary<int, DirectoryService> Services = new Dictionary<int, DirectoryService>();

        private readonly MqCensusSessionCore _session;

        public GSessionDispatcher(MqCensusSessionCore session)
        {
            _session = session;
        }

        /// <summary>
        /// A session for a user's request: Result with no Redirect when the integration has a
        /// token; otherwise Redirect is Google's consent address, which comes back to this request
        /// (marked reent=1) through AuthCallback.
        /// </summary>
        public async Task<StandardResponse> OpenSession(ImportRule importRule, Controller controller)
        {
            StandardResponse response = new StandardResponse { Result = false, Redirect = "/connect/GSuite/NotEnabled.htm", Message = "" };
            AppFlowMetadata flowMetadata = importRule == null ? null : AuthResources.GetFlowData(importRule.ID, "", "", "");
            if (flowMetadata == null) return response;
            HttpRequestBase request = controller.Request;
            string callback = request.Url.GetLeftPart(UriPartial.Authority) + flowMetadata.AuthCallback;
            string returnTo = request.Url.GetLeftPart(UriPartial.Path) + "?reent=1&" + AppFlowMetadata.STATE_INTEGRATION + "=" + importRule.ID + "&" + request.Url.Query.TrimStart('?');
            AuthorizationCodeWebApp.AuthResult result = await new AuthorizationCodeWebApp(flowMetadata.Flow, callback, returnTo)
                .AuthorizeAsync(flowMetadata.GetUserId(controller), CancellationToken.None).ConfigureAwait(false);
            if (result.Credential != null)
            {
                SetService(importRule.ID, result.Credential);
                response = new StandardResponse { Result = true, Redirect = "", Message = "" };
            }
            else
            {
                response.Redirect = result.RedirectUri;
            }
            return response;
        }

        /// <summary>
        /// A session without a user: true when the integration has a token already.
        /// </summary>
        public async Task<bool> OpenSessionNonInteractive(ImportRule importRule, GSuiteClient client, Uri redirect)
        {
            AppFlowMetadata flowMetadata = importRule == null ? null : AuthResources.GetFlowData(importRule.ID, "", "", "");
            if (flowMetadata == null) return false;
            string userId = flowMetadata.GetUserId(null);
            var token = await flowMetadata.Flow.LoadTokenAsync(userId, CancellationToken.None).ConfigureAwait(false);
            if (token == null)
            {
                MqEventLog.LogWarning("GSessionDispatcher: the Google integration " + importRule.ID + " has no token; it is set up at " + redirect.GetLeftPart(UriPartial.Authority) + "/connect/GSuite/SetupAuthentication/" + importRule.ID);
                return false;
            }
            SetService(importRule.ID, new UserCredential(flowMetadata.Flow, userId, token));
            return true;
        }

        /// <summary>
        /// The integration's Directory service; null before a session was opened for it.
        /// </summary>
        public DirectoryService Get(int integrationID)
        {
            lock (Services)
                return Services.TryGetValue(integrationID, out DirectoryService service) ? service : null;
        }

        private void SetService(int integrationID, UserCredential credential)
        {
            DirectoryService service = new DirectoryService(new BaseClientService.Initializer
            {
                HttpClientInitializer = credential,
                ApplicationName = APPLICATION_NAME,
                BaseUri = _session.Settings.GetSettingValue(ConfigurationItemManager.Setting.GoogleDirectoryURL, GOOGLE_DIRECTORY_URL)
            });
            lock (Services)
                Services[integrationID] = service;
        }
    }

    /// <summary>
    /// The OAuth flows of the Google integrations, one per integration record.
    /// </summary>
    public static class AuthResources
    {
        public static Dictionary<int, AppFlowMetadata> GoogleAppFlowMetadataList { get; } = new Dictionary<int, AppFlowMetadata>();

        /// <summary>
        /// The integration's flow; null when there is none yet.
        /// </summary>
        public static AppFlowMetadata GetFlowData(int integrationID)
        {
            lock (GoogleAppFlowMetadataList)
                return GoogleAppFlowMetadataList.TryGetValue(integrationID, out AppFlowMetadata flow) ? flow : null;
        }

        /// <summary>
        /// The integration's flow, made from its record when there is none yet (an empty client
        /// ID, secret or scope is the record's own); null when there is no such integration.
        /// </summary>
        public static AppFlowMetadata GetFlowData(int integrationID, string clientID, string clientSecret, string scope)
        {
            lock (GoogleAppFlowMetadataList)
            {
                AppFlowMetadata flow = GetFlowData(integrationID);
                if (flow != null) return flow;
                MqCensusSessionCore session = MqCensusSessionCore.OpenServiceSession();
                ImportRule rule = session == null ? null : ImportRuleCollection.Get(integrationID, session);
                if (rule != null)
                {
                    flow = new AppFlowMetadata(session, integrationID, clientID == "" ? rule.ClientID : clientID, clientSecret == "" ? rule.SecretKey : clientSecret,
                        scope == "" ? rule.DtsRecord.GetFieldValueS(ConfigurationItem.DtsFields.Scope) : scope);
                    GoogleAppFlowMetadataList[integrationID] = flow;
                }
                session?.CloseSession();
                return flow;
            }
        }

        public static void ClearFlowData(int integrationID)
        {
            lock (GoogleAppFlowMetadataList)
                GoogleAppFlowMetadataList.Remove(integrationID);
        }
    }

    /// <summary>
    /// The OAuth flow of one Google integration: its client, the scopes of the Directory and
    /// Drive, the token kept by GSuiteDataStore, and Google's endpoints (or those of the
    /// settings GoogleAuthorizationURL and GoogleTokenURL). The integration's ID travels in the
    /// state of the consent.
    /// </summary>
    public class AppFlowMetadata : Google2.Apis.Auth.OAuth2.Mvc.FlowMetadata
    {
        public const string STATE_INTEGRATION = "integrationRecID";
        public const string GOOGLE_AUTHORIZATION_URL = "https://accounts.google.com/o/oauth2/v2/auth";
        public const string GOOGLE_TOKEN_URL = "https://oauth2.googleapis.com/token";

        private static readonly string[] DefaultScopes =
        {
            "https://www.googleapis.com/auth/admin.directory.device.chromeos", "https://www.googleapis.com/auth/admin.directory.orgunit",
            "https://www.googleapis.com/auth/admin.directory.user", "https://www.googleapis.com/auth/admin.directory.group", DriveService.Scope.DriveFile
        };

        /// <summary>
        /// Google's flow with the endpoints of the settings.
        /// </summary>
        private class FlowInitializer : GoogleAuthorizationCodeFlow.Initializer
        {
            public FlowInitializer(string authorizationServerUrl, string tokenServerUrl) : base(authorizationServerUrl, tokenServerUrl, GoogleAuthConsts.RevokeTokenUrl)
            {
            }
        }

        private readonly int _integrationID;
        private readonly IAuthorizationCodeFlow _flow;

        public AppFlowMetadata(MqCensusSessionCore session, int integrationID, string clientID, string clientSecret, string scope)
        {
            _integrationID = integrationID;
            _flow = new GoogleAuthorizationCodeFlow(new FlowInitializer(
                session.Settings.GetSettingValue(ConfigurationItemManager.Setting.GoogleAuthorizationURL, GOOGLE_AUTHORIZATION_URL),
                session.Settings.GetSettingValue(ConfigurationItemManager.Setting.GoogleTokenURL, GOOGLE_TOKEN_URL))
            {
                ClientSecrets = new ClientSecrets { ClientId = clientID, ClientSecret = clientSecret },
                Scopes = string.IsNullOrWhiteSpace(scope) ? DefaultScopes : scope.Split(new[] { ' ', ';' }, StringSplitOptions.RemoveEmptyEntries),
                DataStore = new GSuiteDataStore(integrationID, null)
            });
        }

        public override IAuthorizationCodeFlow Flow => _flow;

        public override string AuthCallback => "/connect/AuthCallback/IndexAsync";

        /// <summary>
        /// The integration's token belongs to the integration, whoever asks.
        /// </summary>
        public override string GetUserId(Controller controller) => "integration" + _integrationID;

        /// <summary>
        /// The integration ID in the state of a consent's answer; 0 when there is none.
        /// </summary>
        public static int GetIntegrationIDFromState(string urlQuery)
        {
            string state = HttpUtility.ParseQueryString(urlQuery ?? "")["state"] ?? "";
            Match match = Regex.Match(state, STATE_INTEGRATION + "=(\\d+)");
            return match.Success ? MqCenUtils.IfNullL(match.Groups[1].Value) : 0;
        }
    }
}
