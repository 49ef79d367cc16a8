using System.Configuration;
using MqCenCore;
using MqUtilsNET;
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using Google.Apis.Auth;
using Google.Apis.Admin.Directory.directory_v1;
using Google.Apis.Drive.v3;
using Google.Apis.Drive.v3.Data;
using CyneZo;
using Google.Apis.Admin.Directory.directory_v1.Data;
using Google.Apis.Auth.OAuth2;
using Google.Apis.Auth.OAuth2.Requests;
using Google.Apis.Auth.OAuth2.Flows;
using System.Web.Mvc;
using File = Google.Apis.Drive.v3.Data.File;
using User = Google.Apis.Admin.Directory.directory_v1.Data.User;
using System.Web;
using Google.Apis.Services;
using RecordImporter;
using System.Collections;
using ServiceCensusCore;
using ServiceCensusCore.RequestResponseEntities;

namespace GSuiteAPI
{
    /// <summary>
    /// Entry point for the Google integration: sign-in token checks, authentication setup, user
    /// sync, sessions and Drive files for the given census session.
    /// </summary>
    public class GSuiteClient
    {
        /// <summary>
        /// Tokens are checked within 60000 ms, one minute; non-interactive session opening waits
        /// three times this, three minutes.
        /// </summary>
        const int MAX_WAITING = 60000; // expressed in ms
        public const string GLOBAL_GOOGLE_CLIENTID = "GoogleClientID";
        public const string GLOBAL_GOOGLE_APIKEY = "GoogleAPIKey";
        const string CHROMEBOOK_IMPORT_FILE = "ChromeOSDevices.xml";
        const int MAX_RESULTS_PER_QUERY_PAGE = 100;
        private MqCensusSessionCore _session;
        public bool Simulation;
        /// <summary>
        ///  This dispatches out the correct Google sessions.
        /// </summary>
        public GSessionDispatcher SessionDispatcher { get; set; }

        public GSuiteClient(MqCensusSessionCore session)
        {
            _session = session;
            SessionDispatcher = new GSessionDispatcher(session);
        }

        private async Task<IList<MobileDevice>> GetMobileDevices()
        {
            IList<MobileDevice> mobileDevices = null;
            return mobileDevices;
        }

        public void SyncUsers(ImportRule importRule)
        {
            try
            {
                // Uses the Google service already dispatched for this rule; errors are logged and
                // swallowed, so a failed sync is silent to the caller.
                var importer = new GoogleUserImporter(this.SessionDispatcher.Get(importRule.ID), _session, importRule);

                var options = new ImportProcessParameters();
                importer.Sync(options);
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
            }
        }

        /// <summary>
        /// Get the Google credential from a request. 
        /// </summary>
        /// <param name="request"></param>
        /// <returns></returns>
        public static ExternalLogonInfo GetLogonInfo(HttpRequestBase request)
        {
            // The Google sign-in button posts the ID token in the "credential" field; a missing
            // field becomes a value that fails validation.
            string token = MqCenUtils.IfNull(request.Params["credential"]);
            return GetLogonInfo(token);
        }

        public static ExternalLogonInfo GetLogonInfo(string token)
        {
            // On an invalid token or any error the returned object keeps its defaults, so callers
            // must check UserName rather than expect an exception.
            ExternalLogonInfo logon = new ExternalLogonInfo();

            try
            {
                MqEventLog.LogInformation("GetLogonInfo. token received.");

                GoogleJsonWebSignature.Payload payload = null;

                if (IsValidToken(token, ref payload))
                {
                    MqEventLog.LogInformation("GetLogonInfo. token is valid. User ID:" + payload.Subject);

                    logon.UserName = payload.Email;
                    logon.UserAccount.UserName = logon.UserName;
                    logon.UserAccount.Email = payload.Email;
                    logon.UserAccount.FirstName = payload.GivenName;
                    logon.UserAccount.LastName = payload.FamilyName;
                    logon.UserAccount.PictureURL = payload.Picture;
                    logon.UserAccount.ExternalID = payload.Subject;
                    // Marks accounts created from a Google sign-in as internet-provider
                    // authenticated, and every such user joins the built-in Employees group.
                    logon.UserAccount.Authentication = 99; //99 is "Connect to public cloud authentication", or InternetProvider
                    logon.UserAccount.Groups = new string[] { UserGroup.BuiltinGroups.Employees.Name };
                }
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
            }

            return logon;
        }

