// Stand-in for OWIN on ASP.NET (Microsoft.Owin and Microsoft.Owin.Host.SystemWeb, not served
// here): the request's OWIN context and its Authentication, over the plain cookie sign-in of
// SignInModule.
using Microsoft.Owin;
using Microsoft.Owin.Security;
using System.Collections.Generic;
using System.Linq;
using System.Security.Claims;
using System.Web;

namespace System.Web
{
    public static class OwinContextExtensions
    {
        public static OwinContext GetOwinContext(this HttpContextBase context) => new OwinContext(context);

        public static OwinContext GetOwinContext(this HttpRequestBase request) => new OwinContext(request.RequestContext.HttpContext);
    }
}

namespace Microsoft.Owin
{
    public class OwinContext
    {
        public OwinContext(HttpContextBase context)
        {
            Request = context.Request;
            Authentication = new AuthenticationManager(context);
        }

        public HttpRequestBase Request { get; }

        public AuthenticationManager Authentication { get; }
    }
}

namespace Microsoft.Owin.Security
{
    public class AuthenticationDescription
    {
        public string AuthenticationType { get; set; }
    }

    public class AuthenticationManager
    {
        private readonly HttpContextBase _context;

        public AuthenticationManager(HttpContextBase context)
        {
            _context = context;
        }

        /// <summary>
        /// The signed-in user; null when nobody is signed in.
        /// </summary>
        public ClaimsPrincipal User => _context.User as ClaimsPrincipal;

        /// <summary>
        /// The one sign-in there is here: the cookie.
        /// </summary>
        public IEnumerable<AuthenticationDescription> GetAuthenticationTypes()
        {
            return new[] { new AuthenticationDescription { AuthenticationType = SignInModule.AuthenticationType } };
        }

        /// <summary>
        /// Removes the sign-in cookie when its type is named, or no type is.
        /// </summary>
        public void SignOut(params string[] authenticationTypes)
        {
            if (authenticationTypes.Length == 0 || authenticationTypes.Contains(SignInModule.AuthenticationType))
                SignInModule.SignOut(_context);
        }
    }
}
