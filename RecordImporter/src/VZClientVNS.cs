using MqCenCore;
using MqUtilsNET;
using Newtonsoft.Json;

using System;
using System.Collections.Generic;
using System.Net;
using System.Text;

namespace RecordImporter
{
    /// <summary>
    /// The customer-record server: the web app of the installation that keeps one asset per
    /// customer installation, whose Name is that installation's public URL. Its address and the
    /// web logon token to present are the settings CustomerRecordServerURL and
    /// CustomerRecordServerToken of this installation.
    /// </summary>
    public class VZClientVNS
    {
        private const string PROJECT_RESOURCES = "Resources";

        /// <summary>
        /// The ID of the customer record of the public URL; 0 when there is none or on an error.
        /// </summary>
        public int GetCustomerProductID(string publicURL)
        {
            try
            {
                return Post("VNS/GetDTSRecordID", new { value = publicURL, fieldGID = Asset.DtsFields.Name.GID }).IfNullL();
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
                return 0;
            }
        }

        /// <summary>
        /// Writes the values into the customer record; errors are logged.
        /// </summary>
        public void UpdateMultipleFields(int id, List<FieldValue> values)
        {
            try
            {
                string answer = Post("ServiceCore/UpdateFields", new { ProjectID = PROJECT_RESOURCES, FieldValues = values, RecordIDs = new List<int> { id } });
                MqEventLog.LogInformation("VZClientVNS.UpdateMultipleFields " + id + ": " + answer);
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
            }
        }

        /// <summary>
        /// Posts the value as JSON to the server's action and returns the answer's text.
        /// </summary>
        private static string Post(string action, object value)
        {
            string url = "";
            string token = "";
            MqCensusSessionCore session = MqCensusSessionCore.OpenServiceSession();
            if (session != null)
            {
                url = session.Settings.GetSettingValue(ConfigurationItemManager.Setting.CustomerRecordServerURL);
                token = session.Settings.GetSettingValue(ConfigurationItemManager.Setting.CustomerRecordServerToken);
                session.CloseSession();
            }

            using (WebClient client = new WebClient())
            {
                client.Encoding = Encoding.UTF8;
                client.Headers[HttpRequestHeader.ContentType] = "application/json";
                return client.UploadString(url.TrimEnd('/') + "/" + action + "?" + SecurityToken.TOKEN_NAME + "=" + Uri.EscapeDataString(token), JsonConvert.SerializeObject(value));
            }
        }
    }
}