        /// <summary>
        /// Check to see if the credential is still valid
        /// </summary>
        public static bool IsValidToken(string token, ref GoogleJsonWebSignature.Payload payload)
        {
            bool isValidToken = false;

            try
            {
                //Specify the validation settings
                var validationSettings = new GoogleJsonWebSignature.ValidationSettings()
                {
                    Audience = new List<string>() { GlobalVariables.Get(GLOBAL_GOOGLE_CLIENTID) },
                };

                Task<GoogleJsonWebSignature.Payload> validation = GoogleJsonWebSignature.ValidateAsync(token, validationSettings);

                // A timeout returns false but leaves the validation task running; a rejected token
                // surfaces as an exception from Wait and is logged here.
                if (validation.Wait(MAX_WAITING))
                {
                    // Logs the payload object itself, not its claims.
                    MqEventLog.LogInformation("token validated with result:" + validation.Result);
                    payload = validation.Result;
                    isValidToken = true;
                }
                else
                {
                    isValidToken = false;
                }
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
            }

            return isValidToken;
        }

        /// <summary>
        /// If authentication is enabled, constructs the global cache for authentication
        /// </summary>
        public void ConfigureAuthentication()
        {
            try
            {
                YesNo.Values configAuthentication = _session.Settings.GetSettingValueYN(ConfigurationItemManager.Setting.ICLOUD40480GOOGLEAUTHENTICATION); //Get value of authentication setting
                MqEventLog.LogInformation("Initializing Authentication in VIZOR via Google. Should enable?:" + configAuthentication);

                GlobalVariables.Set(ConfigurationItemManager.Setting.ICLOUD40480GOOGLEAUTHENTICATION.ToString(), (int)configAuthentication);

                if (configAuthentication == YesNo.Values.Yes)
                {
                    List<ImportRule> rules = ImportRuleCollection.LoadEnabled(ImportRule.ImportEntityType.IdentityProvider, ImportRule.SourceSystemType.Google, _session);
                    if (rules != null)
                    {
                        foreach (MqCenCore.ImportRule importRule in rules)
                        {
                            if (importRule.SyncUsers)
                            {
                                // With several enabled rules syncing users, the last one processed
                                // wins the global client ID, and only that client's tokens
                                // validate.
                                MqEventLog.LogInformation("GSuiteClient.Startup Initializing Auth with params tenantId:" + importRule.ClientID);
                                //Add Google CliendID to Global variables.
                                GlobalVariables.Set(GLOBAL_GOOGLE_CLIENTID, importRule.ClientID);
                            }
                        } //foreach
                    } //if (rules != null)
                } //if (configAuthentication == MqUtilsNET.YesNo.Values.Yes)
            }
            catch (System.Exception ex)
            {
                MqEventLog.LogError(ex);
            }
        }

        /// <summary>
        /// Resetting the application.
        /// </summary>
        /// <param name="integrationRecID">ID of Integration record to reset</param>
        public void Reset(int integrationRecID)
		{
			try
			{
				// Remove cached authentication
				ClearCachedSecurity(integrationRecID);
				
                 // Reconfigure authentication
				ConfigureAuthentication();
			}
			catch (Exception ex)
			{
				MqEventLog.LogError(ex);
			}
		}

        /// <summary>
        ///     Clear the cache of Credentials.
        /// </summary>
        private void ClearCachedSecurity(int integrationRecID)
        {
        	GSuiteDataStore dataStore = null;
			try
			{
				// Clear credentials
                if (AuthResources.GoogleAppFlowMetadataList != null)
                {
                    AppFlowMetadata flowMetadata = AuthResources.GetFlowData(integrationRecID);
                    if (flowMetadata != null)
                    {
                        dataStore = (GSuiteDataStore)flowMetadata.Flow.DataStore;
                    }
                }
        		
        		if (dataStore == null) {
        			// This constructor also empties the shared cache, so clearing one integration
        			// clears cached tokens for all of them.
        			dataStore = new GSuiteDataStore(integrationRecID, null);
        		}
        		if (dataStore != null) {
        			dataStore.ClearToken();
        		}
				
				// Clear flow metadata
        		AuthResources.ClearFlowData(integrationRecID);

				MqEventLog.LogInformation("Cleared credentials for integration:" + integrationRecID);
			}
			catch (Exception ex)
			{
				MqEventLog.LogError(ex);
			}
        }

