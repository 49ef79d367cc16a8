/*
 * Each test seeds its fresh installation's web data store, projects or files, runs one or two
 * passes through Pass, and then reads back the state the pass left. Several tests run Pass twice
 * to show that a step acts once and does not repeat. One test calls a step's method directly after
 * the pass to show that the pass itself left the step undone. Web gives raw SQL access to the web
 * data store, both for seeding rows and for reading them back.
 */
using CyneZo;
using MqCenCore;
using MqUtilsNET;
using VNIntegrations;

using System;
using System.IO;
using System.Linq;
using System.Threading;
using Xunit;

namespace VN.Tests
{
    /// <summary>
    /// The steps of the integration service's pass, each on data given to it, run through
    /// ServiceTasksExecuter.ExecuteAll as the service runs it.
    /// </summary>
    public class IntegrationServiceTests : InstallationTest
    {
        /// <summary>
        /// Runs the whole service pass; most tests check its results as soon as it returns.
        /// </summary>
        private static void Pass() => new ServiceTasksExecuter().ExecuteAll();

        private VNDataStore Web => _session.DataStore(VNDataStore.DataStoreType.DATASTORE_WEB);

        [Fact]
        public void ExpiredWebLogonsAreRemovedAndLiveOnesKept()
        {
            // Three logons for the same user: one expired a day ago, one expiring tomorrow, and
            // one with no expiration. Each expiration is a SQLite date expression that the store
            // evaluates.
            foreach (var (token, expiration) in new[] { ("old", "datetime('now', '-1 day')"), ("live", "datetime('now', '+1 day')"), ("open", "NULL") })
                Web.ExecuteNonQuery("INSERT INTO " + ViewSessionMgr.VIEW_SESSIONS_TABLE + " (tLogonName, tToken, dExpiration) VALUES ('ann', '" + token + "', " + expiration + ")");

            Pass();

            // Sorting the tokens makes the check independent of load order; 'open' surviving shows
            // that a NULL expiration counts as not expired.
            Assert.Equal(new[] { "live", "open" }, new ViewSessionMgr(_session).Load("").Select(s => s.Logon.Token).OrderBy(t => t));
        }

        [Fact]
        public void ARefreshTokenIsExchangedAtTheTokenEndpointAndARefusedOneLeavesTheRecord()
        {
            using (StandInServer server = new StandInServer(TestFolder.Data("standin")))
            {
                // Points the token endpoint at the local test server.
                SetSetting(ConfigurationItemManager.Setting.AzureAuthorityHost, server.URL);
                // The two records differ only in name and refresh token, so the refused exchange
                // comes down to the token 'revoked'.
                int good = Create(Config, (ConfigurationItem.DtsFields.Name, "Mail"), (ConfigurationItem.DtsFields.TenantID, "contoso-tenant"), (ConfigurationItem.DtsFields.MailClientID, "ms-id"),
                    (ConfigurationItem.DtsFields.MailSecret, "ms-secret"), (ConfigurationItem.DtsFields.RefreshToken, "ms-refresh-1"));
                int refused = Create(Config, (ConfigurationItem.DtsFields.Name, "Mail 2"), (ConfigurationItem.DtsFields.TenantID, "contoso-tenant"), (ConfigurationItem.DtsFields.MailClientID, "ms-id"),
                    (ConfigurationItem.DtsFields.MailSecret, "ms-secret"), (ConfigurationItem.DtsFields.RefreshToken, "revoked"));

                Pass();

                DtsRecord record = Config.Records.GetRecord(good);
                string token = record.GetFieldValueS(ConfigurationItem.DtsFields.AccessToken);
                Assert.NotEqual("", token);
                // The written expiration must lie more than 50 minutes past now.
                Assert.True(record.GetFieldValueD(ConfigurationItem.DtsFields.ExpirationDate) > DateTime.Now.AddMinutes(50));
                // The refused record keeps an empty access token, while the other record in the
                // same pass still gets its token.
                Assert.Equal("", Config.Records.GetRecord(refused).GetFieldValueS(ConfigurationItem.DtsFields.AccessToken));

                // A token that is still valid is not asked for again.
                Pass();
                Assert.Equal(token, Config.Records.GetRecord(good).GetFieldValueS(ConfigurationItem.DtsFields.AccessToken));
            }
        }

