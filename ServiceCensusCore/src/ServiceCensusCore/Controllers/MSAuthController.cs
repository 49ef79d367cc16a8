/*
 * Drives the Azure sign-in flows for the web service: it hands out the signed-in user's identity
 * and logon redirect, reports whether Azure authentication is switched on, and fetches and stores
 * OAuth tokens on configuration records. The mail flow spans two requests. Mail sends the browser
 * to the authority's authorize endpoint with a state made of the record ID and a nonce kept in a
 * cookie. Mail_step2 checks that cookie, exchanges the returned code through ExchangeCodeForToken
 * and writes the token with SaveToken. SetupAuthentication instead gets an app-only token through
 * GetUDIToken and stores it the same way. Each configuration-record action opens its own trusted
 * session from the service logon info file, and failures are logged and fall back to a preset
 * redirect or response.
 */
using Chilkat;
using MqCenCore;
using MqUtilsNET;
using RecordImporter;
using ServiceCensusCore.RequestResponseEntities;
using System;
using System.Data;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Claims;
using System.Threading;
using System.Web;
using System.Web.Mvc;
using CyneZo;

namespace ServiceCensusCore.Controllers
{
    /// <summary>
    /// Every action needs an authenticated user unless it carries AllowAnonymous; the OAuth
    /// callback, setup and status actions below are marked anonymous so they can be reached without
    /// a sign-in.
    /// </summary>
    [Authorize]
    public class MSAuthController : Controller
    {
        public const string LOGON_TYPE_PARAMETER = "LogonType";

        public const string USER_NAME_PARAMETER = "UserName";

        /// <summary>
        /// Cookie that holds the state sent with the authorize request, so Mail_step2 can tell that
        /// a callback belongs to the browser that started it.
        /// </summary>
        private const string STATE_COOKIE = "MSAuthState";