        /// <summary>
        /// The random suffix between 100000 and 999999 keeps repeated exports of the same range
        /// apart, but a new Random per call can repeat the suffix for calls close together.
        /// </summary>
        private string GetFileName(int startRange, int endRange)
        {
            Random generator = new Random();
            return "ChromeOSDevices.xml_" + startRange + "-" + endRange + "_" + generator.Next(100000, 999999) + ".xml";
        }

        /// <summary>
        /// Get the IDs of the GSuite integrations. If none found returns a 0 element array.
        /// </summary>
        /// <param name="session"></param>
        /// <returns></returns>
        public static int[] GetIntegrationIDs(MqCensusSessionCore session)
		{
			VNProject comProj = session.Projects.Get(VNProject.DefaultProjectTemplate.Configuration);
			SQLStatementBuilder stm = new SQLStatementBuilder();
			stm.AddEqualCondition(ConfigurationItem.DtsFields.Type, (int)ConfigurationItem.TypeOption.ImportRule);
			stm.AddEqualCondition(ConfigurationItem.DtsFields.SourceType, (int)ImportRule.SourceSystemType.Google);
			return comProj.Records.GetIDs(stm);
		}

        /// <summary>
        ///     Uploads a file to a Google Drive folder.
        /// </summary>
        public async void UploadFile(ImportRule importRule, string sourceFilePath, string gParentFolderID)
        {
            string log = "Uploading file " + sourceFilePath + " to Google folder: " + gParentFolderID;

            try
            {
                if (System.IO.File.Exists(sourceFilePath))
                {
                    DirectoryService directoryService = this.SessionDispatcher.Get(importRule.ID);

                    // Reuses the directory service's authorized HTTP initializer, so Drive calls
                    // run under the same Google credential and scopes.
                    DriveService driveService = new DriveService(new BaseClientService.Initializer()
                    {
                        HttpClientInitializer = directoryService.HttpClientInitializer,
                        ApplicationName = directoryService.ApplicationName,
                        BaseUri = _session.Settings.GetSettingValue(ConfigurationItemManager.Setting.GoogleDriveURL, "https://www.googleapis.com/drive/v3/"),
                    });

                    File body = new File();
                    body.Name = Path.GetFileName(sourceFilePath);

                    //Add the file to a subfolder:
                    if (!string.IsNullOrWhiteSpace(gParentFolderID)) {
                        body.Parents = new List<string>() { gParentFolderID };
                    }

                    FilesResource.CreateMediaUpload request;
                    using (var fsSource = new FileStream(sourceFilePath, FileMode.Open, FileAccess.Read))
                    {
                        request = driveService.Files.Create(
                                body, fsSource, "application/mac-binhex40");
                        request.Fields = "*";
                        var results = await request.UploadAsync(System.Threading.CancellationToken.None);
                        if (results.Status == Google.Apis.Upload.UploadStatus.Failed)
                        {
                            MqEventLog.LogError(log + "\n" + results.Exception.Message);
                        }
                    }

                    // ResponseBody is null when the upload failed, so the log shows an empty ID.
                    string id = request.ResponseBody?.Id;
                    log += "Uploaded file.Id" + id;
                    MqEventLog.LogInformation(log, MqEventLog.EventLogLevel.Information);
                }
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
            }
        }

