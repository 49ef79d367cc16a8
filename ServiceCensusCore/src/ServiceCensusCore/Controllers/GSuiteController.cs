/*
 * Exposes the G Suite integration over HTTP: each action opens a trusted census session from the
 * service logon file, builds a GSuiteClient on it, gets the Google connector for one integration
 * record, runs one job and then closes the session. The jobs are device, user and OU sync, pushing
 * device changes, pending actions, device counts, file upload and credential reset. Most actions
 * return a StandardResponse that starts as a failure with a NotEnabled redirect and is overwritten
 * only on success, while errors go to MqEventLog. SyncDevices, SyncAll, SyncUsers and
 * SyncUsersInfo all go through the private Sync method, where an id of 0 means every integration
 * record. AuthCallbackController receives the OAuth authorization code, exchanges it for a token
 * through the flow metadata of the integration named in the state, and redirects to the URL kept
 * for that state.
 */
using Google;
using Google.Apis.Auth.OAuth2;
using Google.Apis.Auth.OAuth2.Flows;
using Google.Apis.Auth.OAuth2.Mvc;
using Google.Apis.Auth.OAuth2.Responses;
using Google.Apis.Auth.OAuth2.Web;
using Google.Apis.Util;

using ServiceCensusCore.RequestResponseEntities;
using MqCenCore;
using System;
using System.Threading;
using System.Web.Mvc;
using Google.Apis.Auth.OAuth2.Mvc.Filters;
using System.Linq;
using System.Collections.Generic;
using Google.Apis.Admin.Directory.directory_v1.Data;
using Google.Apis.Admin.Directory.directory_v1;
using ServiceCensusCore.RequestEntities;
using System.Threading.Tasks;
using GSuiteAPI;
using MqUtilsNET;
using RecordImporter;
using MqCenCore.WebRequestEntity;
using MqRulesNET;

namespace ServiceCensusCore.Controllers
{
    /// <summary>
    /// No request state is kept on the controller; every action opens and closes its own session,
    /// so actions can run independently of each other.
    /// </summary>
    public class GSuiteController : Controller
    {
        const string ApplicationName = "VIZOR";
        const string QRY_STR_SIMULATION_MODE = "sim";
        /// <summary>
        /// Action on the GSuite controller that the redirecting sync and upload actions send the
        /// browser to once the work has been started without error.
        /// </summary>
        const string VIEW_SYNC_IN_PROGRESS = "SyncInProgress";
        

        /// <summary>
        /// Device sync for one integration record, or for all of them when id is 0. Sync only
        /// reports failure for devices when an exception is thrown, and then its Redirect is the
        /// NotEnabled page, which is where the browser goes.
        /// </summary>
        [HttpGet]
        public async Task<ActionResult> SyncDevices(int id)
        {
            ActionResult ret = null;
            var result = await Sync(id, null, ImportRule.ImportEntityType.Device);
            if (result.Result)
            {
                ret = RedirectToAction(VIEW_SYNC_IN_PROGRESS,"GSuite");
            }else
            {
                ret = Redirect(result.Redirect);
            }
            return ret;
        }

        /// <summary>
        /// Syncs a single asset. GSuiteClient.OpenSession resolves the import rule, the asset and
        /// its repository id from id through out parameters, and the connector is then chosen by
        /// that repository id rather than by id itself.
        /// </summary>
        [HttpGet]
        public async Task<ActionResult> SyncDevice(int id)
        {
            // Stays null when the trusted session cannot be opened or an exception is caught, so
            // nothing is redirected in those cases.
            ActionResult ret = null;
            try
            {
                var session = new MqCensusSessionCore();
                var loginfo = new VNLogonInfoFile(VNLogonInfoFile.GetServiceLogonInfoFile());
                if (session.OpenTrustedSession(loginfo.User, loginfo.CenSessionFile, "TRUSTED_SESSION_KEY"))
                {
                    var gClient = new GSuiteClient(session);
                    ImportRule importRule;
                    Asset asset;
                    int repoID;
                    // The controller is passed in, and when Result is false the Redirect of the
                    // returned response is where the browser is sent instead.
                    var result = gClient.OpenSession(id, out importRule, out asset,out repoID,this);
                    if (result.Result)
                    {
                        var googleConnector = gClient.GetGoogleConnector_OpenSession(repoID);
                        googleConnector.SyncDevice(asset);
                        ret = RedirectToAction(VIEW_SYNC_IN_PROGRESS, "GSuite");
                    }
                    else
                    {
                        ret = Redirect(result.Redirect);
                    }
                }
                // Runs after both branches of the open-session check, so a session that failed to
                // open is also closed.
                session.CloseSession();
            }catch (Exception e)
            {
                MqEventLog.LogError(e);
            }
            return ret;
        }

