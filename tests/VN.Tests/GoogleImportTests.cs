/*
 * Calls GoogleConnector, GoogleGroup and GoogleUserImporter directly, with a DirectoryService
 * aimed at a local server instead of going through the web app. xUnit makes a new instance per
 * test, so each test gets a fresh rule filtered to /Students and /Staff, a server on the standin
 * data and a client built on it. Dispose stops whichever server is current. Asset finds a record
 * by serial number and Device asks the server for that device, so assertions can compare the
 * stored record with what Google holds.
 */
using CyneZo;
using Google.Apis.Admin.Directory.directory_v1;
using Google.Apis.Admin.Directory.directory_v1.Data;
using Google.Apis.Auth.OAuth2;
using Google.Apis.Services;
using MqCenCore;
using RecordImporter;

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Xunit;

namespace VN.Tests
{
    /// <summary>
    /// The Google Workspace jobs, against the stand-in server's Directory API.
    /// </summary>
    public class GoogleImportTests : InstallationTest, IDisposable
    {
        /// <summary>
        /// Not readonly because the faults test replaces both the server and the client; the
        /// initializer runs before the constructor body, so the server exists when Directory is
        /// called.
        /// </summary>
        private StandInServer _server = new StandInServer("standin");
        private DirectoryService _directory;
        private readonly int _ruleID;

        public GoogleImportTests()
        {
            // Dotted source names read nested properties, such as the given name inside Name.
            _ruleID = CreateRule(ImportRule.ImportEntityType.IdentityProvider, ImportRule.SourceSystemType.Google, mappings: new[]
            {
                ("Id", UserAccount.DtsFields.ExternalID), ("PrimaryEmail", UserAccount.DtsFields.Email_1),
                ("Name.GivenName", UserAccount.DtsFields.First_Name), ("Name.FamilyName", UserAccount.DtsFields.Last_Name)
            });
            SetValue(_ruleID, ConfigurationItem.DtsFields.TenantID, "my_customer");
            SetValue(_ruleID, ConfigurationItem.DtsFields.Source_Filter_1, "/Students;/Staff");
            _directory = Directory(_server);
        }

        /// <summary>
        /// Disposes only the current server; a server that is replaced is disposed where it is
        /// replaced.
        /// </summary>
        public void Dispose() => _server.Dispose();

        /// <summary>
        /// A Directory client of the server, signed in with the tests' service account.
        /// </summary>
        private static DirectoryService Directory(StandInServer server)
        {
            // The TOKEN_URI text in the account file is replaced by the server's token address, so
            // the credential gets its token from the local server.
            string account = File.ReadAllText(TestFolder.Data("google-service-account.json")).Replace("TOKEN_URI", server.URL + "token");
            GoogleCredential credential = GoogleCredential.FromJson(account).CreateScoped("https://www.googleapis.com/auth/admin.directory.device.chromeos");
            // BaseUri sends every Directory request to the server's root.
            return new DirectoryService(new BaseClientService.Initializer { HttpClientInitializer = credential, BaseUri = server.URL, ApplicationName = "VN tests" });
        }

        /// <summary>
        /// Built anew on each call with the rule read again, so a setting changed after an earlier
        /// connector was made is seen.
        /// </summary>
        private GoogleConnector Connector() => new GoogleConnector(ImportRuleCollection.Get(_ruleID, _session), _directory);

        /// <summary>
        /// The Asset type is written as MqCenCore.Asset throughout, since this method's name hides
        /// the type inside the class.
        /// </summary>
        private DtsRecord Asset(string serialNumber) => Find(Assets, MqCenCore.Asset.DtsFields.SerialNumber, serialNumber);

        /// <summary>
        /// doNotTryAgain is discarded; a device that is not found comes back null.
        /// </summary>
        private ChromeOsDevice Device(string serialNumber) => Connector().GetDeviceDetailsFromGoogle(serialNumber, out bool doNotTryAgain);

