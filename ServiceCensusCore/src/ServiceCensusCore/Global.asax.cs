/*
 * At application start, registers the routes (attribute routes, then a conventional Default route)
 * and copies settings read through a service session into GlobalVariables. Any failure while
 * loading settings is logged and does not stop the start.
 */
using MqCenCore;
using MqUtilsNET;
using System;
using System.Web;
using System.Web.Mvc;
using System.Web.Routing;

namespace ServiceCensusCore
{
    public class MvcApplication : HttpApplication
    {
        protected void Application_Start()
        {
            // Registered before the MVC routes so that requests for .axd handler resources never
            // reach a controller.
            RouteTable.Routes.IgnoreRoute("{resource}.axd/{*pathInfo}");
            RouteTable.Routes.MapMvcAttributeRoutes();
            // No controller default is given, so the site root does not match this route. A path
            // such as /Reports gives action Index and no id.
            RouteTable.Routes.MapRoute("Default", "{controller}/{action}/{id}", new { action = "Index", id = UrlParameter.Optional });

            LoadSettings();
        }

        /// <summary>
        /// The settings the controllers read from the global variables: AzureAuthentication
        /// (1 when on), DefaultLocale, and the Google sign-in's.
        /// </summary>
        private static void LoadSettings()
        {
            try
            {
                MqCensusSessionCore session = MqCensusSessionCore.OpenServiceSession();
                if (session != null)
                {
                    GlobalVariables.Set(ConfigurationItemManager.Setting.AzureAuthentication.ToString(),
                        (int)session.Settings.GetSettingValueYN(ConfigurationItemManager.Setting.AzureAuthentication));
                    GlobalVariables.Set(ConfigurationItemManager.Setting.DefaultLocale.ToString(),
                        session.Settings.GetSettingValue(ConfigurationItemManager.Setting.DefaultLocale));
                    new GSuiteAPI.GSuiteClient(session).ConfigureAuthentication();
                    session.CloseSession();
                }
                else
                {
                    MqEventLog.LogWarning("MvcApplication.LoadSettings: the trusted session did not open");
                }
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
            }
        }
    }
}