        [Fact]
        public void SampleDataIsRemovedOnlyWhenItsRemovalIsAskedFor()
        {
            // Two sample records in different projects plus one real asset. The first pass must
            // keep the sample data because removal has not yet been asked for.
            int sampleAsset = Create(Assets, (Asset.DtsFields.Name, "Sample laptop"), (Asset.DtsFields.Sample_Data, (int)YesNo.Values.Yes));
            int sampleUser = Create(Users, (UserAccount.DtsFields.UserName, "sample"), (UserAccount.DtsFields.Sample_Data, (int)YesNo.Values.Yes));
            int realAsset = Create(Assets, (Asset.DtsFields.Name, "Laptop"));

            Pass();
            Assert.NotNull(Assets.Records.GetRecord(sampleAsset));

            // Setting Run_Now on the DELETESAMPLEDATA task record asks for removal on the next
            // pass.
            SetValue((int)ConfigurationItem.RecordIDs.DELETESAMPLEDATA, ConfigurationItem.DtsFields.Run_Now, "1");
            Pass();

            Assert.Null(Assets.Records.GetRecord(sampleAsset));
            Assert.Null(Users.Records.GetRecord(sampleUser));
            Assert.NotNull(Assets.Records.GetRecord(realAsset));
            // The pass clears RunNow once removal is done, so a later pass does not remove again.
            Assert.False(_session.Settings.GetScheduledTask(ConfigurationItem.RecordIDs.DELETESAMPLEDATA).RunNow);
        }

        [Fact]
        public void TheAssetsOfAUserWhoIsNoLongerActiveGoBackToStock()
        {
            // 'imported' is given no state, so it keeps the default state of a new user, and its
            // asset must stay allocated.
            int left = Create(Users, (UserAccount.DtsFields.UserName, "left"), (UserAccount.DtsFields.State, (int)UserAccount.State.Inactive));
            int imported = Create(Users, (UserAccount.DtsFields.UserName, "imported"));
            int returned = Create(Assets, (Asset.DtsFields.Name, "A"), (Asset.DtsFields.Allocated_To_Person, left));
            int kept = Create(Assets, (Asset.DtsFields.Name, "B"), (Asset.DtsFields.Allocated_To_Person, imported));

            Pass();

            // An allocation of 0 means no person, and the returned asset's status becomes InStock.
            Assert.Equal(0, Assets.Records.GetRecord(returned).GetFieldValueL(Asset.DtsFields.Allocated_To_Person));
            Assert.Equal((int)Asset.StatusLifeCycle.InStock, Assets.Records.GetRecord(returned).GetFieldValueL(Asset.DtsFields.Status));
            Assert.Equal(imported, Assets.Records.GetRecord(kept).GetFieldValueL(Asset.DtsFields.Allocated_To_Person));
        }

        [Fact]
        public void APendingWebViewIsGeneratedOnce()
        {
            // One pending view of the assets project; tFields lists field IDs separated by
            // semicolons.
            Web.ExecuteNonQuery("INSERT INTO " + WebViewGenerator.WEB_VIEWS_TABLE + " (nProjectID, tName, tFields, nPending) VALUES (" + Assets.ID + ", 'New asset', '"
                + Asset.DtsFields.Name.ID + ";" + Asset.DtsFields.SerialNumber.ID + "', 1)");

            Pass();

            // The page is named after the view's row ID, which is 1 for the only row in a fresh
            // table.
            string page = File.ReadAllText(Path.Combine(WebViewGenerator.WebViewsFolder(), "1.html"));
            Assert.Contains("<h1>New asset</h1>", page);
            Assert.Contains("name=\"SerialNumber\"", page);
            // nPending is reset to 0, which marks the view as generated.
            Assert.Equal(0L, Web.ExecuteScalar("SELECT nPending FROM " + WebViewGenerator.WEB_VIEWS_TABLE));
        }

        [Fact]
        public void SoftwareDiscoveryIsLaunchedWhenDue()
        {
            // The runs file is deleted first so every line in it comes from this test.
            // ExternalProgram.exe is copied in under the discovery program's name.
            string runs = TestFolder.Program("MqSWDisc.runs");
            File.Delete(runs);
            File.Copy(TestFolder.Program("ExternalProgram.exe"), TestFolder.Program("MqSWDisc.exe"), true);

            // Two passes but one expected run: the second pass must find discovery not yet due
            // again.
            Pass();
            Pass();

            // The launch does not wait for the program, so the test polls up to 10 seconds for the
            // file. It then waits one more second so that a second launch would show before the
            // lines are counted.
            Assert.True(SpinWait.SpinUntil(() => File.Exists(runs), 10000));
            Thread.Sleep(1000);
            Assert.Single(File.ReadAllLines(runs));
            // RunCommand returns false for a program file that does not exist.
            Assert.False(new VNProcess().RunCommand(TestFolder.Program("Missing.exe"), "", false, true));
        }