        [Fact]
        public void TheDevicesOfTheRulesOUsAreImportedPageByPageAndAKnownSerialNumberIsLinked()
        {
            // A record with CB-1 exists before the sync, so that device is linked to it rather
            // than added: five records make four added and one synchronized.
            int known = Create(Assets, (MqCenCore.Asset.DtsFields.SerialNumber, "CB-1"), (MqCenCore.Asset.DtsFields.AssetType, (int)MqCenCore.Asset.AssetType.Device_Desktop));
            GoogleConnector connector = Connector();

            connector.SyncDevices(new ImportProcessParameters());

            Assert.Equal(5, Assets.Records.GetIDs(new SQLStatementBuilder()).Length);
            Assert.Equal("dev-1", Assets.Records.GetRecord(known).GetFieldValueS(MqCenCore.Asset.DtsFields.ExternalID));
            Assert.Equal("Cart 1", Assets.Records.GetRecord(known).GetFieldValueS(MqCenCore.Asset.DtsFields.Name));
            ChoiceTable ous = Assets.Fields.GetField(MqCenCore.Asset.DtsFields.Organizational_Unit).ChoiceValues;
            // The OU is stored as a choice ID, not as its path.
            Assert.Equal(ous.GetID("/Students/Grade4"), Asset("CB-3").GetFieldValueL(MqCenCore.Asset.DtsFields.Organizational_Unit));
            Assert.Equal(4, connector.ImportRule.TotalAdded);
            Assert.Equal(1, connector.ImportRule.TotalSynchronized);

            List<string> staff = new List<string>();
            // Each device in the OU is passed with the parameter array, here holding "!", in the
            // order the server lists them.
            connector.ExecuteForEachDeviceInOU("/Staff", (device, parameter) => staff.Add(device.Device.SerialNumber + parameter[0]), "!");
            Assert.Equal(new[] { "CB-4!", "CB-5!" }, staff);
        }

        [Fact]
        public void PendingActionsAreCarriedOutInGoogleAndCleared()
        {
            // A full batch of actions that fail comes first; the others are still carried out.
            for (int i = 0; i < 20; i++)
                Create(Assets, (MqCenCore.Asset.DtsFields.SerialNumber, "X-" + i), (MqCenCore.Asset.DtsFields.IntegrationSource, _ruleID), (MqCenCore.Asset.DtsFields.ToDoActions, "FLY_TO_THE_MOON"));
            // The actions set below are written as an upper-case name, a lower-case name and a
            // number, and all three forms must be accepted.
            GoogleConnector connector = Connector();
            connector.SyncDevices(new ImportProcessParameters());
            Asset("CB-1").UpdateField(MqCenCore.Asset.DtsFields.ToDoActions, "RETIRE_DEVICE");
            Asset("CB-2").UpdateField(MqCenCore.Asset.DtsFields.ToDoActions, "disable_device");
            Asset("CB-3").UpdateField(MqCenCore.Asset.DtsFields.ToDoActions, ((int)MqCenCore.Asset.Action.CMD_REBOOT_DEVICE).ToString());

            Assert.True(connector.ActionExecuter.ExecutePendingActions());

            // Retire deprovisions and disable disables; the reboot changes no status, so only its
            // cleared field is checked.
            Assert.Equal("DEPROVISIONED", Device("CB-1").Status);
            Assert.Equal("DISABLED", Device("CB-2").Status);
            foreach (string serialNumber in new[] { "CB-1", "CB-2", "CB-3" })
                Assert.Null(Asset(serialNumber).GetFieldValue(MqCenCore.Asset.DtsFields.ToDoActions));

            // values gathers field changes for saving; an unknown action fails and must add none.
            FieldValueCollection values = Assets.FieldValuesToSave();
            Assert.False(connector.ActionExecuter.Execute(new AssetBase(Asset("CB-4"), MqCenCore.Asset.DtsFields.ExternalID), "FLY_TO_THE_MOON", values));
            Assert.Equal(0, values.Count);
            // This overload takes the action as an enum; enabling returns the device to ACTIVE.
            Assert.True(connector.ActionExecuter.Execute(new AssetBase(Asset("CB-2"), MqCenCore.Asset.DtsFields.ExternalID), MqCenCore.Asset.Action.ENABLE_DEVICE, values));
            Assert.Equal("ACTIVE", Device("CB-2").Status);
        }

