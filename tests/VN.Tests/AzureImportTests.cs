/*
 * Each test starts the local HTTPS server on a chosen data folder through Start, runs a full Azure
 * sync and then counts and reads the imported assets and users. Start does all the setup: the
 * sign-in and Graph settings point at the server, the rule maps four user fields and a tenant, and
 * the Staff group is mapped so its members are the users imported.
 */
using CyneZo;
using MqCenCore;
using MqUtilsNET;
using RecordImporter;

using System;
using Xunit;

namespace VN.Tests
{
    /// <summary>
    /// The Entra ID and Intune sync, against the stand-in server's Microsoft sign-in (over https,
    /// as Azure.Identity asks) and Graph.
    /// </summary>
    public class AzureImportTests : InstallationTest
    {
        private StandInServer Start(string dataFolder)
        {
            StandInServer server = new StandInServer(dataFolder, https: true);
            SetSetting(ConfigurationItemManager.Setting.AzureAuthorityHost, server.HttpsURL);
            // Graph calls go to the same server under its v1.0 path, so one data folder answers
            // both sign-in and data requests.
            SetSetting(ConfigurationItemManager.Setting.MicrosoftGraphURL, server.HttpsURL + "v1.0");
            int ruleID = CreateRule(ImportRule.ImportEntityType.IdentityProvider, ImportRule.SourceSystemType.Azure, "", "ms-id", "ms-secret", new[]
            {
                ("Id", UserAccount.DtsFields.ExternalID), ("Mail", UserAccount.DtsFields.Email_1), ("GivenName", UserAccount.DtsFields.First_Name),
                ("Surname", UserAccount.DtsFields.Last_Name)
            });
            SetValue(ruleID, ConfigurationItem.DtsFields.TenantID, "contoso-tenant");
            // The group mapping is inserted as a raw row holding the rule ID, the group name and
            // the group entity type.
            _session.DataStore(VNDataStore.DataStoreType.DATASTORE_DTSDB).ExecuteNonQuery("INSERT INTO " + MappedField.MAPPINGS_TABLE + " (nRuleID, tExternalFieldName, nMappedEntity) VALUES ("
                + ruleID + ", 'Staff', " + (int)MappedEntity.EntityType.Group + ")");
            // The caller owns the server and disposes it with using, which ends it before the
            // assertions read the database.
            return server;
        }

        [Fact]
        public void EntraAndIntuneDevicesOfEveryPageAndTheUsersOfTheMappedGroupAreImported()
        {
            using (Start("standin"))
            {
                Assert.False(new AzureImporter(_session).SyncAll());
            }

            DtsRecord laptop = Find(Assets, Asset.DtsFields.ExternalID, "entra-1");
            Assert.Equal("LAPTOP-1", laptop.GetFieldValueS(Asset.DtsFields.Name));
            Assert.Equal("Dell", laptop.GetFieldValueS(Asset.DtsFields.Manufacturer));
            Assert.Equal("ThinkPad X1", Find(Assets, Asset.DtsFields.ExternalID, "entra-3").GetFieldValueS(Asset.DtsFields.Model));
            DtsRecord ipad = Find(Assets, Asset.DtsFields.SerialNumber, "INT-3");
            Assert.Equal((int)Asset.AssetType.Device_Pad, ipad.GetFieldValueL(Asset.DtsFields.AssetType));
            // Six assets in all, gathered from the Entra and Intune pages together.
            Assert.Equal(6, Assets.Records.GetIDs(new SQLStatementBuilder()).Length);
            DtsRecord ben = Find(Users, UserAccount.DtsFields.ExternalID, "au-2");
            Assert.Equal("ben@contoso.com", ben.GetFieldValueS(UserAccount.DtsFields.Email_1));
            Assert.Equal("Staff", ben.GetFieldValueS(UserAccount.DtsFields.Groups));
            Assert.Equal(3, Users.Records.GetIDs(new SQLStatementBuilder()).Length);
            // The six devices and the group's three members, each of the two pages of members once.
            Assert.Equal(9, ImportRuleCollection.Load(ImportRule.ImportEntityType.IdentityProvider, ImportRule.SourceSystemType.Azure, _session)[0]
                .DtsRecord.GetFieldValueL(ConfigurationItem.DtsFields.Total_Processed2));
        }

        [Fact]
        public void AnIntuneAnswerOf403LeavesTheEntraDevicesImported()
        {
            using (Start("standin-intune403"))
            {
                new AzureImporter(_session).SyncAll();
            }

            // Only the three Entra devices remain; the sync's result is not asserted because its
            // Intune part fails.
            Assert.Equal(3, Assets.Records.GetIDs(new SQLStatementBuilder()).Length);
            Assert.NotNull(Find(Assets, Asset.DtsFields.ExternalID, "entra-2"));
        }
    }
}