        /// <summary>
        /// Posts the form-encoded body to the token endpoint and loads the JSON reply into the
        /// caller's jsonToken. It returns true only when that reply contains access_token. An HTTP
        /// error status makes GetResponse throw, and that or any other exception is logged and
        /// gives false.
        /// </summary>
        private static bool ExchangeCodeForToken(string uri, string body, JsonObject jsonToken)
        {
            bool retval = false;
            try
            {
                MqEventLog.LogInformation("mail_step3: start :", MqEventLog.EventLogLevel.Information);
                HttpWebRequest request = (HttpWebRequest)WebRequest.Create(uri);
                request.Method = "POST";
                request.Accept = "application/json";
                request.ContentType = "application/x-www-form-urlencoded";
                request.ContentLength = body.Length;
                using (System.IO.Stream stream = request.GetRequestStream())
                {
                    // The writer is closed inside the using, so the body is flushed to the request
                    // stream before GetResponse sends the request.
                    StreamWriter sw = new StreamWriter(stream);
                    sw.Write(body);
                    sw.Close();
                }

                var response = (HttpWebResponse)request.GetResponse();
                MqEventLog.LogInformation("Mail_step3:request response code:" + response.StatusCode, MqEventLog.EventLogLevel.Information);
                using (var stream = response.GetResponseStream())
                {
                    var sr = new StreamReader(stream);
                    var content = sr.ReadToEnd();
                    sr.Close();
                    jsonToken.Load(content);
                }
                retval = jsonToken.HasMember("access_token");
                MqEventLog.LogInformation("mail_step3:jsonToken received:" + retval, MqEventLog.EventLogLevel.Information);
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex, MqEventLog.EventLogLevel.Information);
                retval = false;
            }
            return retval;


        }
        /// <summary>
        /// Opens a trusted service session and runs the Azure importer's SyncAll on it. The
        /// response starts as success, and the branches below or any exception mark it failed with
        /// the same message.
        /// </summary>
        [HttpGet]
        public async System.Threading.Tasks.Task<StandardResponse> Sync()
        {
            StandardResponse response = new StandardResponse
            {
                Result = true,
                Redirect = "/",
                Message = "Sync Done"
            };
            try
            {
                MqEventLog.LogInformation("Synchronizing devices or users for Azure.", MqEventLog.EventLogLevel.High);
                MqCensusSessionCore session = new MqCensusSessionCore();
                VNLogonInfoFile logInfo = new VNLogonInfoFile(VNLogonInfoFile.GetServiceLogonInfoFile());
                // The session is opened as the service account read from the logon info file, not
                // as the calling user.
                if (session.OpenTrustedSession(logInfo.User, logInfo.CenSessionFile, "TRUSTED_SESSION_KEY_PLACEHOLDER"))
                {

                    AzureImporter azureImporter = new AzureImporter(session);

                    if (azureImporter.SyncAll())
                    {
                        response.Result = false;
                        response.Message = "error on SyncAll";
                    }
                }
                else
                {
                    response.Result = false;
                    response.Message = "error on SyncAll";
                }
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex, MqEventLog.EventLogLevel.Information);
                response.Result = false;
                response.Message = "error on SyncAll";
            }
            return response;

        }

        /// <summary>
        /// Wraps Sync's result as JSON. AllowGet is needed because MVC otherwise refuses to return
        /// JSON to a GET request.
        /// </summary>
        [HttpGet]
        public async System.Threading.Tasks.Task<ActionResult> SyncAll()
        {
            StandardResponse response = await Sync();
            return Json(response, JsonRequestBehavior.AllowGet);

        }

        /// <summary>
        /// Signs the current claims identity into the external logon layer and redirects the
        /// browser. The target starts as the default logon URL for this request and gets the
        /// provider path appended only when SignIn succeeds. If anything throws, the redirect goes
        /// to whatever target was set by then, which is empty if the default URL lookup itself
        /// failed.
        /// </summary>
        public RedirectResult GetIdentity()
        {
            var redirectTo = "";
            MqEventLog.LogInformation("MSAuthController.GetIdentity, starting", MqEventLog.EventLogLevel.High);
            try
            {
                MqEventLog.LogInformation("Context", MqEventLog.EventLogLevel.High);
                MqEventLog.LogInformation("ExternalLogon", MqEventLog.EventLogLevel.High);

                redirectTo = ExternalLogon.GetDefaultLogonURL(HttpContext.Request);

                // The null-conditional reads mean a non-claims identity leaves the name, user name
                // and subject null rather than throwing.
                ClaimsIdentity claimsIdentity = User.Identity as ClaimsIdentity;
                ViewBag.Name = claimsIdentity?.FindFirst("name")?.Value;
                MqEventLog.LogInformation("After the Claims", MqEventLog.EventLogLevel.High);
                // Only the Name claim type is passed to SignIn; the short "name" claim just goes
                // to the view bag.
                ExternalLogonInfo loginInfo = new ExternalLogonInfo
                {
                    UserName = claimsIdentity?.FindFirst(System.IdentityModel.Claims.ClaimTypes.Name)?.Value,
                };
                MqEventLog.LogInformation("logininfo:" + loginInfo.UserName, MqEventLog.EventLogLevel.High);
                ViewBag.Username = loginInfo.UserName;
                MqEventLog.LogInformation("MSAuthController.GetIdentity, User Name found in identity claim:" + ViewBag.Name + ", :" + ViewBag.UserName, MqEventLog.EventLogLevel.High);
                ViewBag.Subject = claimsIdentity?.FindFirst(System.Security.Claims.ClaimTypes.NameIdentifier)?.Value;

                ExternalLogon externalLogon = new ExternalLogon(Request);
                string additionLoginProviderPath;
                if (externalLogon.SignIn(loginInfo, out additionLoginProviderPath))
                {
                    redirectTo += additionLoginProviderPath;
                }



            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex, MqEventLog.EventLogLevel.Information);

            }
            return Redirect(redirectTo);
        }

        /// <summary>
        /// Reads the AzureAuthentication global setting through IfNullL. Only the value 1 enables
        /// it; any other value, or an exception while reading it, returns false.
        /// </summary>
        [AllowAnonymous]
        public bool IsEnabled()
        {
            bool retval = false;
            try
            {
                Int32 enableAzureAuthentication = MqCenUtils.IfNullL(GlobalVariables.Variables[ConfigurationItemManager.Setting.AzureAuthentication.ToString()]);
                MqEventLog.LogInformation("MSAuthController.IsEnabled Getting Azure Auth enabled:" + enableAzureAuthentication, MqEventLog.EventLogLevel.High);
                retval = enableAzureAuthentication == 1;
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex, MqEventLog.EventLogLevel.Information);
            }
            return retval;
        }
        /// <summary>
        /// Anonymous, so a caller can ask whether the current request is signed in without being
        /// sent away by Authorize.
        /// </summary>
        [AllowAnonymous]
        public bool IsAuthenticated()
        {
            return Request.IsAuthenticated;
        }

        /// <summary>
        /// Collects every authentication type registered in the OWIN context and signs out of all
        /// of them in one call, so no middleware keeps its sign-in.
        /// </summary>
        public void LogOut()
        {
            Request.GetOwinContext().Authentication.SignOut(HttpContext.GetOwinContext().Authentication.GetAuthenticationTypes().Select(o => o.AuthenticationType).ToArray());


        }


        /// <summary>
        /// Starts the delegated mail sign-in for the configuration record with the given id. It
        /// reads the mail client ID and tenant from that record and redirects to the tenant's
        /// authorize endpoint only when both are present. In every other case, including a session
        /// that will not open or an exception, it returns the NotEnabled redirect set up front.
        /// </summary>
        [HttpGet]
        [AllowAnonymous]
        public ActionResult Mail(int id)
        {
            MqEventLog.LogInformation("Starting mail", MqEventLog.EventLogLevel.Information);

            StandardResponse contentResult = new StandardResponse
            {
                Result = false,
                Redirect = "/connect/AzureAD/NotEnabled.htm",
                Message = "See event log for more information."
            };
            ActionResult actionResult = Redirect(contentResult.Redirect);

            try
            {
                MqCensusSessionCore session = new MqCensusSessionCore();
                VNLogonInfoFile logInfo = new VNLogonInfoFile(VNLogonInfoFile.GetServiceLogonInfoFile());
                if (session.OpenTrustedSession(logInfo.User, logInfo.CenSessionFile, "TRUSTED_SESSION_KEY_PLACEHOLDER"))
                {
                    // Makes sure the base ends in a connect segment: a public URL ending in "app"
                    // becomes "app/connect/", while one that already contains connect anywhere is
                    // left as it is.
                    string productPath = session.PublicURL();
                    if (!productPath.Contains("connect"))
                    {
                        if (!productPath.EndsWith("/"))
                        {
                            productPath += "/";
                        }
                        productPath += "connect/";
                    }

                    VNProject configProject = session.Projects.Get(VNProject.ProjTemplate.Configuration);
                    DtsRecord configItem = configProject.Records.GetRecord(id, false);
                    MqEventLog.LogInformation("I got the ConfigurationItem:" + configItem.ID, MqEventLog.EventLogLevel.High);
                    FieldValueCollection fvc = configItem.GetFieldValues(
                        ConfigurationItem.DtsFields.MailClientID,
                        ConfigurationItem.DtsFields.TenantID
                        );

                    // This redirect URI must match the one Mail_step2 sends in the code exchange,
                    // because the token endpoint rejects a code redeemed with a different
                    // redirect_uri.
                    string redirect_uri = productPath + "MSAuth/mail_step2/";

                    string clientId = fvc.GetValueS(ConfigurationItem.DtsFields.MailClientID);
                    string tenantId = fvc.GetValueS(ConfigurationItem.DtsFields.TenantID);
                    MqEventLog.LogInformation("Tennant:" + tenantId + "\n ClientId:" + clientId, MqEventLog.EventLogLevel.High);

                    if (!string.IsNullOrEmpty(clientId) && !string.IsNullOrEmpty(tenantId))
                    {
                        Chilkat.HttpRequest req = new Chilkat.HttpRequest();
                        req.AddParam("client_id", clientId);
                        req.AddParam("redirect_uri", redirect_uri);
                        // Authorization code flow: the authority sends a one-time code to
                        // redirect_uri rather than a token.
                        req.AddParam("response_type", "code");
                        // offline_access asks for a refresh token alongside the access token; the
                        // two outlook scopes cover IMAP and SMTP for the signed-in mailbox.
                        req.AddParam("scope", "openid profile offline_access https://outlook.office.com/IMAP.AccessAsUser.All " +
                            " https://outlook.office.com/SMTP.Send");
                        // The state names the record and carries a nonce kept in this browser's
                        // cookie, which Mail_step2 checks.
                        string state = id + "_" + Guid.NewGuid().ToString("N");
                        // HttpOnly keeps page scripts from reading the nonce. No expiry is set, so
                        // the cookie lasts only for the browser session.
                        Response.Cookies.Add(new HttpCookie(STATE_COOKIE, state) { HttpOnly = true });
                        req.AddParam("state", state);
                        // Builds the authority URL from the tenant read above, then appends the
                        // authorize path and the URL-encoded query parameters.
                        string auth_url = Oauth2.AuthorityURL(session, fvc.GetValueS(ConfigurationItem.DtsFields.TenantID)) + "/authorize?" + req.GetUrlEncodedParams();
                        MqEventLog.LogInformation("using auth_url:" + auth_url, MqEventLog.EventLogLevel.High);

                        actionResult = Redirect(auth_url);



                    }

                }
                
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex, MqEventLog.EventLogLevel.Warning);
            }
            return actionResult;
        }

        /// <summary>
        /// Callback that the authority redirects to after the user signs in. It accepts the request
        /// only when the state parameter equals the cookie set by Mail. It then takes the record id
        /// from that state, exchanges the code for tokens and saves them; otherwise it returns the
        /// NotEnabled redirect.
        /// </summary>
        [HttpGet]
        [AllowAnonymous]

        public ActionResult Mail_step2()
        {
            MqEventLog.LogInformation("Starting mail2", MqEventLog.EventLogLevel.High);
            StandardResponse contentResult = new StandardResponse
            {
                Result = false,
                Redirect = "/connect/AzureAD/NotEnabled.htm",
                Message = "See event log for more information."
            };
            ActionResult actionResult = Redirect(contentResult.Redirect);
            try
            {
                Int32 id = 0;
                string state = "";
                // A missing cookie yields null through ?., which never equals a non-empty state,
                // so a callback without the cookie leaves id at 0.
                if (!string.IsNullOrEmpty(Request["state"]) && Request["state"] == Request.Cookies[STATE_COOKIE]?.Value)
                {
                    state = Request["state"];
                    // The id is the part before the first underscore: a state of "42_" followed by
                    // the hex nonce gives 42. If that part is not a number, TryParse leaves id at
                    // 0 and the flow stops at the check below.
                    Int32.TryParse(state.Split('_')[0], out id);
                    MqEventLog.LogInformation("State:" + state + " id:" + id, MqEventLog.EventLogLevel.High);
                }

                // Zero or negative ids, including every rejected state, skip all further work and
                // keep the default redirect.
                if (id > 0)
                {
                    MqCensusSessionCore session = new MqCensusSessionCore();
                    VNLogonInfoFile logInfo = new VNLogonInfoFile(VNLogonInfoFile.GetServiceLogonInfoFile());
                    if (session.OpenTrustedSession(logInfo.User, logInfo.CenSessionFile, "TRUSTED_SESSION_KEY_PLACEHOLDER"))
                    {
                        string productPath = session.PublicURL();
                        if (!productPath.Contains("connect"))
                        {
                            if (!productPath.EndsWith("/"))
                            {
                                productPath += "/";
                            }
                            productPath += "connect/";
                        }

                        VNProject configProject = session.Projects.Get(VNProject.ProjTemplate.Configuration);
                        DtsRecord configItem = configProject.Records.GetRecord(id, false);
                        MqEventLog.LogInformation("I got the ConfigurationItem:" + configItem.ID, MqEventLog.EventLogLevel.High);
                        FieldValueCollection fvc = configItem.GetFieldValues(
                            ConfigurationItem.DtsFields.MailClientID,
                            ConfigurationItem.DtsFields.MailSecret,
                            ConfigurationItem.DtsFields.TenantID
                            );

                        JsonObject jsonToken = new JsonObject();
                        // Without a code, for example when the authority returns an error instead,
                        // nothing is exchanged and the default redirect stands.
                        if (!string.IsNullOrEmpty(Request.Params["code"]))
                        {

                            string code = Request["code"];
                            string redirect_uri = productPath + "MSAuth/mail_step2/";
                            string body = "client_id={0}&client_secret={1}&code={2}&grant_type=authorization_code&redirect_uri={3}&access_type=offline";
                            // Each value is URL-encoded before it goes into the form body, so a
                            // secret or code containing & or = cannot split a field.
                            string formurlEncodedBody = string.Format(body,
                                WebUtility.UrlEncode(fvc.GetValueS(ConfigurationItem.DtsFields.MailClientID)),
                                WebUtility.UrlEncode(fvc.GetValueS(ConfigurationItem.DtsFields.MailSecret)),
                                    WebUtility.UrlEncode(code),
                                    WebUtility.UrlEncode(redirect_uri));
                            // Uses the same tenant authority as Mail, so the code is redeemed
                            // where it was issued.
                            string uri = Oauth2.AuthorityURL(session, fvc.GetValueS(ConfigurationItem.DtsFields.TenantID)) + "token";
                            MqEventLog.LogInformation("mail_step2: Now sending to step3 uri:" + uri, MqEventLog.EventLogLevel.Information);
                            if (ExchangeCodeForToken(uri, formurlEncodedBody, jsonToken))
                            {
                                MqEventLog.LogInformation("Step3 ok, now starting to save, sendingid:" + id, MqEventLog.EventLogLevel.Information);
                                // On success actionResult becomes SaveToken's result, which is the
                                // success page when the record update works; otherwise the default
                                // redirect is kept.
                                actionResult = SaveToken(id, jsonToken, configProject, contentResult);
                            }
                            // This runs whenever a code was present, whether or not the exchange
                            // or the save succeeded. Its outcome only reaches the log; the
                            // redirect already chosen does not change.
                            Oauth2 oauth = new Oauth2(configItem.ID, session);
                            oauth.RefreshToken(configItem, true);
                            MqEventLog.LogInformation("mail_step2 new token received:" + !string.IsNullOrEmpty(oauth.GetToken()), MqEventLog.EventLogLevel.Information);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex, MqEventLog.EventLogLevel.Warning);
            }
            return actionResult;



        }

        /// <summary>
        /// Name of the identity in the OWIN authentication context; this action is not anonymous,
        /// so Authorize has required a signed-in user first.
        /// </summary>
        public string GetUser()
        {
            return Request.GetOwinContext().Authentication.User.Identity.Name;
        }

        /// <summary>
        /// Gets an app-only token for the configuration record and stores it in the record's
        /// Configuration field. It redirects to SaveToken's result only when the record has a
        /// ClientID and GetUDIToken succeeds; otherwise it returns the NotEnabled redirect.
        /// </summary>
        [HttpGet]
        [AllowAnonymous]

        public async System.Threading.Tasks.Task<ActionResult> SetupAuthentication(Int32 id)
        {
            MqEventLog.LogInformation("Starting SetupAuth", MqEventLog.EventLogLevel.Information);
            StandardResponse contentResult = new StandardResponse
            {
                Result = false,
                Redirect = "/connect/AzureAD/NotEnabled.htm",
                Message = "See event log for more information."
            };
            ActionResult actionResult = Redirect(contentResult.Redirect);
            try
            {
                MqCensusSessionCore session = new MqCensusSessionCore();
                VNLogonInfoFile logInfo = new VNLogonInfoFile(VNLogonInfoFile.GetServiceLogonInfoFile());
                if (session.OpenTrustedSession(logInfo.User, logInfo.CenSessionFile, "TRUSTED_SESSION_KEY_PLACEHOLDER"))
                {
                    VNProject project = session.Projects.Get(VNProject.ProjTemplate.Configuration);
                    DtsRecord dtr = project.Records.GetRecord(id, false);

                    FieldValueCollection fvc = dtr.GetFieldValues(ConfigurationItem.DtsFields.MailClientID, ConfigurationItem.DtsFields.ClientID);
                    string clientID = fvc.GetValueS(ConfigurationItem.DtsFields.ClientID);
                    MqEventLog.LogInformation("I got the ConfigurationItem:" + dtr.ID + " and the ClientID:" + clientID, MqEventLog.EventLogLevel.High);

                    Azure.Core.AccessToken token;
                    if (!string.IsNullOrEmpty(clientID) && GetUDIToken(dtr, out token))
                    {
                        // The five-argument overload is used so the token lands in Configuration
                        // rather than in AccessToken.
                        actionResult = SaveToken(id, token, project, contentResult, ConfigurationItem.DtsFields.Configuration);

                    }
                }
                MqEventLog.LogInformation("SetupAuth Finished", MqEventLog.EventLogLevel.Information);
            }
            catch (Exception other)
            {
                MqEventLog.LogError(other, MqEventLog.EventLogLevel.Information);
            }

            return actionResult;
        }

        /// <summary>
        /// Shortcut that saves an AccessToken into the AccessToken field.
        /// </summary>
        private ActionResult SaveToken(Int32 id, Azure.Core.AccessToken mToken, VNProject project, StandardResponse contentResult)
        {
            return SaveToken(id, mToken, project, contentResult, ConfigurationItem.DtsFields.AccessToken);
        }

        /// <summary>
        /// Writes a token reply from the code exchange onto the record found through the import
        /// rule for this id. It stores the access token, refresh token and an expiration date. It
        /// then returns the success redirect if the update works, the caller's redirect if one is
        /// set, or else the response as JSON; if anything throws, it returns null.
        /// </summary>
        private ActionResult SaveToken(Int32 id, JsonObject token, VNProject project, StandardResponse contentResult)
        {
            DeclaredDtsField tokenField = ConfigurationItem.DtsFields.AccessToken;
            ActionResult retval = null;
            try
            {
                ImportRule rule = ImportRuleCollection.Get(id, project.Session);
                MqEventLog.LogInformation("Saving to " + tokenField.Name, MqEventLog.EventLogLevel.Information);

                // expires_in is seconds from now, so "3599" gives the current time plus 3599
                // seconds. A missing or unparsable value leaves 0, so the current local time is
                // stored as the expiration.
                double expiresInSeconds;
                double.TryParse(token.StringOf("expires_in"), out expiresInSeconds);
                DateTime datetime = DateTime.Now;
                if (expiresInSeconds > 0)
                {
                    datetime = datetime.AddSeconds(expiresInSeconds);
                }
                FieldValueCollection fvc = new FieldValueCollection(project);
                fvc.Add(tokenField, token.StringOf("access_token"));
                fvc.Add(ConfigurationItem.DtsFields.ExpirationDate, datetime);
                fvc.Add(ConfigurationItem.DtsFields.RefreshToken, token.StringOf("refresh_token"));
                if (rule.DtsRecord.Update(fvc))
                {
                    // contentResult is the caller's object, so the caller also sees its changed
                    // Result and Redirect.
                    contentResult.Result = true;
                    contentResult.Redirect = "/connect/Success.html";
                    retval = Redirect(contentResult.Redirect);
                }
                else if (!string.IsNullOrWhiteSpace(contentResult.Redirect))
                {
                    retval = Redirect(contentResult.Redirect);
                }
                else
                {
                    retval = Json(contentResult, JsonRequestBehavior.AllowGet);
                }
            }
            catch (Exception other)
            {
                MqEventLog.LogError(other, MqEventLog.EventLogLevel.Information);
            }
            return retval;
        }


        /// <summary>
        /// Works like the JSON overload but for an AccessToken: it writes token.Token into
        /// whereToSave and the token's own expiry into ExpirationDate, and stores no refresh token.
        /// </summary>
        private ActionResult SaveToken(Int32 id, Azure.Core.AccessToken token, VNProject project, StandardResponse contentResult, DeclaredDtsField whereToSave)
        {

            ActionResult retval = null;
            try
            {
                ImportRule rule = ImportRuleCollection.Get(id, project.Session);
                MqEventLog.LogInformation("Saving to " + whereToSave.Name, MqEventLog.EventLogLevel.Information);

                FieldValueCollection fvc = new FieldValueCollection(project);
                fvc.Add(whereToSave, token.Token);
                // ExpiresOn is a DateTimeOffset; .DateTime drops the offset and keeps the clock
                // time as the token gives it.
                fvc.Add(ConfigurationItem.DtsFields.ExpirationDate, token.ExpiresOn.DateTime);
                if (rule.DtsRecord.Update(fvc))
                {
                    contentResult.Result = true;
                    contentResult.Redirect = "/connect/Success.html";
                    retval = Redirect(contentResult.Redirect);
                }
                else if (!string.IsNullOrWhiteSpace(contentResult.Redirect))
                {
                    retval = Redirect(contentResult.Redirect);
                }
                else
                {
                    retval = Json(contentResult, JsonRequestBehavior.AllowGet);
                }
            }
            catch (Exception other)
            {
                MqEventLog.LogError(other, MqEventLog.EventLogLevel.Information);
            }
            return retval;
        }




        /// <summary>
        /// Requests an app-only Microsoft Graph token with the client-credentials flow, using the
        /// record's tenant, client ID and secret key against the authority host from
        /// Oauth2.AuthorityHost. It returns true once GetToken returns. Any failure is logged and
        /// gives false with a default token.
        /// </summary>
        private bool GetUDIToken(DtsRecord configItem, out Azure.Core.AccessToken token)
        {
            bool retval = false;
            token = new Azure.Core.AccessToken();
            try
            {
                var options = new Azure.Identity.TokenCredentialOptions
                {
                    AuthorityHost = new Uri(Oauth2.AuthorityHost(configItem.Project.Session))
                };

                MqEventLog.LogInformation("Starting the " + "Users,Devices Intune get token", MqEventLog.EventLogLevel.Information);
                // The .default scope asks for all application permissions already granted to the
                // client, since the client-credentials flow cannot request scopes one by one.
                var scopes = new string[] { "https://graph.microsoft.com/.default" };
                MqEventLog.LogInformation("We are  using  scopes for :" + scopes[0] +
                     "\ntennant:" + configItem.GetFieldValueS(ConfigurationItem.DtsFields.TenantID.ID) +
                     "\nClient:" + configItem.GetFieldValueS(ConfigurationItem.DtsFields.ClientID.ID), MqEventLog.EventLogLevel.High);
                Azure.Identity.ClientSecretCredential credential = new Azure.Identity.ClientSecretCredential(configItem.GetFieldValueS(ConfigurationItem.DtsFields.TenantID.ID),

                    configItem.GetFieldValueS(ConfigurationItem.DtsFields.ClientID.ID),
                    configItem.GetFieldValueS(ConfigurationItem.DtsFields.SecretKey.ID), options);
                // The null arguments leave the parent request id, claims and tenant unset, so the
                // credential's own tenant is used.
                Azure.Core.TokenRequestContext requestContext = new Azure.Core.TokenRequestContext(scopes, null, null, null);

                // GetToken blocks the request thread until the authority replies; the default
                // cancellation token means nothing here ever cancels it.
                token = credential.GetToken(requestContext, new CancellationToken());
                retval = true;
            }
            catch (Exception ex)
            {
                MqEventLog.LogError("GetUDIToken:" + ex, MqEventLog.EventLogLevel.Information);
            }

            return retval;

        }

        /// <summary>
        /// Requests an app-only token for the IMAP and SMTP scopes with the record's mail client ID
        /// and mail secret. It returns true only when a non-empty token comes back; exceptions are
        /// logged and give false.
        /// </summary>
        private bool GetMailToken(DtsRecord configItem, out Azure.Core.AccessToken token)
        {
            bool retval = false;
            token = new Azure.Core.AccessToken();
            try
            {
                var options = new Azure.Identity.DeviceCodeCredentialOptions
                {
                    ClientId = configItem.GetFieldValueS(ConfigurationItem.DtsFields.MailClientID),
                    TenantId = configItem.GetFieldValueS(ConfigurationItem.DtsFields.TenantID),
                };
                MqEventLog.LogInformation("TokenCredentials ok", MqEventLog.EventLogLevel.High);
                var scopes = new string[] { "https://outlook.office.com/IMAP.AccessAsUser.All", "https://outlook.office.com/SMTP.Send" };
                MqEventLog.LogInformation("We want scopes for mail:" + scopes.Length + " from:" + configItem.GetFieldValueS(ConfigurationItem.DtsFields.Scope.ID), MqEventLog.EventLogLevel.High);

                var credential = new Azure.Identity.ClientSecretCredential(
                configItem.GetFieldValueS(ConfigurationItem.DtsFields.TenantID.ID),
                configItem.GetFieldValueS(ConfigurationItem.DtsFields.MailClientID.ID),
                configItem.GetFieldValueS(ConfigurationItem.DtsFields.MailSecret.ID)
                );


                MqEventLog.LogInformation("Starting Azure Interaction", MqEventLog.EventLogLevel.High);
                var requestContext = new Azure.Core.TokenRequestContext(scopes);
                MqEventLog.LogInformation("requestContext ok", MqEventLog.EventLogLevel.High);

                token = credential.GetToken(requestContext, new CancellationToken());
                MqEventLog.LogInformation("getTokenasync ok", MqEventLog.EventLogLevel.High);

                // A token counts as success only when its string is non-empty.
                if (!string.IsNullOrEmpty(token.Token))
                {
                    retval = true;
                }
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex, MqEventLog.EventLogLevel.High);
            }

            return retval;

        }
    }

}
