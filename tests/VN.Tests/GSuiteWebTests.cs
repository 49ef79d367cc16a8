/*
 * The first test points the four Google settings at a local server, creates a rule and walks the
 * OAuth consent by following each redirect by hand. It then calls each GSuite action in turn,
 * checking the records, the stored token and where the app redirects. The second test needs no
 * server and checks a refused sign-in, the version and index pages, an unknown integration and a
 * refused consent. WebApp.Send returns the response with its Location, so most steps check the
 * next address the app sends the browser to.
 */
using CyneZo;
using MqCenCore;

using System;
using System.IO;
using System.Linq;
using System.Net;
using Xunit;

namespace VN.Tests
{
    /// <summary>
    /// The GSuite and AuthCallback actions over HTTP, through Google's OAuth consent and the
    /// Directory and Drive APIs of the stand-in server.
    /// </summary>
    public class GSuiteWebTests : InstallationTest
    {
        [Fact]
        public void AfterTheConsentRoundTripTheGoogleActionsReachTheServersData()
        {
            using (StandInServer server = new StandInServer(TestFolder.Data("standin")))
            {
                SetSetting(ConfigurationItemManager.Setting.GoogleAuthorizationURL, server.URL + "o/oauth2/v2/auth");
                SetSetting(ConfigurationItemManager.Setting.GoogleTokenURL, server.URL + "token");
                SetSetting(ConfigurationItemManager.Setting.GoogleDirectoryURL, server.URL);
                // Directory requests go to the server root and Drive requests under drive/v3/, so
                // one data folder answers every Google call.
                SetSetting(ConfigurationItemManager.Setting.GoogleDriveURL, server.URL + "drive/v3/");
                int rule = CreateRule(ImportRule.ImportEntityType.IdentityProvider, ImportRule.SourceSystemType.Google, "", "g-id", "g-secret",
                    new[] { ("Id", UserAccount.DtsFields.ExternalID), ("PrimaryEmail", UserAccount.DtsFields.Email_1) });
                SetValue(rule, ConfigurationItem.DtsFields.TenantID, "my_customer");
                // The OUs to sync, as a semicolon-separated list.
                SetValue(rule, ConfigurationItem.DtsFields.Source_Filter_1, "/Students;/Staff");
                SetValue(rule, ConfigurationItem.DtsFields.SyncUsers, "1");
                SetValue(rule, ConfigurationItem.DtsFields.LostOU, "/Staff");
                _session.DataStore(VNDataStore.DataStoreType.DATASTORE_DTSDB).ExecuteNonQuery("INSERT INTO " + MappedField.MAPPINGS_TABLE + " (nRuleID, tExternalFieldName, nMappedEntity) VALUES ("
                    + rule + ", '/Students', " + (int)MappedEntity.EntityType.OU + ")");
                using (WebApp web = new WebApp())
                {
                    // Without a token the integration answers with Google's consent address.
                    string consent = web.Send("GET", "GSuite/SetupAuthentication/" + rule).Location;
                    Assert.StartsWith(server.URL + "o/oauth2/v2/auth?", consent);
                    Assert.Contains("client_id=g-id", consent);

                    // Follow returns the callback address with its code; that address is on the
                    // web app, so its path after web.URL is sent next.
                    string callback = Follow(consent);
                    string back = web.Send("GET", callback.Substring(web.URL.Length)).Location;
                    Assert.Contains("reent=1&", back);
                    // The path after /connect/ in the returned address is requested to finish the
                    // round trip, which must lead to the success page.
                    Assert.Equal("/connect/Success.html", web.Send("GET", back.Substring(back.IndexOf("/connect/") + "/connect/".Length)).Location);
                    // The token from the exchange is kept in the rule's Configuration field, which
                    // Reset empties again at the end.
                    Assert.Contains("refresh_token", Config.Records.GetRecord(rule).GetFieldValueS(ConfigurationItem.DtsFields.Configuration));

                    web.Send("GET", "GSuite/SyncDevices/" + rule);
                    Assert.Equal(5, Assets.Records.GetIDs(new SQLStatementBuilder()).Length);
                    int device = Find(Assets, Asset.DtsFields.SerialNumber, "CB-3").ID;
                    Assert.Contains("\"Result\":true", web.PostJson("GSuite/UpdateDevicesOU", new { AssetIDs = new[] { device }, OU = "/Staff" }));
                    // The pending action is stored as its enum value in text;
                    // ExecutePendingActions must carry it out and clear the field.
                    Assets.Records.GetRecord(device).UpdateField(Asset.DtsFields.ToDoActions, ((int)Asset.Action.DISABLE_DEVICE).ToString());
                    Assert.Contains("\"Result\":true", web.Get("GSuite/ExecutePendingActions"));
                    Assert.Contains("\"Result\":true", web.Get("GSuite/SyncAll"));
                    DtsRecord moved = Assets.Records.GetRecord(device);
                    Assert.Equal("/Staff", moved.GetFieldValueS(Asset.DtsFields.Organizational_Unit));
                    Assert.Equal("", moved.GetFieldValueS(Asset.DtsFields.ToDoActions));
                    Assert.NotEmpty(Users.Records.GetIDs(new SQLStatementBuilder()));

                    Assert.Contains("\"Result\":true", web.Get("GSuite/SyncOUs/" + rule));
                    Assert.Contains("\"Result\":true", web.Get("GSuite/CountDevices/" + rule));
                    Assert.Contains("\"Result\":true", web.PostJson("GSuite/UpdateDevice", new { ID = device }));
                    Assert.Contains("\"Result\":true", web.PostJson("GSuite/OnLostDevices", new { AssetIDs = new[] { device } }));
                    // These actions answer with a redirect to a progress or index page, and only
                    // that target is checked.
                    Assert.EndsWith("/GSuite/SyncInProgress", web.Send("GET", "GSuite/SyncDevice/" + device).Location);
                    Assert.EndsWith("/GSuite/SyncInProgress", web.Send("GET", "GSuite/ChomeOSDevicesToXML").Location);
                    Assert.EndsWith("/GSuite/IndexAsync", web.Send("GET", "GSuite/SyncUsersInfo?onlyIntegrationRecID=" + rule).Location);

                    string file = Path.Combine(_folder, "report.csv");
                    File.WriteAllText(file, "a,b\n");
                    web.PostJson("GSuite/UploadFile", new { TargetSystem = rule, Source = file, Target = "folder-1" });
                    // The test polls for up to 20 seconds, since the uploaded file may reach the
                    // server's drive folder only after the request returns.
                    Assert.True(System.Threading.SpinWait.SpinUntil(() => Directory.Exists(TestFolder.Data("standin/google/drive"))
                        && Directory.GetFiles(TestFolder.Data("standin/google/drive"), "*report.csv").Any(), 20000));

                    Assert.Contains("\"Result\":true", web.Get("GSuite/Reset?integrationRecID=" + rule));
                    Assert.Equal("", Config.Records.GetRecord(rule).GetFieldValueS(ConfigurationItem.DtsFields.Configuration));
                }
            }
        }

