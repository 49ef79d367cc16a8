using MqUtilsNET;

using System;
using System.Net;

namespace MqCenCore
{
    /// <summary>
    /// Calls the product's web app: at the given address, or at the session's public URL when
    /// that is empty.
    /// </summary>
    public class VIZORWebAPIClient
    {
        public enum Service
        {
            GWorkspace = 1
        }

        private readonly string _baseURL;

        public VIZORWebAPIClient(MqCensusSessionCore session, string baseURL)
        {
            _baseURL = string.IsNullOrEmpty(baseURL) ? session.PublicURL() : baseURL.TrimEnd('/') + "/";
        }

        /// <summary>
        /// Has the web app carry out the actions that wait for the service.
        /// </summary>
        public void ExecutePendingActions(Service service)
        {
            try
            {
                using (WebClient client = new WebClient())
                    MqEventLog.LogInformation("ExecutePendingActions " + service + ": " + client.DownloadString(_baseURL + "GSuite/ExecutePendingActions"));
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
            }
        }
    }

    public class VNConfigUtils
    {
        /// <summary>
        /// The switch of VNConfigUtils.exe that exports the users to Google Workspace.
        /// </summary>
        public const string VN_CLA_EXPORT_USERS_TO_GOOGLE_WS = "exportuserstogooglews";
    }
}
