// Stand-in for the action filter of Google's Google.Apis.Auth.Mvc (not served here): it hands the
// query of an OAuth 2.0 callback (code, state, error...) to the action as its authorizationCode
// parameter.
using Google.Apis.Auth.OAuth2.Responses;
using System.Web.Mvc;

namespace Google.Apis.Auth.OAuth2.Mvc.Filters
{
    public class AuthorizationCodeActionFilter : ActionFilterAttribute
    {
        public override void OnActionExecuting(ActionExecutingContext filterContext)
        {
            System.Collections.Specialized.NameValueCollection query = filterContext.HttpContext.Request.QueryString;
            filterContext.ActionParameters["authorizationCode"] = new AuthorizationCodeResponseUrl
            {
                Code = query["code"],
                State = query["state"],
                Error = query["error"],
                ErrorDescription = query["error_description"],
                ErrorUri = query["error_uri"]
            };
            base.OnActionExecuting(filterContext);
        }
    }
}