        [Fact]
        public void OUsAndAnnotationsArePushedToGoogleAndLostDevicesAreDisabledOrMoved()
        {
            GoogleConnector connector = Connector();
            connector.SyncDevices(new ImportProcessParameters());

            Assert.True(connector.UpdateOUOfDeviceInGoogle("dev-2", "/Staff"));
            Assert.Equal("/Staff", Device("CB-2").OrgUnitPath);
            // OU IDs come back with the id: prefix.
            Assert.Equal("id:ou-staff", connector.GetOUID("/Staff"));
            // B-2 is only the end of CB-2, so the lookup must match a whole serial number.
            Assert.Null(Device("B-2"));
            Asset("CB-3").UpdateField(MqCenCore.Asset.DtsFields.Organizational_Unit, "/Staff");
            // Pushes the OU held in each record, such as the /Staff just set on CB-3.
            connector.UpdateOUOfDevicesInGoogle();
            Assert.Equal("/Staff", Device("CB-3").OrgUnitPath);
            Asset("CB-4").UpdateField(MqCenCore.Asset.DtsFields.AssetTag, "TAG-4");
            Assert.True(connector.UpdateDeviceInGoogle(Asset("CB-4"), false, true));
            // The asset tag is written to the device's annotated asset ID.
            Assert.Equal("TAG-4", Device("CB-4").AnnotatedAssetId);

            Asset("CB-5").UpdateField(MqCenCore.Asset.DtsFields.Status, (int)MqCenCore.Asset.AssetStatus.Lost);
            // With no lost OU set, the lost device is disabled.
            Assert.True(connector.OnLostAllDevices(DateTime.Today));
            Assert.Equal("DISABLED", Device("CB-5").Status);
            SetValue(_ruleID, ConfigurationItem.DtsFields.LostOU, "/Lost");
            // A new connector sees the /Lost setting; the device is then moved instead of
            // disabled, and the record takes the new OU.
            Connector().OnLostDevices(new[] { Asset("CB-1").ID });
            Assert.Equal("/Lost", Asset("CB-1").GetFieldValueS(MqCenCore.Asset.DtsFields.Organizational_Unit));
            Assert.Equal("ACTIVE", Device("CB-1").Status);
        }

        [Fact]
        public void UnlinkedAssetsAreReconciledUnseenOnesVerifiedAndChangedOnesPushed()
        {
            int unlinked = Create(Assets, (MqCenCore.Asset.DtsFields.SerialNumber, "CB-2"), (MqCenCore.Asset.DtsFields.AssetType, (int)MqCenCore.Asset.AssetType.Device_Desktop));
            GoogleConnector connector = Connector();

            // Besides linking the unlinked record to dev-2 by its serial number, the reconcile
            // brings the total to five records.
            connector.ReconcileGoogleDevicesWithVZAssets();
            Assert.Equal("dev-2", Assets.Records.GetRecord(unlinked).GetFieldValueS(MqCenCore.Asset.DtsFields.ExternalID));
            Assert.Equal(5, Assets.Records.GetIDs(new SQLStatementBuilder()).Length);

            Asset("CB-1").UpdateField(MqCenCore.Asset.DtsFields.Last_Imported_Date, DateTime.Today.AddDays(-10));
            // Ten days unseen and not on the server: CB-99 must be flagged as not seen recently,
            // while CB-1 is found there and its date refreshed.
            int gone = Create(Assets, (MqCenCore.Asset.DtsFields.SerialNumber, "CB-99"), (MqCenCore.Asset.DtsFields.IntegrationSource, _ruleID),
                (MqCenCore.Asset.DtsFields.State, (int)MqCenCore.Asset.State.Active), (MqCenCore.Asset.DtsFields.Last_Imported_Date, DateTime.Today.AddDays(-10)));
            // A hundred assets missing in Google keep coming back; the verification still ends.
            for (int i = 0; i < 99; i++)
                Create(Assets, (MqCenCore.Asset.DtsFields.SerialNumber, "GONE-" + i), (MqCenCore.Asset.DtsFields.IntegrationSource, _ruleID),
                    (MqCenCore.Asset.DtsFields.State, (int)MqCenCore.Asset.State.Active), (MqCenCore.Asset.DtsFields.Last_Imported_Date, DateTime.Today.AddDays(-10)));
            // One hundred such assets in all; Wait returns false after 60 seconds, so a
            // verification that never ends fails the test instead of hanging it.
            Assert.True(System.Threading.Tasks.Task.Run(() => connector.VerifyIfNotSyncedAssetsExistInGoogle()).Wait(60000));
            Assert.True(Asset("CB-1").GetFieldValueD(MqCenCore.Asset.DtsFields.Last_Imported_Date) > DateTime.Today.AddDays(-1));
            Assert.Equal((int)Util.ChoiceValues.NeedsAttention_NotSeenRecently.Not_Seen_Recently, Assets.Records.GetRecord(gone).GetFieldValueL(MqCenCore.Asset.DtsFields.NeedsAttention_NotSeenRecently));
            Assert.NotEmpty(GoogleConnector.CheckAssetSyncIsHealthy(_session));

            // Five devices are counted, and the end of the count is written to the rule's
            // Import_Log.
            Assert.Equal(5, connector.CountDevices());
            Assert.Contains("Finished counting devices", Config.Records.GetRecord(_ruleID).GetFieldValueS(ConfigurationItem.DtsFields.Import_Log));
            // With custom fields in ISYNC mode, a tag changed in the record is pushed by
            // UpdateDevicesInGoogle.
            SetValue(_ruleID, ConfigurationItem.DtsFields.SyncCustomFields, ((int)ConfigurationItem.SyncCustomField.Mode.ISYNC).ToString());
            Asset("CB-5").UpdateField(MqCenCore.Asset.DtsFields.AssetTag, "TAG-5");
            Connector().UpdateDevicesInGoogle(false, DateTime.Today);
            Assert.Equal("TAG-5", Device("CB-5").AnnotatedAssetId);
        }

