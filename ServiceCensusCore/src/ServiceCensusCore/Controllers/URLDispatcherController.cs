/*
 * Turns an incoming web-view link into a redirect target. Index asks GetRedirectURL for a URL and
 * sends the browser there. GetRedirectURL parses the request into a WebViewURL and opens a trusted
 * census session from the service logon info. It then resolves the target view and looks up the
 * view sessions tied to the token carried in the link. If a session already exists for the same
 * project and view, it links to that session; otherwise it creates a new view session from the
 * first one found, and every other outcome falls back to the logon page. GetNextVD asks a
 * VirtualDir for the next available virtual directory for a user.
 */
using MqCenCore;
using MqUtilsNET;
using System;
using System.Collections.Generic;
using System.Web.Mvc;

namespace ServiceCensusCore.Controllers
{
    public class URLDispatcherController : Controller
    {
        /// <summary>
        /// Fallback target; it already carries a query string, so extra parameters are appended
        /// with "&amp;" rather than "?".
        /// </summary>
        static string baseRedirURL = "/connect/logon.asp?UD=1";

        public RedirectResult Index()
        {
            string redirURL = GetRedirectURL();
            return Redirect(redirURL);
        }

        /// <summary>
        /// Returns either a URL built by the dispatcher or the fallback. The session opened here is
        /// closed in the finally block even when an exception was logged, so no open session
        /// outlives the call.
        /// </summary>
        string GetRedirectURL()
        {
            string redirURL = "";

            // Starts as the raw incoming query string, so the fallback keeps the caller's
            // parameters even when view resolution fails early. It is replaced by the view link
            // query once the view is resolved.
            string qsString = "";
            // Declared outside the try so the finally block can reach it and close it.
            MqCensusSessionCore sess = null;

            try
            {
                qsString = Request.QueryString.ToString();

                WebViewURL wvURL = new WebViewURL(Request);

                MqEventLog.LogInformation("wvURL.ViewName=" + wvURL.ViewName, MqEventLog.EventLogLevel.Verbose);

                // An empty view name skips all session work and goes straight to the fallback URL.
                if (wvURL.ViewName != "")
                {
                    sess = new MqCensusSessionCore();

                    VNLogonInfoFile logonInfo = new VNLogonInfoFile(VNLogonInfoFile.GetServiceLogonInfoFile());

                    if (sess.OpenTrustedSession(logonInfo.User,logonInfo.CenSessionFile, "<TRUSTED_SESSION_KEY>"))
                    {
                        WebView redirToView = wvURL.GetView(sess);

                        // The query string is rewritten before the token lookup, so even when no
                        // token session is found the fallback URL carries the query built for the
                        // resolved view.
                        qsString = wvURL.BuildQSLinkToView(Request.QueryString.ToString(), redirToView);

                        ViewSessionMgr sessMgr = new ViewSessionMgr(sess);
                        if (!string.IsNullOrEmpty(wvURL.Token))
                        {
                            // See if the session exists with this token
                            List<ViewSession> sessions = sessMgr.Find(wvURL.Token);
                            if (sessions != null && sessions.Count > 0)
                            {
                                // See if there is an existing session for this view/project
                                ViewSession view = null;
                                if (redirToView != null)
                                {
                                    // Project names are compared case-insensitively through
                                    // ToLower, while view IDs must match exactly. When the view
                                    // could not be resolved, view stays null and the new-session
                                    // branch runs.
                                    view = sessions.Find(x => (x.ProjectName.ToLower() == redirToView.Project.Name.ToLower()) && x.ViewID == redirToView.ID);
                                }

                                ViewSessionDispatcher disp = new ViewSessionDispatcher(sess, System.Web.HttpContext.Current.Request);

                                if (view != null)
                                {
                                    MqEventLog.LogInformation("Redirecting to existing session view:" + view.VDName, MqEventLog.EventLogLevel.Verbose);
                                    redirURL = disp.URL(redirToView, view, qsString);

                                    MqEventLog.LogInformation("redirURL=" + redirURL, MqEventLog.EventLogLevel.Verbose);
                                }
                                else
                                {
                                    // The first session found for the token serves as the template
                                    // for the new view session.
                                    ViewSession newView = sessMgr.Create(sessions[0], redirToView, Request);
                                    if (newView != null)
                                    {
                                        MqEventLog.LogInformation("Redirecting to a new session view:" + newView.VDName, MqEventLog.EventLogLevel.Verbose);
                                        redirURL = disp.URL(newView, qsString);
                                    }
                                    else
                                    {
                                        MqEventLog.LogWarning("Failed to create a new view for getting the URL");
                                    }

                                    MqEventLog.LogInformation("redirURL=" + redirURL, MqEventLog.EventLogLevel.Verbose);
                                }
                            }
                            else
                            {
                                MqEventLog.LogWarning("No Sessions for the given token", MqEventLog.EventLogLevel.Verbose);
                            }
                        }
                        else
                        {
                            MqEventLog.LogWarning("No token was found", MqEventLog.EventLogLevel.Verbose);
                        }
                    }
                    else
                    {
                        MqEventLog.LogWarning("Unable to open a VN session");
                    }
                }
                else
                {
                    MqEventLog.LogWarning("No view received:" + Request.RawUrl, MqEventLog.EventLogLevel.Verbose);
                }
            }
            catch (Exception e)
            {
                MqEventLog.LogError(e);
            }
            finally
            {
                if (sess != null)
                {
                    sess.CloseSession();
                }
            }

            // Empty means an earlier step failed or found nothing. Example: with qsString "a=1"
            // the result is "/connect/logon.asp?UD=1&a=1"; with an empty qsString it is the bare
            // base URL.
            if (redirURL == "")
            {
                redirURL = baseRedirURL;
                if (qsString != "")
                {
                    redirURL = redirURL + "&" + qsString;
                }
            }

            MqEventLog.LogInformation("URLDispatcher.GetRedirectURL redirecting to:" + redirURL, MqEventLog.EventLogLevel.Verbose);

            return redirURL;
        }

        [HttpGet]
        public string GetNextVD(string username)
        {
            // Returned unchanged when the trusted session cannot be opened or any step throws.
            string retVal = "connect";

            try
            {
                MqEventLog.LogInformation("URLDispatcher.GetVD, User:" + username, MqEventLog.EventLogLevel.Verbose);

                MqCensusSessionCore sess = new MqCensusSessionCore();

                VNLogonInfoFile logonInfo = new VNLogonInfoFile(VNLogonInfoFile.GetServiceLogonInfoFile());

                if (sess.OpenTrustedSession(logonInfo.User,logonInfo.CenSessionFile, "<TRUSTED_SESSION_KEY>"))
                {
                    VirtualDir vd = new VirtualDir(sess);
                    if (vd != null)
                    {
                        ViewSession viewSess = new ViewSession();
                        viewSess.Logon.LogonName = username;
                        // The security token is read from the current request, not supplied by the
                        // caller.
                        viewSess.Logon.Token = SecurityToken.Get(Request);

                        retVal = vd.GetNextAvailable(viewSess, null);
                    }
                    sess.CloseSession();
                }

            }
            catch (Exception e)
            {
                MqEventLog.LogError(e);
            }

            return retVal;
        }
    }
}
