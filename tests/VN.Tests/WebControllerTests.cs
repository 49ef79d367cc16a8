/*
 * Drives the web app's controllers over HTTP against a test installation whose stores are seeded
 * before each WebApp starts. Most tests call SignIn first, which signs in as ann through MSAuth
 * and takes the logon token from the redirect. That token is then passed as VNToken to the actions
 * that depend on a logon, and the same request without it is shown to give a different answer.
 */
using CyneZo;
using MqCenCore;

using System;
using System.IO;
using System.Net;
using System.Web;
using Xunit;

namespace VN.Tests
{
    /// <summary>
    /// The web app's actions over HTTP, on the app started as the README says.
    /// </summary>
    public class WebControllerTests : InstallationTest
    {
        /// <summary>
        /// Read on every access through the shared session; tests use it to insert web-view and
        /// icon rows before the app is started.
        /// </summary>
        private VNDataStore Web => _session.DataStore(VNDataStore.DataStoreType.DATASTORE_WEB);

        /// <summary>
        /// Signs ann in through the sign-in stand-in and MSAuth/GetIdentity; the product's logon
        /// token comes back in the address of the logon page.
        /// </summary>
        internal static string SignIn(WebApp web)
        {
            var landing = web.Send("GET", "MSAuth/GetIdentity", user: "ann");
            Assert.Equal(HttpStatusCode.Redirect, landing.Status);
            // The redirect must point at the same host and port as the running app, so the token
            // is read from a full absolute address.
            Assert.StartsWith(new Uri(web.URL).GetLeftPart(UriPartial.Authority) + "/connect/logon.asp?VNToken=", landing.Location);
            return HttpUtility.ParseQueryString(new Uri(landing.Location).Query)[SecurityToken.TOKEN_NAME];
        }

        [Fact]
        public void MSAuthSignsInThroughTheSignInServiceAndVNSFindsARecordByItsURLForThatLogonOnly()
        {
            // The asset name has no scheme; the lookup below matches it against an https address
            // on the same host with a different page.
            int customer = Create(Assets, (Asset.DtsFields.Name, "cust.example.com/connect"));
            using (WebApp web = new WebApp())
            {
                Assert.Equal("False", web.Get("MSAuth/IsAuthenticated"));
                Assert.Equal(HttpStatusCode.Unauthorized, web.Send("GET", "MSAuth/GetUser").Status);
                Assert.Equal("True", web.Get("MSAuth/IsAuthenticated", "ann"));
                Assert.Equal("ann", web.Get("MSAuth/GetUser", "ann"));
                string token = SignIn(web);

                var match = new { value = "https://cust.example.com/logon.asp", fieldGID = Asset.DtsFields.Name.GID };
                Assert.Equal(customer.ToString(), web.PostJson("VNS/GetDTSRecordID?VNToken=" + token, match));
                // The same body without a VNToken gives "0", so the match holds only for the
                // signed-in logon.
                Assert.Equal("0", web.PostJson("VNS/GetDTSRecordID", match));
                Assert.Equal("https://cust.example.com/connect", web.Get("VNS/ProcessURL?url=cust.example.com&option=4"));
                // Option 6 with an unknown host ends in a 500 rather than an empty answer.
                Assert.Equal(HttpStatusCode.InternalServerError, web.Send("GET", "VNS/ProcessURL?url=x&option=6").Status);
            }
        }

        [Fact]
        public void URLDispatcherOpensAViewInTheLogonsNextVirtualDirectoryOnceAndSendsOthersToTheLogonPage()
        {
            // Registers one web view, "Laptops", for the Assets project; it gets ID 1 in the page
            // address below.
            Web.ExecuteNonQuery("INSERT INTO " + WebViewGenerator.WEB_VIEWS_TABLE + " (nProjectID, tName) VALUES (" + Assets.ID + ", 'Laptops')");
            using (WebApp web = new WebApp())
            {
                string token = SignIn(web);
                string host = new Uri(web.URL).GetLeftPart(UriPartial.Authority);

                // The first open goes to virtual directory connect1, with the view ID as the page
                // and the remaining query (Sort=Name) kept; the Index action routes the same way.
                Assert.Equal(host + "/connect1/WebViews/1.html?Sort=Name", web.Send("GET", "URLDispatcher?View=Laptops&Sort=Name&VNToken=" + token).Location);
                Assert.Equal(host + "/connect1/WebViews/1.html?Sort=Name", web.Send("GET", "URLDispatcher/Index?View=Laptops&Sort=Name&VNToken=" + token).Location);
                // After those opens, ann's next virtual directory is connect2.
                Assert.Equal("connect2", web.Get("URLDispatcher/GetNextVD?username=ann&VNToken=" + token));
                // Phones has no web-view row, so the request goes to the logon page with UD=1 and
                // the view and token carried over.
                Assert.Equal("/connect/logon.asp?UD=1&View=Phones&VNToken=" + token, web.Send("GET", "URLDispatcher?View=Phones&VNToken=" + token).Location);
            }
        }