        [Fact]
        public void UsersNotSeenRecentlyGetTheConfiguredStatusAndUsersSeenRecentlyAreLeftAlone()
        {
            // A user counts as not seen recently after 30 days without an import or update.
            SetSetting(ConfigurationItemManager.Setting.Days_since_last_imported_or_updated_for_User_to_be_considered_Not_Seen_Recently, "30");
            SetValue((int)ConfigurationItem.RecordIDs.Users_Change_Status_To_after_Not_Seen_Recently, ConfigurationItem.DtsFields.Change_the_Status_of_the_User_to, ((int)UserAccount.State.Inactive).ToString());
            // 40 days back is past the 30-day limit, while 2 days back is within it.
            int gone = Create(Users, (UserAccount.DtsFields.UserName, "gone"), (UserAccount.DtsFields.ExternalID, "g"), (UserAccount.DtsFields.State, (int)UserAccount.State.Active),
                (UserAccount.DtsFields.Last_Imported_Date, DateTime.Now.AddDays(-40)));
            int seen = Create(Users, (UserAccount.DtsFields.UserName, "seen"), (UserAccount.DtsFields.ExternalID, "s"), (UserAccount.DtsFields.State, (int)UserAccount.State.Active),
                (UserAccount.DtsFields.Last_Imported_Date, DateTime.Now.AddDays(-2)));
            // 'ps' is as stale as 'gone' but also has ExternalID_PowerSchool set, and it must stay
            // active.
            int powerSchool = Create(Users, (UserAccount.DtsFields.UserName, "ps"), (UserAccount.DtsFields.ExternalID, "p"), (UserAccount.DtsFields.ExternalID_PowerSchool, "p"),
                (UserAccount.DtsFields.State, (int)UserAccount.State.Active), (UserAccount.DtsFields.Last_Imported_Date, DateTime.Now.AddDays(-40)));

            Pass();

            Assert.Equal((int)UserAccount.State.Inactive, Users.Records.GetRecord(gone).GetFieldValueL(UserAccount.DtsFields.State));
            // Besides the status change, the user gets Needs_Attention_Not_Seen_Recently set to 1.
            Assert.Equal(1, Users.Records.GetRecord(gone).GetFieldValueL(UserAccount.DtsFields.Needs_Attention_Not_Seen_Recently));
            Assert.Equal((int)UserAccount.State.Active, Users.Records.GetRecord(seen).GetFieldValueL(UserAccount.DtsFields.State));
            Assert.Equal((int)UserAccount.State.Active, Users.Records.GetRecord(powerSchool).GetFieldValueL(UserAccount.DtsFields.State));
        }

        [Fact]
        public void OrganizationKPIsWaitForAPaidEditionAndCountMembersAndAssets()
        {
            // An organization is a users-project record with the Organization category; the member
            // and the asset point to it by record ID.
            int school = Create(Users, (UserAccount.DtsFields.Name, "North School"), (UserAccount.DtsFields.Category, (int)UserAccount.CategoryEnum.Organization));
            Create(Users, (UserAccount.DtsFields.UserName, "ann"), (UserAccount.DtsFields.Organization, school));
            Create(Assets, (Asset.DtsFields.Name, "A"), (Asset.DtsFields.Organization, school));

            Pass();
            // KPI_Users is still null after the pass, while the direct UpdateKPIs call below fills
            // it.
            Assert.Null(Users.Records.GetRecord(school).GetFieldValue(UserAccount.DtsFields.KPI_Users));

            _session.Organizations.UpdateKPIs();
            // One member and one asset give counts of 1 each.
            Assert.Equal(1, Users.Records.GetRecord(school).GetFieldValueL(UserAccount.DtsFields.KPI_Users));
            Assert.Equal(1, Users.Records.GetRecord(school).GetFieldValueL(UserAccount.DtsFields.KPI_Assets));
        }

        [Fact]
        public void LocationsAreImportedFromTheirFileIntoTheTreeOnce()
        {
            // A header line and two locations that share a country and a city.
            string file = Path.Combine(BRAVOVIOInstallationPaths.ExternalImportsFolder(), VNLocationCollection.IMPORT_FILE);
            File.WriteAllText(file, "Country,City,Location\nUSA,Springfield,North School\nUSA,Springfield,South School\n");

            Pass();

            VNLocation south = _session.Locations.GetByShortName("South School");
            // ResolveFullName(3) joins three levels with ", ", and both schools hang under the
            // same parent.
            Assert.Equal("USA, Springfield, South School", south.ResolveFullName(3));
            Assert.Equal(_session.Locations.GetByShortName("North School").ParentID, south.ParentID);
            // The import removes the file and leaves exactly one Locations_*.bak backup, so a
            // later pass finds no file to import again.
            Assert.False(File.Exists(file));
            Assert.Single(Directory.GetFiles(BRAVOVIOInstallationPaths.ExternalImportsFolder(), "Locations_*.bak"));
        }
    }
}
