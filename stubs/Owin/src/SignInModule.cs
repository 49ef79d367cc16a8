// Stand-in for the cookie and Azure AD sign-in of OWIN (not served here): a plain sign-in with
// no password and no identity provider.
//   GET <application>/signin?user=<name>&ReturnUrl=<local path>
// sets the cookie .AspNet.Cookies to the name and redirects to ReturnUrl (default: the
// application). Every request that carries the cookie runs as that user: a ClaimsPrincipal of
// authentication type "Cookies" with the claims "name", ClaimTypes.Name and
// ClaimTypes.NameIdentifier. Without it, an [Authorize] action answers 401.
// Registered in Web.config (system.web/httpModules).
using System;
using System.Security.Claims;
using System.Web;

namespace Microsoft.Owin
{
    public class SignInModule : IHttpModule
    {
        public const string AuthenticationType = "Cookies";

        public const string CookieName = ".AspNet.Cookies";

        public void Init(HttpApplication application)
        {
            application.AuthenticateRequest += (sender, e) => Authenticate(((HttpApplication)sender).Context);
        }

        public void Dispose()
        {
        }

        private static void Authenticate(HttpContext context)
        {
            HttpRequest request = context.Request;
            if (string.Equals(request.AppRelativeCurrentExecutionFilePath, "~/signin", StringComparison.OrdinalIgnoreCase))
            {
                string returnUrl = request.QueryString["ReturnUrl"];
                bool local = returnUrl != null && returnUrl.StartsWith("/") && !returnUrl.StartsWith("//");
                context.Response.Cookies.Add(new HttpCookie(CookieName, HttpUtility.UrlEncode(request.QueryString["user"] ?? "")) { Path = request.ApplicationPath, HttpOnly = true });
                context.Response.Redirect(local ? returnUrl : request.ApplicationPath, false);
                context.ApplicationInstance.CompleteRequest();
                return;
            }
            string user = HttpUtility.UrlDecode(request.Cookies[CookieName]?.Value ?? "");
            if (user == "") return;
            context.User = new ClaimsPrincipal(new ClaimsIdentity(new[] { new Claim("name", user), new Claim(ClaimTypes.Name, user), new Claim(ClaimTypes.NameIdentifier, user) },
                AuthenticationType));
        }

        internal static void SignOut(HttpContextBase context)
        {
            context.Response.Cookies.Add(new HttpCookie(CookieName, "") { Path = context.Request.ApplicationPath, Expires = DateTime.Now.AddDays(-1) });
        }
    }
}