        [Fact]
        public void TheSettingsReadAtStartGiveTheLocaleOfTheResourcesAndWhetherAzureSignInIsOn()
        {
            // Both settings are written before the WebApp starts because the app reads them at
            // start; the locale "EN_GB" comes out as "en-GB" in the resource path.
            SetSetting(ConfigurationItemManager.Setting.DefaultLocale, "EN_GB");
            SetSetting(ConfigurationItemManager.Setting.AzureAuthentication, "1");
            using (WebApp web = new WebApp())
            {
                Assert.Equal("/connect/assets/localization/en-GB/Resourcesv.en-GB.js", web.Send("GET", "ViewUI/GetResources?view=assets").Location);
                Assert.Equal("True", web.Get("MSAuth/IsEnabled"));
            }
        }

        [Fact]
        public void ViewIconsComeFromTheRecordTheViewOrTheDefaultIcon()
        {
            string file = Path.Combine(_folder, "laptop.png");
            File.WriteAllBytes(file, new byte[] { 137, 80, 78, 71 });
            // Seeds project 2: view 7 has a default icon (nRecordID 0) in a local file (nPathType
            // 1), record 5 of view 7 has its own address (nPathType 0), and view 10's default
            // names a file that is never written.
            Web.ExecuteNonQuery("INSERT INTO " + DisplayPic.ICONS_TABLE + " (nProjectID, nViewID, nRecordID, tPath, nPathType) VALUES (2, 7, 0, '" + file + "', 1), (2, 7, 5, 'http://icons.example/5.png', 0), (2, 10, 0, '"
                + Path.Combine(_folder, "gone.png") + "', 1)");
            using (WebApp web = new WebApp())
            {
                string token = SignIn(web);
                Assert.Contains("\"Result\":true", web.Get("ViewIcon/Preload"));
                // Only record 5 has an icon of its own, so the list is just "5".
                Assert.Equal("5", web.Get("ViewIcon/GetIconRecs?project=2"));
                // A local file is served as content: its four bytes come back.
                Assert.Equal(4, web.Get("ViewIcon/GetStaticImage?project=2&View=7").Length);
                // With no row for project 3, and with view 10's missing file, the app redirects to
                // the default icon.
                Assert.Equal("/connect/theme/images/images/sliconrec.png", web.Send("GET", "ViewIcon/GetStaticImage?project=3&View=8").Location);
                Assert.Equal("/connect/theme/images/images/sliconrec.png", web.Send("GET", "ViewIcon/GetStaticImage?project=2&View=10").Location);
                Assert.Equal("http://icons.example/5.png", web.Send("GET", "ViewIcon/GetImage/5?project=2&View=7").Location);
                // Record 6 of view 9 has no icon and view 9 no default, so it also falls back to
                // the default icon.
                Assert.Equal("/connect/theme/images/images/sliconrec.png", web.Send("GET", "ViewIcon/GetImageNoCache/6?project=2&View=9&VNToken=" + token).Location);
                Assert.Contains("\"Result\":true", web.Get("ViewIcon/Update/5?project=2"));
            }
        }

