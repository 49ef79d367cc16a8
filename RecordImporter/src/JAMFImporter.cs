/*
 * Loads the enabled JAMF device rules once, at construction. Each SyncAll then fetches every due
 * rule's mobile device list over REST with basic authentication and hands each device to
 * JAMFDevice.Sync. Each rule gets InitializeImport before its devices, and FinalizeImport and
 * SetLastRunData after them. An exception skips the rest of that rule, including those closing
 * calls, and makes the result false.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using MqCenCore;
using MqUtilsNET;
using Newtonsoft.Json;
using RestSharp;
using RestSharp.Authenticators;

namespace RecordImporter
{
    /// <summary>
    /// Imports the mobile devices of the JAMF server of each enabled JAMF import rule as assets.
    /// The rule's ServiceURL is the server, its ClientID and SecretKey the user and password.
    /// </summary>
    public class JAMFImporter
    {
        public const string MOBILE_DEVICES_RESOURCE = "JSSResource/mobiledevices";

        private readonly MqCensusSessionCore _session;
        private readonly List<ImportRule> _rules;

        public JAMFImporter(MqCensusSessionCore session)
        {
            _session = session;
            // Rules are read only here, so a rule enabled later is not seen by this instance.
            _rules = ImportRuleCollection.Load(ImportRule.ImportEntityType.Device, ImportRule.SourceSystemType.JAMF, session).Where(r => r.Enabled).ToList();
        }

        public bool IsEnabled => _rules.Count > 0;

        /// <summary>
        /// Syncs the devices of every due rule, or of every rule when forced. False when a
        /// server's devices could not be read.
        /// </summary>
        public bool SyncAll(bool force)
        {
            bool result = true;
            VNProject assets = _session.Projects.Get(VNProject.ProjTemplate.Assets);
            foreach (ImportRule rule in _rules.Where(r => force || r.IsTimeToRun()))
            {
                try
                {
                    rule.InitializeImport(false);
                    RootDevicesList devices = GetDevices(rule);
                    // A failed fetch makes the result false, but the rule is still finalized and
                    // its run recorded, with no devices processed.
                    result &= devices != null;
                    foreach (JAMFDeviceObject deviceObject in devices?.mobile_devices?.Where(d => d != null) ?? Enumerable.Empty<JAMFDeviceObject>())
                    {
                        JAMFDevice device = new JAMFDevice(assets, rule);
                        // Round-trips the device through JSON to copy its values into a JAMFDevice
                        // that already holds the project and rule; keys that JAMFDevice lacks are
                        // ignored.
                        JsonConvert.PopulateObject(JsonConvert.SerializeObject(deviceObject), device);
                        device.Sync();
                        // TotalProcessed counts every device, whether Sync saved it or not.
                        rule.TotalProcessed++;
                    }
                    rule.FinalizeImport();
                    rule.SetLastRunData();
                }
                catch (Exception ex)
                {
                    MqEventLog.LogError(ex);
                    result = false;
                }
            }
            return result;
        }

        private static RootDevicesList GetDevices(ImportRule rule)
        {
            RestClient client = new RestClient(rule.ServiceURL) { Authenticator = new HttpBasicAuthenticator(rule.ClientID, rule.SecretKey) };
            RestRequest request = new RestRequest(MOBILE_DEVICES_RESOURCE, Method.GET);
            request.AddHeader("Accept", "application/json");
            IRestResponse response = client.Execute(request);
            // A transport failure or a non-success status logs the status code, 0 when no answer
            // came, and returns null.
            if (!response.IsSuccessful)
            {
                rule.Logger.LogInformation("JAMF server " + rule.ServiceURL + " answered " + (int)response.StatusCode + " " + response.ErrorMessage, MqEventLog.EventLogLevel.Error);
                return null;
            }
            // An empty body deserializes to null, which SyncAll treats like a failed fetch.
            return JsonConvert.DeserializeObject<RootDevicesList>(response.Content);
        }
    }
}