        /// <summary>
        /// Shortcut that runs SyncDevices with id 0, which is a device sync across every
        /// integration record.
        /// </summary>
        [HttpGet]
        public async Task<ActionResult> ChomeOSDevicesToXML(){
            return await SyncDevices(0);
        }

        /// <summary>
        /// Signs a user in through ExternalLogon with logon details read from the request. The
        /// browser always ends at the default logon URL; on success the redirect returned by SignIn
        /// is appended to it.
        /// </summary>
        public RedirectResult LogOn()
        {
            // Stays empty only if GetDefaultLogonURL throws, in which case the redirect goes to an
            // empty path.
            var nextPage = "";
            try
            {
                // Writes request details to the log at verbose level before any logon work starts.
                WebSessionHelper.OnRequestLogVerbose(HttpContext.Request);
                 nextPage = ExternalLogon.GetDefaultLogonURL(this.HttpContext.Request);
                var logonInfo = GSuiteClient.GetLogonInfo(this.Request);
                var externalLogonProcessor = new ExternalLogon(this.Request);
                string redirect;
                if (externalLogonProcessor.SignIn(logonInfo, out redirect)) {
                    //session stared, we should take to account some state the user sent
                    nextPage += redirect;
                     MqEventLog.LogInformation("Successful sign in. Redirecting to:" + nextPage);
                }
                else {
                    MqEventLog.LogInformation("Logon failed with logoninfo . Redirecting to:" + nextPage, MqEventLog.EventLogLevel.Error);
                }
            }catch (Exception ex) {
                MqEventLog.LogError(ex);
            }
            return Redirect(nextPage);
        }