        [Fact]
        public void VNChoicesListsAFieldsChoicesForALogonAndTranslatesBetweenIDAndName()
        {
            using (WebApp web = new WebApp())
            {
                string token = SignIn(web);
                string field = "&VNToken=" + token + "&Proj=" + Assets.ID + "&FID=" + Asset.DtsFields.AssetType.ID;
                Assert.Equal("SELECT nID, tName FROM tblAssetTypes", web.Get("VNChoices/GetSQL?" + field).Trim());
                // With no token and an unknown project and field, GetSQL answers with an empty
                // body.
                Assert.Equal("", web.Get("VNChoices/GetSQL?Proj=2&FID=4"));
                Assert.Contains("{\"ID\":2,\"Name\":\"Device_Pad\"}", web.Get("VNChoices/GetValues?" + field));
                // The simple form returns the raw rows under "Table", starting with ID 1.
                Assert.StartsWith("{\"Table\":[{\"nID\":1,\"tName\":\"Device_Desktop\"}", web.Get("VNChoices/GetValues_Simple?" + field));
                string choice = "VNChoices/{0}?VNToken=" + token + "&ProjID=" + Assets.ID + "&FieldID=" + Asset.DtsFields.AssetType.ID;
                // GetChoiceID and GetChoiceName map between ID and name in both directions for the
                // same field: Device_Pad is 2 and 1 is Device_Desktop.
                Assert.Equal("2", web.Get(string.Format(choice, "GetChoiceID") + "&ChoiceName=Device_Pad"));
                Assert.Equal("Device_Desktop", web.Get(string.Format(choice, "GetChoiceName") + "&ChoiceID=1"));
            }
        }

        [Fact]
        public void MSAuthExchangesAMailSignInCodeAndRefreshesItAndSetsUpGraphAccessAgainstTheSignInServer()
        {
            // The server built from the "standin" test data answers over https and becomes the
            // authority host below.
            using (StandInServer server = new StandInServer(TestFolder.Data("standin"), https: true))
            using (WebApp web = new WebApp())
            {
                // SyncAll needs a signed-in user: anonymous gets 401, while ann gets a result.
                Assert.Equal(HttpStatusCode.Unauthorized, web.Send("GET", "MSAuth/SyncAll").Status);
                Assert.Contains("\"Result\":true", web.Get("MSAuth/SyncAll", "ann"));
                Assert.Contains("\"Message\":\"Sync Done\"", web.Get("MSAuth/Sync", "ann"));
                // Setting the authority host to the local server sends the consent and token
                // requests below to it.
                SetSetting(ConfigurationItemManager.Setting.AzureAuthorityHost, server.HttpsURL);
                // Creates an identity-provider import rule whose ID is used below as the mail
                // record and as the route value.
                int mail = CreateRule(ImportRule.ImportEntityType.IdentityProvider, ImportRule.SourceSystemType.Azure, "", "ms-id", "ms-secret");
                SetValue(mail, ConfigurationItem.DtsFields.TenantID, "contoso-tenant");
                SetValue(mail, ConfigurationItem.DtsFields.MailClientID, "ms-id");
                SetValue(mail, ConfigurationItem.DtsFields.MailSecret, "ms-secret");

                // The consent redirect carries the tenant, the client ID and a generated state.
                string consent = web.Send("GET", "MSAuth/Mail/" + mail).Location;
                Assert.StartsWith(server.HttpsURL + "contoso-tenant/oauth2/v2.0//authorize?client_id=ms-id&", consent);
                // The state is accepted only together with an MSAuthState cookie that holds the
                // same value.
                string state = HttpUtility.ParseQueryString(new Uri(consent).Query)["state"], browser = "MSAuthState=" + state;
                // A wrong code is refused even when the state and cookie match.
                Assert.Equal("/connect/AzureAD/NotEnabled.htm", web.Send("GET", "MSAuth/Mail_step2?code=wrong&state=" + state, cookie: browser).Location);
                // A state that the browser was not given is refused.
                Assert.Equal("/connect/AzureAD/NotEnabled.htm", web.Send("GET", "MSAuth/Mail_step2?code=ms-code-1&state=" + mail).Location);
                // The right code with a matching state and cookie stores both an access token and
                // a refresh token on the rule's record.
                Assert.Equal("/connect/Success.html", web.Send("GET", "MSAuth/Mail_step2?code=ms-code-1&state=" + state, cookie: browser).Location);
                DtsRecord record = Config.Records.GetRecord(mail);
                Assert.NotEqual("", record.GetFieldValueS(ConfigurationItem.DtsFields.AccessToken));
                Assert.NotEqual("", record.GetFieldValueS(ConfigurationItem.DtsFields.RefreshToken));

                // SetupAuthentication on the same rule fills its Configuration field.
                Assert.Equal("/connect/Success.html", web.Send("GET", "MSAuth/SetupAuthentication/" + mail).Location);
                Assert.NotEqual("", Config.Records.GetRecord(mail).GetFieldValueS(ConfigurationItem.DtsFields.Configuration));
            }
        }
    }
}
