/*
 * Redirects a request for a view's localization script to the static resource file for the
 * configured default locale. The locale comes from the DefaultLocale global setting and is
 * normalized by Localization.ExtractCulture. It is then used both as a folder and in the file
 * name, and any error returns empty content.
 */
using MqCenCore;
using MqUtilsNET;
using System;
using System.Web.Mvc;

namespace ServiceCensusCore.Controllers
{
    public class ViewUIController : Controller
    {
        [HttpGet]
        public ActionResult GetResources(string view)
        {
            try
            {
                MqEventLog.LogInformation("ViewUIController.GetResources, View:" + view, MqEventLog.EventLogLevel.Verbose);

                WebSessionHelper.OnRequestLogVerbose(HttpContext.Request);

                string strLocale = MqUtilsNET.GlobalVariables.Get(ConfigurationItemManager.Setting.DefaultLocale.ToString());

                // Support locales which are presented in the format EN, EN_US, EN_GB etc.
                strLocale = Localization.ExtractCulture(strLocale);

                // Forward to the localized resource file for the selected culture.
                return Redirect(MqUtilsNET.URI.Combine("/connect", view, "localization", strLocale, "Resourcesv." + strLocale + ".js"));
            }
            catch (Exception e)
            {
                MqEventLog.LogError(e);
                return Content("");
            }
        }
    }
}