        [Fact]
        public void TheUsersOfTheMappedOUAndOfTheNestedGroupsAreImportedAndLookedUp()
        {
            // One INSERT adds two mappings: the /Students OU and the Teachers group.
            _session.DataStore(VNDataStore.DataStoreType.DATASTORE_DTSDB).ExecuteNonQuery("INSERT INTO " + MappedField.MAPPINGS_TABLE + " (nRuleID, tExternalFieldName, nMappedEntity) VALUES ("
                + _ruleID + ", '/Students', " + (int)MappedEntity.EntityType.OU + "), (" + _ruleID + ", 'Teachers', " + (int)MappedEntity.EntityType.Group + ")");
            SetValue(_ruleID, ConfigurationItem.DtsFields.SyncUsers, "1");
            ImportRule rule = ImportRuleCollection.Get(_ruleID, _session);
            // GetAllMemberUsers gathers the emails of the group and its nested groups, sorted here
            // so the check does not depend on their order.
            Assert.Equal(new[] { "bob@springfield.edu", "cy@springfield.edu" }, new GoogleGroup("Teachers", _directory, rule).GetAllMemberUsers().OrderBy(e => e));

            new GoogleUserImporter(_directory, _session, rule).Sync(new ImportProcessParameters());

            Assert.Equal("Lee", Find(Users, UserAccount.DtsFields.Email_1, "ann@springfield.edu").GetFieldValueS(UserAccount.DtsFields.Last_Name));
            Assert.Equal("gu-3", Find(Users, UserAccount.DtsFields.Email_1, "cy@springfield.edu").GetFieldValueS(UserAccount.DtsFields.ExternalID));
            // Three users in all, from the mapped OU and the mapped group.
            Assert.Equal(3, Users.Records.GetIDs(new SQLStatementBuilder()).Length);

            GoogleConnector connector = Connector();
            Assert.Contains("bob@springfield.edu", connector.GetUserDetailsFromGoogle("bob@springfield.edu"));
            Assert.Contains("cy@springfield.edu", connector.GetUsersInOUandChildOUs("/Staff", false));
            connector.ReconcileUsersFromOUsAndChildren();
            Assert.Equal("gu-2", Find(Users, UserAccount.DtsFields.Email_1, "bob@springfield.edu").GetFieldValueS(UserAccount.DtsFields.ExternalID));
            // After SuspendUser, the user's details read back from the server show the suspended
            // flag.
            Assert.True(connector.SuspendUser(new UserAccount(_session, Find(Users, UserAccount.DtsFields.Email_1, "ann@springfield.edu").ID)));
            Assert.Contains("\"suspended\": true", connector.GetUserDetailsFromGoogle("ann@springfield.edu"));
            // LoadOrganization fills the rule's Organization, whose name comes from the server.
            connector.LoadOrganization();
            Assert.Equal("Springfield Schools", connector.ImportRule.Organization.Name);
        }

        [Fact]
        public void AQuotaErrorIsRetriedAndARevokedTokenStopsTheRequests()
        {
            // The constructor's server is disposed first, and the client is rebuilt against the
            // faults server.
            _server.Dispose();
            _server = new StandInServer("standin-faults");
            _directory = Directory(_server);
            ImportRule rule = ImportRuleCollection.Get(_ruleID, _session);

            UsersResource.ListRequest users = _directory.Users.List();
            users.Customer = "my_customer";
            // A quota error is answered first; the request is retried and returns two users, and
            // doNotTryAgain stays false.
            Assert.Equal(2, GoogleConnector.ExecuteRequest(users, rule, out bool doNotTryAgain).UsersValue.Count);
            Assert.False(doNotTryAgain);

            // After a revoked token the lookup returns null and sets doNotTryAgain, telling the
            // caller to stop.
            Assert.Null(Connector().GetDeviceDetailsFromGoogle("CB-1", out doNotTryAgain));
            Assert.True(doNotTryAgain);
        }
    }
}