        [Fact]
        public void AGoogleSignInIsRefusedWhenItsTokenCannotBeCheckedFailuresAreReportedAndTheVersionIsShown()
        {
            using (WebApp web = new WebApp())
            {
                var answer = web.Send("POST", "GSuite/LogOn", "credential=not-a-google-token", "application/x-www-form-urlencoded");
                // The credential cannot be checked, so the app sends the browser to logon.asp at
                // the site root; GetLeftPart keeps only scheme, host and port.
                Assert.Equal(new Uri(web.URL).GetLeftPart(UriPartial.Authority) + "/connect/logon.asp", answer.Location);
                Assert.StartsWith("Current Log Level:", web.Get("GSuite/GetVersion"));
                Assert.Contains("Google Workspace", web.Get("GSuite/IndexAsync"));

                // A sync of an integration that is not there fails; a refused consent's error is shown as text.
                Assert.Equal("/connect/GSuite/NotEnabled.htm", web.Send("GET", "GSuite/SyncDevices/999").Location);
                // The description is escaped in the query so its & is not a parameter separator,
                // and the answer is HTML-encoded, hence &amp; in the expected text.
                Assert.Equal("Error: access_denied, Drive & Admin scopes were denied,".Replace("&", "&amp;"),
                    web.Get("AuthCallback/IndexAsync?error=access_denied&error_description=" + Uri.EscapeDataString("Drive & Admin scopes were denied")));
            }
        }

        /// <summary>
        /// The address a consent page sends the browser back to.
        /// </summary>
        private static string Follow(string url)
        {
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);
            // Without auto-redirect the response is the redirect itself, so its Location header
            // can be read rather than followed.
            request.AllowAutoRedirect = false;
            using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
                return response.Headers[HttpResponseHeader.Location];
        }
    }
}