        /// <summary>
        /// Lists only the first page of at most 10 files and only logs their names and IDs;
        /// nextPageToken is requested but not followed.
        /// </summary>
        public void DownloadFiles(ImportRule importRule)
        {
            DirectoryService directoryService = this.SessionDispatcher.Get(importRule.ID);

            DriveService driveService = new DriveService(new BaseClientService.Initializer()
            {
                HttpClientInitializer = directoryService.HttpClientInitializer,
                ApplicationName = directoryService.ApplicationName,
            });

            FilesResource.ListRequest request = driveService.Files.List();
            request.PageSize = 10;
            request.Fields = "nextPageToken, files(id, name)";

            IList<File> items = request.Execute().Files;
            string log = "Files:";
            if (items != null && items.Count > 0)
            {
                foreach (File file in items)
                {
                    log += file.Name + " " + file.Id;
                }
            }
            else
            {
                log += "No files found.";
            }

            MqEventLog.LogInformation(log, MqEventLog.EventLogLevel.Information);
        }

        /// <summary>
        /// OpenSession for web/API requests.
        /// </summary>
        /// <param name="assetID"></param>
        /// <param name="importRule"></param>
        /// <returns></returns>
        internal StandardResponse OpenSession(int assetID, out ImportRule importRule, out Asset asset, out int integrationID, Controller controller)
        {
            importRule = null;
            asset = null;
            integrationID = 0;
            StandardResponse response = new StandardResponse()
            {
                Result = false,
                Redirect = @"/connect/GSuite/NotEnabled.htm"
            };

            try
            {
                asset = new Asset(_session.Projects.Get((VNProject.ProjTemplate)VNProject.DefaultProjectTemplate.Asset).Records.GetRecord(assetID, false));
                // The asset's integration source field picks which Google rule and credentials are
                // used for the session.
                integrationID = asset.DtsRecAsset.GetFieldValueL(Asset.DtsFields.IntegrationSource);
                importRule = ImportRuleCollection.Get(integrationID, _session);
                Task<StandardResponse> result = this.SessionDispatcher.OpenSession(importRule, controller);

                if (result.Wait(MAX_WAITING))
                {
                    response = result.Result;
                }
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
            }

            return response;
        }

        /// <summary>
        /// Gets the google connector (used for sync functions). Opens session via non-interactive method.
        /// </summary>
        /// <param name="integrationID">IntegrationRecID. Determines what credentials will be loaded, from what customer.</param>
        public GoogleConnector GetGoogleConnector_OpenSession(int integrationID)
        {
            GoogleConnector connector = null;
            try
            {
                // The URL only supplies a redirect target for the non-interactive flow; no user
                // visits it.
                Uri requestURL = new Uri(_session.PublicURL() + @"gsuite/SyncWhatever");
                ImportRule importRule = ImportRuleCollection.Get(integrationID, _session);
                Task<bool> result = this.SessionDispatcher.OpenSessionNonInteractive(importRule, this, requestURL);
                // Blocking on the task can deadlock if it resumes on a captured request context.
                if (result.Wait(3 * MAX_WAITING) && result.Result)
                {
                    connector = new GoogleConnector(importRule, this.SessionDispatcher.Get(integrationID));
                }
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
            }
            return connector;
        }
    }
} //namespace
namespace Google2.Apis.Auth.OAuth2.Mvc
{
   /// <summary>
    /// This class is used to store data across your requests. 
    /// 
    /// If you are storing objects across the users session, remember that one request does not know 
    /// the thread of the next. Specifying a User Id in this scenario is what binds the data: in fetching 
    /// data, the users' ID is known. 
    /// </summary>
    public abstract class FlowMetadata
    {
       /// <summary>
       /// Override this method to provide a User Id that identifies the user at a given moment in time. These ids are used to
       /// identify users and retrieve the valid credential.
       /// </summary>
       /// <param name="controller">Current controller</param>
       /// <returns>A key used to identify a user.</returns>
       public abstract String GetUserId(Controller controller);

        /// <summary>
        /// The authorization code flow implementation. The recommended approach is that your
        /// FlowMetadata class has a static instance of the flow.
        /// </summary>
        public abstract IAuthorizationCodeFlow Flow { get; }

        /// <summary>
        /// You will need to add this callback to your ASP.NET MVC site. This value is required by the OAuth 2.0 protocol in 
        /// order to request refresh tokens.
        /// </summary>
        public virtual string AuthCallback
        {
            // Placeholder; implementations must override with their real callback route, or
            // authorization redirects go to an invalid URL.
            get { return @"url always overwritten by implementation class, like: /AuthCallback/IndexAsync"; }
        }
    }
} //namespace