        /// <summary>
        /// Renders the default view of the GSuite controller. SyncUsers and SyncUsersInfo redirect
        /// here after a successful run.
        /// </summary>
        [HttpGet]
        public ActionResult IndexAsync(CancellationToken cancellationToken)
        {
            try
            {
                return View();
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// Moves devices to the organisational unit in request.OU. Each asset is loaded from the
        /// CenGSuite project, and its IntegrationSource field selects the connector, so assets from
        /// different integrations in one request are each sent to their own account. Failed asset
        /// ids are collected rather than stopping the loop.
        /// </summary>
        [HttpPost]
        public async Task<RequestResponseEntities.StandardResponse> UpdateDevicesOU(RequestSetDevicesOU request)
        {
            MqEventLog.LogInformation("Moving asssets starting with id:" + request.AssetIDs[0] + " to OU:" + request.OU);
            // Returned unchanged if the trusted session does not open or an exception is thrown.
            StandardResponse ret = new StandardResponse { Result = false, Redirect = "/connect/GSuite/NotEnabled.htm", Message = "Problems synchronizing devices. See event log for more information." };
            try
            {
                var session = new MqCensusSessionCore();
                var loginfo = new VNLogonInfoFile(VNLogonInfoFile.GetServiceLogonInfoFile());
                if (session.OpenTrustedSession(loginfo.User, loginfo.CenSessionFile, "TRUSTED_SESSION_KEY"))
                {
                    var project = session.Projects.Get(VNProject.ProjTemplate.CenGSuite);
                    var assetsFailedToUpdate = new List<int>();
                    
                    var gClient = new GSuiteClient(session);
                    foreach (var assetID in request.AssetIDs)
                    {
                        Asset asset = new Asset(project, assetID);
                        if (asset != null)
                        {
                            // IntegrationSource holds the repository id that
                            // GetGoogleConnector_OpenSession uses to pick the integration's
                            // connector.
                            int repoID = asset.DtsRecAsset.GetFieldValueL(Asset.DtsFields.IntegrationSource);
                            var googleConnector = gClient.GetGoogleConnector_OpenSession(repoID); 
                            // Google identifies the device by the ExternalID stored on the asset,
                            // not by the census asset id.
                            var externalID = asset.DtsRecAsset.GetFieldValueS(Asset.DtsFields.ExternalID);
                            if (!googleConnector.UpdateOUOfDeviceInGoogle(externalID, request.OU))
                            {
                                assetsFailedToUpdate.Add(assetID);
                            }
                        }
                    }
                    session.CloseSession();
                    if (assetsFailedToUpdate.Count > 0)
                    {
                        // Partial success still counts as success: with 3 assets and 1 failure
                        // Result is true, and only when all 3 fail is it false. The message is the
                        // same in both cases.
                        ret.Result = !(assetsFailedToUpdate.Count == request.AssetIDs.Length);
                        ret.Redirect = "";
                        ret.Message = "Some OUs NOT updated";
                    } else
                    {
                        ret.Result = true;
                        ret.Redirect = "";
                        ret.Message = "OUs updated";
                    }
                }
            }catch (Exception ex)
            {
                MqEventLog.LogError(ex);
            }
            return ret;
        }
        /// <summary>
        /// Handles only the first asset id in the request. The id is passed through
        /// MqCenUtils.IfNullL, and only a value above 0 is processed.
        /// </summary>
        [HttpPost]
        public async Task<RequestResponseEntities.StandardResponse> OnLostDevices(RequestSetDevicesOU request)
        {
            StandardResponse ret = new StandardResponse { Result = false, Redirect = "/connect/GSuite/NotEnabled.htm", Message = "Problems synchronizing devices. See event log for more information." };

            try
            {
                MqEventLog.LogInformation("For assset id:" + request.AssetIDs[0]);
                int assetID = MqUtilsNET.MqCenUtils.IfNullL(request.AssetIDs[0]);
                if (assetID>0)
                {
                    var session = new MqCensusSessionCore();
                    var loginfo = new VNLogonInfoFile(VNLogonInfoFile.GetServiceLogonInfoFile());
                    if (session.OpenTrustedSession(loginfo.User, loginfo.CenSessionFile, "TRUSTED_SESSION_KEY"))
                    {
                        var project = session.Projects.Get(VNProject.ProjTemplate.CenGSuite);
                        // If no record exists for the id, the failure default is returned.
                        var rec = project.Records.GetRecord(assetID);
                        if (rec!=null) { 
                            int repoID = rec.GetFieldValueL(Asset.DtsFields.IntegrationSource);
                            var gClient = new GSuiteClient(session);
                            var googleConnector = gClient.GetGoogleConnector_OpenSession(repoID);
                            // The connector takes an array, so the single id is wrapped in a
                            // one-element array.
                            if (googleConnector.OnLostDevices(new int[1] { assetID }))
                            {
                                ret.Result = true;
                                ret.Redirect = "";
                                ret.Message = "On Lost Device Processed Successfully";
                            }
                        }
                    }
                    session.CloseSession();
                }
            }catch (Exception ex)
            {
                MqEventLog.LogError(ex);
            }
            return ret;
        }

        /// <summary>
        /// Clears the stored state of one integration record through GSuiteClient.Reset. The result
        /// of OpenTrustedSession is not checked here, and Result becomes true whenever no exception
        /// is thrown.
        /// </summary>
        [HttpGet]
        public StandardResponse Reset(int integrationRecID)
        {
            StandardResponse ret = new StandardResponse { Result = false, Redirect = "/connect/GSuite/NotEnabled.htm", Message = "See event log for more information." };
            try
            {
                var session = new MqCensusSessionCore();
                var loginfo = new VNLogonInfoFile(VNLogonInfoFile.GetServiceLogonInfoFile());
                session.OpenTrustedSession(loginfo.User, loginfo.CenSessionFile, "TRUSTED_SESSION_KEY");
                var gClient = new GSuiteClient(session);
                gClient.Reset(integrationRecID);
                ret.Result = true;
                ret.Redirect = "";
                ret.Message = "";
                session.CloseSession();
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
            }
            return ret;
        }

        /// <summary>
        /// Starts or restarts authorization for import rule id. On a first call the existing
        /// credentials are reset before the dispatcher opens a session. The call can come back with
        /// a Redirect, which is followed. When authorization then returns here, the query carries
        /// reent=1, so the fresh credentials are kept.
        /// </summary>
        [HttpGet]
        public async Task<ActionResult> SetupAuthentication(int id)
        {
            // An empty ContentResult is returned when the trusted session cannot be opened or an
            // exception is caught.
            ActionResult ret = new ContentResult();
            StandardResponse response = new StandardResponse { Result = false, Redirect = "/connect/GSuite/NotEnabled.htm", Message = "See event log for more information." };
            try
            {
                var session = new MqCensusSessionCore();
                var loginfo = new VNLogonInfoFile(VNLogonInfoFile.GetServiceLogonInfoFile());
                if (session.OpenTrustedSession(loginfo.User, loginfo.CenSessionFile, "TRUSTED_SESSION_KEY"))
                {
                    var gClient = new GSuiteClient(session);
                    // The match includes the trailing ampersand, so reent=1 must be followed by
                    // another query parameter to be seen as a re-entry.
                    if (Request.Url.Query.Contains("reent=1&")){ 
                        MqEventLog.LogInformation("Re-entering method after authentication. Do not reset the credentials again.", MqEventLog.EventLogLevel.Error);
                    } else { 
                        gClient.Reset(id);
                    }
                    var importRule = ImportRuleCollection.Get(id, session);
                    response = await gClient.SessionDispatcher.OpenSession(importRule,this);
                    // Success with no redirect sends the browser straight to the success page
                    // instead of back to this action.
                    if (response.Result && string.IsNullOrWhiteSpace(response.Redirect))
                    {
                        //we do this to take surfer directly to success page not to the same page with reent parameter, after successfull
                        //authentication
                        response.Result = true;
                        response.Redirect = "/connect/Success.html";
                        ret = Redirect(response.Redirect);
                    }
                    else if (!string.IsNullOrWhiteSpace(response.Redirect))
                    {
                        ret = Redirect(response.Redirect);
                    }
                    else ret = Json(response, JsonRequestBehavior.AllowGet);
                }
               session.CloseSession();
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
            }

            return ret;
        }

        /// <summary>
        /// Runs device and then user sync for every integration record and returns the outcome as
        /// JSON to a GET request.
        /// </summary>
        [HttpGet]
        public async Task<ActionResult> SyncAll()
        {
            StandardResponse ret;
            ret = await Sync(0, null, ImportRule.ImportEntityType.Device, ImportRule.ImportEntityType.User);
            return Json(ret, JsonRequestBehavior.AllowGet);
        }


        /// <summary>
        /// Shared sync loop. An id of 0 expands to all integration ids; otherwise only the given
        /// one is used. For each integration the entity types run in the order given. With SyncAll
        /// over integrations 5 and 7 the order is 5 Device, 5 User, 7 Device, 7 User.
        /// </summary>
        private async Task<StandardResponse> Sync(int onlyIntegrationRecID, int[] fieldsToSync, params ImportRule.ImportEntityType[] syncEntities)
        { 
            // Starts as success; only a failed user-session open or an exception changes it.
            var ret = new StandardResponse { Result = true, Redirect = "", Message = "Sync done." };
            try
            {
                var session = new MqCensusSessionCore();
                var loginfo = new VNLogonInfoFile(VNLogonInfoFile.GetServiceLogonInfoFile());
                if (session.OpenTrustedSession(loginfo.User, loginfo.CenSessionFile, "TRUSTED_SESSION_KEY"))
                {
                    int[] integrationIDs;
                    if (onlyIntegrationRecID == 0)
                    {
                        // Comes from GSuiteClient.GetIntegrationIDs, the same list that
                        // ExecutePendingActions, SyncOUs and CountDevices use when given id 0.
                        integrationIDs = GSuiteClient.GetIntegrationIDs(session);
                    }
                    else
                    {
                        integrationIDs = new int[1] { onlyIntegrationRecID };
                    }
                    foreach (var integrationID in integrationIDs)
                    {
                        foreach (var syncEntity in syncEntities)
                        {
                            // A new client is built for every integration and entity pair, all on
                            // the one shared session.
                            var gClient = new GSuiteClient(session);
                            if (syncEntity == ImportRule.ImportEntityType.User)
                            {
                                var importRule = ImportRuleCollection.Get(integrationID, session);
                                // User sync needs an interactive session opened from the import
                                // rule. When it fails, its response, which can carry a redirect,
                                // replaces ret. The loop still goes on, so the last failure is the
                                // one returned.
                                var response =  await gClient.SessionDispatcher.OpenSession(importRule, this);
                                if (response.Result){
                                    gClient.SyncUsers(importRule);
									// Groups are updated from the same import rule only after
									// SyncUsers has finished for that integration.
									var urImport = new UserImportRule(session,importRule);
									urImport.UpdateGroups(importRule);
                                }else
                                {
                                    ret = response;
                                }
                            }
                            if (syncEntity == ImportRule.ImportEntityType.Device)
                            {
                                // The device path does not go through the dispatcher; the
                                // connector is opened directly by integration id and syncs with
                                // default ImportProcessParameters.
                                var googleConnector = gClient.GetGoogleConnector_OpenSession(integrationID);
                                var parameters = new ImportProcessParameters();
                                googleConnector.SyncDevices(parameters);
                            }
                        }
                    }

                }
                session.CloseSession();
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
                // An exception ends the loops and replaces any earlier result with the failure
                // response.
                ret = new StandardResponse { Result = false, Redirect = "/connect/GSuite/NotEnabled.htm", Message = "Problems synchronizing. See event log for more information." };
            }
            return ret;
        }
        /// <summary>
        /// Pushes one census asset record to Google through the connector of its IntegrationSource.
        /// There is no try block, so exceptions reach the caller. The response is always success,
        /// and with no verb attribute the action accepts any HTTP method.
        /// </summary>
        public async Task<StandardResponse> UpdateDevice(AssetRequest asset)
        {
            MqEventLog.LogInformation("Updating asset id :" + asset.ID + ", device in Google:"+ asset.ExternalID);
            var ret = new StandardResponse { Result = true, Redirect = "", Message = "" };
                var session = new MqCensusSessionCore();
                var loginfo = new VNLogonInfoFile(VNLogonInfoFile.GetServiceLogonInfoFile());
                if (session.OpenTrustedSession(loginfo.User, loginfo.CenSessionFile, "TRUSTED_SESSION_KEY"))
                {
                    var gClient = new GSuiteClient(session);
                var rec = session.Projects.Get(VNProject.ProjTemplate.CenGSuite).Records.GetRecord(asset.ID);
                if (rec != null)
                {
                    var repoID = rec.GetFieldValueL(Asset.DtsFields.IntegrationSource);
                    var googleConnector = gClient.GetGoogleConnector_OpenSession(repoID);
                    if (googleConnector!= null)
                    {                          
                        // The two boolean arguments are passed as false.
                        googleConnector.UpdateDeviceInGoogle(rec,false,false);
                    }
                }
            }
            session.CloseSession();
            return ret;
        }

        /// <summary>
        /// For every integration record, asks the connector's ActionExecuter to run the device
        /// actions that are still queued. Result turns true only after all integrations have been
        /// processed.
        /// </summary>
        [HttpGet]
        public async Task<StandardResponse> ExecutePendingActions()
        {
            StandardResponse ret = new StandardResponse { Result = false, Redirect = "/connect/GSuite/NotEnabled.htm", Message = "Problems synchronizing devices. See event log for more information." };
            try
            {
                MqEventLog.LogInformation("Checking if there are pending actions for devices.");
                var session = new MqCensusSessionCore();
                var loginfo = new VNLogonInfoFile(VNLogonInfoFile.GetServiceLogonInfoFile());               
                if (session.OpenTrustedSession(loginfo.User, loginfo.CenSessionFile, "TRUSTED_SESSION_KEY"))
                {
                    VNProject project = session.Projects.Get(VNProject.ProjTemplate.CenGSuite);
                    var integrationIDs = GSuiteClient.GetIntegrationIDs(session);
                    foreach(int repoID in integrationIDs)
                    { 
                        var gClient = new GSuiteClient(session);
                        var googleConnector = gClient.GetGoogleConnector_OpenSession(repoID);
                        googleConnector.ActionExecuter.ExecutePendingActions();
                    }
                    ret = new StandardResponse { Result = true, Redirect = "", Message = "Pending actions executed." };
                }
                session.CloseSession();
            }catch(Exception ex)
            {
                MqEventLog.LogError(ex);
            }
            return ret;
        }


        /// <summary>
        /// User sync across all integration records; on success it goes to IndexAsync, otherwise to
        /// the redirect from Sync, which may come from a failed session open.
        /// </summary>
        [HttpGet]
        public async Task<ActionResult> SyncUsers()
        {
            ActionResult ret = null;
            var result = await Sync(0, null, ImportRule.ImportEntityType.User);
            if (result.Result)
            {
                ret = RedirectToAction("IndexAsync", "GSuite");
            }
            else
            {
                ret = Redirect(result.Redirect);
            }
            return ret;
        }
        /// <summary>
        /// Same flow as SyncUsers, with fieldsToSync handed on to Sync.
        /// </summary>
        public async Task<ActionResult> SyncUsersInfo(int onlyIntegrationRecID, int[] fieldsToSync)
        {
            ActionResult ret = null;
            var result = await Sync(0, fieldsToSync, ImportRule.ImportEntityType.User);
            if (result.Result)
            {
                ret = RedirectToAction("IndexAsync", "GSuite");
            }
            else
            {
                ret = Redirect(result.Redirect);
            };
            return ret;
        }

        /// <summary>
        /// Uploads fileOperation.Source to fileOperation.Target through the integration named by
        /// TargetSystem. An interactive session must open first, and a failed open sends the
        /// browser to its redirect. ret stays null if the trusted session fails or an exception is
        /// thrown.
        /// </summary>
        [HttpPost]
        public async Task<ActionResult> UploadFile(FileOperation fileOperation)
        {
            ActionResult ret = null;
            try
            {
                var session = new MqCensusSessionCore();
                var loginfo = new VNLogonInfoFile(VNLogonInfoFile.GetServiceLogonInfoFile());
                if (session.OpenTrustedSession(loginfo.User, loginfo.CenSessionFile, "TRUSTED_SESSION_KEY"))
                {
                    var gClient = new GSuiteClient(session);

                    var importRule = ImportRuleCollection.Get(fileOperation.TargetSystem, session);
                    var response = await gClient.SessionDispatcher.OpenSession(importRule, this);
                    if (response.Result)
                    {
                        gClient.UploadFile(importRule, fileOperation.Source, fileOperation.Target);
                        ret = RedirectToAction(VIEW_SYNC_IN_PROGRESS, "GSuite");
                    }
                    else
                    {
                        ret = Redirect(response.Redirect);
                    }
                }
                session.CloseSession();
            }
            catch (Exception e)
            {
                MqEventLog.LogError(e);
            }
            return ret;
        }

        /// <summary>
        /// Syncs organisational units for one integration, or for all of them when id is 0. The
        /// response always reports success; errors appear only in the event log.
        /// </summary>
        [HttpGet]
        public async Task<StandardResponse> SyncOUs(int id)
        {
            var ret = new StandardResponse { Result = true, Redirect = "", Message = "Sync done." };
            try
            {
                var session = new MqCensusSessionCore();
                var loginfo = new VNLogonInfoFile(VNLogonInfoFile.GetServiceLogonInfoFile());
                if (session.OpenTrustedSession(loginfo.User, loginfo.CenSessionFile, "TRUSTED_SESSION_KEY"))
                {
                    int[] integrationIDs;
                    if (id == 0)
                    {
                        integrationIDs = GSuiteClient.GetIntegrationIDs(session);
                    }
                    else
                    {
                        integrationIDs = new int[1] { id };
                    }
                    foreach (var integrationID in integrationIDs)
                    {

                        var gClient = new GSuiteClient(session);
                        var googleConnector = gClient.GetGoogleConnector_OpenSession(integrationID);
                        googleConnector.SyncOUs();
                    }

                }
                session.CloseSession();
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
            }
            return ret;
        }



        /// <summary>
        /// Counts devices for one integration or all of them. The session is opened
        /// non-interactively using the current request URL. The connector is then built directly
        /// from the import rule and the session the dispatcher holds for that integration.
        /// </summary>
        [HttpGet]
        public async Task<StandardResponse> CountDevices(int id)
        {
            StandardResponse ret = new StandardResponse { Result = true, Redirect = "", Message = "Task complete." };
            try
            {
                var session = new MqCensusSessionCore();
                var loginfo = new VNLogonInfoFile(VNLogonInfoFile.GetServiceLogonInfoFile());
                if (session.OpenTrustedSession(loginfo.User, loginfo.CenSessionFile, "TRUSTED_SESSION_KEY"))
                {
                    int[] integrationIDs;
                    if (id == 0)
                    {
                        integrationIDs = GSuiteClient.GetIntegrationIDs(session);
                    }
                    else
                    {
                        integrationIDs = new int[1] { id };
                    }
                    foreach (var integrationID in integrationIDs)
                    {
                        var gClient = new GSuiteClient(session);
                        var importRule = ImportRuleCollection.Get(integrationID, session);
                        var result = await gClient.SessionDispatcher.OpenSessionNonInteractive(importRule, gClient, this.Request.Url);
                        if (result)
                        {
                            var googleConnector = new GoogleConnector(importRule,gClient.SessionDispatcher.Get(integrationID));
                            googleConnector.CountDevices();
                        }
                        // Overwritten on each pass, so only the last integration decides. With
                        // integrations 3 and 4, where 3 opens and 4 fails, Result is false.
                        ret.Result = result;
                    }
                }
                session.CloseSession();
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
            }
            return ret;
        }


        /// <summary>
        /// Returns the current log level and the file version of the executing assembly as one
        /// string for a browser.
        /// </summary>
        [HttpGet]
        public string GetVersion()
        {
            string ret = "no version retrieved";
            try
            {
                WebSessionHelper.OnRequestLogVerbose(HttpContext.Request);
                ret = "Current Log Level:" + MqUtilsNET.MqEventLog.CurrentLogLevel + Environment.NewLine;
                var assembly = System.Reflection.Assembly.GetExecutingAssembly();
                System.Diagnostics.FileVersionInfo fvi = System.Diagnostics.FileVersionInfo.GetVersionInfo(assembly.Location);
                ret += fvi.FileVersion;
                // Newlines become <br> so the two parts appear on separate lines when the text is
                // shown as HTML.
                ret = ret.Replace(Environment.NewLine, "<br>");
            }catch (Exception ex)
            {
                MqEventLog.LogError(ex);
            }
            return ret;
        }
    }




    /// <summary>
    /// The Google MVC authorization-code filter runs on this controller, whose IndexAsync is the
    /// OAuth redirect target that completes the flow started by SetupAuthentication.
    /// </summary>
    [AuthorizationCodeActionFilter]
    public class AuthCallbackController : Controller
    {
        /// <summary>
        /// Google API client logger, shared by all instances of this controller.
        /// </summary>
        protected static readonly Google.Apis.Logging.ILogger Logger = 
            ApplicationContext.Logger.ForType<AuthCallbackController>();
        /// <summary>
        /// Joins the error code, description and URI, logs them, and returns them HTML-encoded as
        /// plain content. It returns null if building that response throws.
        /// </summary>
        protected ActionResult OnTokenError(
            TokenErrorResponse errorResponse)
        {
            try
            {
                var error = errorResponse.Error + ", " + errorResponse.ErrorDescription + "," + errorResponse.ErrorUri;
                MqEventLog.LogError(error);
                return Content("Error: " + Server.HtmlEncode(error));
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
                return null;
            }
        }
        /// <summary>
        /// The async action is given 10000 milliseconds, that is 10 seconds, before it times out.
        /// </summary>
        [AsyncTimeout(10000)]
        public async Task<ActionResult> IndexAsync(AuthorizationCodeResponseUrl authorizationCode,CancellationToken taskCancellationToken)
        {
            try
            {
                // The integration id is read from the state in the query; 0 means none was found
                // and falls back to the ObdaniaGsuite record.
                int integrationRecID = AppFlowMetadata.GetIntegrationIDFromState(Request.Url.Query);
                if (integrationRecID == 0) integrationRecID = (int)MqCenCore.VNProject.IntegrationRecordId.ObdaniaGsuite;
                MqEventLog.LogInformation("AuthCallback. For the VZ integration id:" + integrationRecID + "\nURL:" + Request.Url.ToString());
                // An empty code means the provider answered with an error instead of a grant, so
                // the response is turned into a TokenErrorResponse.
                if (string.IsNullOrEmpty(authorizationCode.Code))
                {
                    var errorResponse = new TokenErrorResponse(authorizationCode);
                    Logger.Info("Received an error. The response is: {0}", errorResponse);
                   return OnTokenError(errorResponse);
                }

                Logger.Debug("Received \"{0}\" code", authorizationCode.Code);

                var returnUrl = Request.Url.ToString();                
                // The token exchange must send the same redirect URI that the code was requested
                // with, so everything from the first question mark is dropped. For example,
                // .../IndexAsync?code=a&state=b becomes .../IndexAsync.
                returnUrl = returnUrl.Substring(0, returnUrl.IndexOf("?"));
                var flowMetadata = AuthResources.GetFlowData(integrationRecID, "", "", "");
               
                // Null flow data means no flow is set up for this integration id, which ends in an
                // error page instead of an exchange.
                if (flowMetadata != null)
                {
                    var flow = flowMetadata.Flow;
                    // The user id comes from the flow metadata for this controller and is the key
                    // under which the flow saves the token.
                    var userId = flowMetadata.GetUserId(this);
                    // The authorization flow exchanges the code and saves the resulting token in
                    // its DataStore under userId, where later sessions for the integration can
                    // find it.
                    var tokenResponse =
                        await
                            flow.ExchangeCodeForTokenAsync(userId, authorizationCode.Code,
                                returnUrl, CancellationToken.None).ConfigureAwait(false);
                    // Extract the right state.
                    var redirectUri = await AuthWebUtility.ExtracRedirectFromState(
                        flow.DataStore, userId, authorizationCode.State).ConfigureAwait(false);
                    return new RedirectResult(redirectUri);
                }else{
                    MqEventLog.LogError("Could not get the flow data for client id:" + integrationRecID, MqEventLog.EventLogLevel.Error);
                    return Content("Error: Could not get the flow data for client id:" + integrationRecID);
                }
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
                // Any failure is logged and the exception text is returned to the browser as the
                // page content.
                return Content("Error: "+ex);
            }
        }
    }
}
