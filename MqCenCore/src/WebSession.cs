using MqUtilsNET;

using System;
using System.Globalization;
using System.Linq;
using System.Web;

namespace MqCenCore
{
    /// <summary>
    /// The web logon token of a request: the query's VNToken, else the cookie of that name.
    /// </summary>
    public static class SecurityToken
    {
        public const string TOKEN_NAME = "VNToken";

        public static string Get(HttpRequestBase request) => request.QueryString[TOKEN_NAME] ?? request.Cookies[TOKEN_NAME]?.Value ?? "";
    }

    /// <summary>
    /// Who an outside sign-in (Azure AD, Google) says the user is.
    /// </summary>
    public class ExternalLogonInfo
    {
        public string UserName { get; set; }
        public UserAccountBase UserAccount { get; } = new UserAccountBase();
    }

    /// <summary>
    /// Turns an outside sign-in into a web logon of the product: a token, kept as a view session
    /// of no view, that the following requests present.
    /// </summary>
    public class ExternalLogon
    {
        /// <summary>
        /// How long a web logon lasts.
        /// </summary>
        public const int LOGON_HOURS = 8;
        public const string DEFAULT_VD = "connect";

        private readonly HttpRequestBase _request;

        public ExternalLogon(HttpRequestBase request)
        {
            _request = request;
        }

        /// <summary>
        /// The product's logon page on the host of the request.
        /// </summary>
        public static string GetDefaultLogonURL(HttpRequestBase request) => request.Url.GetLeftPart(UriPartial.Authority) + "/" + DEFAULT_VD + "/logon.asp";

        /// <summary>
        /// Issues a logon token for the user name of the sign-in (or its account's user name or
        /// e-mail); the path to add to the logon URL carries it. False when the sign-in names no
        /// one.
        /// </summary>
        public bool SignIn(ExternalLogonInfo info, out string extraPath)
        {
            extraPath = "";
            string logonName = new[] { info.UserName, info.UserAccount.UserName, info.UserAccount.Email }.FirstOrDefault(n => !string.IsNullOrEmpty(n));
            if (logonName == null) return false;
            MqCensusSessionCore session = MqCensusSessionCore.OpenServiceSession();
            if (session == null) return false;
            ViewSession logon = new ViewSessionMgr(session).Add(new ViewSession { VDName = DEFAULT_VD }, logonName, Guid.NewGuid().ToString("N"), DateTime.Now.AddHours(LOGON_HOURS));
            session.CloseSession();
            MqEventLog.LogInformation("ExternalLogon.SignIn: " + logonName + " signed in from " + _request.UserHostAddress);
            extraPath = "?" + SecurityToken.TOKEN_NAME + "=" + logon.Logon.Token;
            return true;
        }
    }

    /// <summary>
    /// The product session of a web request: the session of the user whose live web logon the
    /// request's token names, kept until the request ends.
    /// </summary>
    public static class WebSessionProxy
    {
        private const string ITEM_SESSION = "VNSession";

        /// <summary>
        /// Null when the request has no live logon.
        /// </summary>
        public static MqCensusSessionCore Get(HttpRequestBase request)
        {
            if (request.RequestContext.HttpContext.Items[ITEM_SESSION] is MqCensusSessionCore open) return open;
            string token = SecurityToken.Get(request);
            MqCensusSessionCore session = token == "" ? null : MqCensusSessionCore.OpenServiceSession();
            ViewSession logon = session == null ? null : new ViewSessionMgr(session).Find(token).FirstOrDefault();
            if (logon == null)
            {
                session?.CloseSession();
                return null;
            }
            VNLogonInfoFile liFile = new VNLogonInfoFile(VNLogonInfoFile.GetServiceLogonInfoFile());
            session.OpenTrustedSession(logon.Logon.LogonName, liFile.CenSessionFile, VNLogonInfoFile.CenSessionKey);
            request.RequestContext.HttpContext.Items[ITEM_SESSION] = session;
            return session;
        }

        public static void OnEndRequest(HttpRequestBase request) => Close(request);

        public static void Close(HttpRequestBase request)
        {
            (request.RequestContext.HttpContext.Items[ITEM_SESSION] as MqCensusSessionCore)?.CloseSession();
            request.RequestContext.HttpContext.Items.Remove(ITEM_SESSION);
        }
    }

    public static class WebSessionHelper
    {
        public static void OnRequestLogVerbose(HttpRequestBase request)
        {
            MqEventLog.LogInformation(request.HttpMethod + " " + request.RawUrl + " from " + request.UserHostAddress, MqEventLog.EventLogLevel.Verbose);
        }
    }

    public static class Localization
    {
        public const string DEFAULT_CULTURE = "en-US";

        /// <summary>
        /// The culture name of a locale written as EN, EN_US, en-GB and so on; en-US when there is
        /// none or it is unknown.
        /// </summary>
        public static string ExtractCulture(string locale)
        {
            try
            {
                return string.IsNullOrWhiteSpace(locale) ? DEFAULT_CULTURE : CultureInfo.GetCultureInfo(locale.Trim().Replace('_', '-')).Name;
            }
            catch (CultureNotFoundException)
            {
                return DEFAULT_CULTURE;
            }
        }
    }
}
