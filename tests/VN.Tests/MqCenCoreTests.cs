/*
 * Runs MqCensusSessionCore against a test installation, through one session per test class
 * instance. The constructor creates the installation, forces setup and opens a trusted session
 * from the service logon file. Each fact then works through that session's projects, scheduled
 * tasks and settings. xUnit creates a new instance for every fact, so each fact gets its own setup
 * pass and its own session.
 */
using CyneZo;
using MqCenCore;
using MqUtilsNET;

using System;
using System.Collections.Generic;
using System.IO;
using Xunit;

namespace VN.Tests
{
    public class MqCenCoreTests
    {
        /// <summary>
        /// Shared by every fact, and usable only once OpenTrustedSession in the constructor has
        /// succeeded.
        /// </summary>
        private readonly MqCensusSessionCore _session = new MqCensusSessionCore();

        public MqCenCoreTests()
        {
            // The installation is created and setup is forced first, because the logon info file
            // and session file read next are expected to exist only after these two steps.
            TestFolder.CreateInstallation();
            new ApplicationSetup().ForceSetup();
            VNLogonInfoFile logonInfo = new VNLogonInfoFile(VNLogonInfoFile.GetServiceLogonInfoFile());
            // If the session does not open, the constructor fails, and so does every fact, before
            // any of them touches an unopened session.
            Assert.True(_session.OpenTrustedSession(logonInfo.User, logonInfo.CenSessionFile, VNLogonInfoFile.CenSessionKey));
        }

        [Fact]
        public void RecordsAreCreatedReadUpdatedAndDeleted()
        {
            // The Users project is fetched by template; FieldValuesToSave gives the collection
            // that Records.Create consumes.
            VNProject users = _session.Projects.Get(VNProject.ProjTemplate.Users);
            FieldValueCollection values = users.FieldValuesToSave();
            values.Add(UserAccount.DtsFields.UserName, "ann");
            values.Add(UserAccount.DtsFields.State, 2);
            values.Add(UserAccount.DtsFields.Last_Imported_Date, new DateTime(2026, 1, 2, 3, 4, 5));
            // Create returns the new record's id, which is expected to be positive.
            int id = users.Records.Create(values);
            Assert.True(id > 0);

            DtsRecord record = users.Records.GetRecord(id);
            Assert.Equal("ann", record.GetFieldValueS(UserAccount.DtsFields.UserName));
            // The long getter takes the field's ID here, while the other getters take the declared
            // field itself.
            Assert.Equal(2, record.GetFieldValueL(UserAccount.DtsFields.State.ID));
            Assert.Equal(new DateTime(2026, 1, 2, 3, 4, 5), record.GetFieldValueD(UserAccount.DtsFields.Last_Imported_Date));
            // A field that was never set reads back as null rather than as an empty string.
            Assert.Null(record.GetFieldValue(UserAccount.DtsFields.ExternalID));
            // A newly created record starts at revision 1.
            Assert.Equal(1, record.GetRevision());

            Assert.True(record.UpdateField(UserAccount.DtsFields.ExternalID, "x-1"));
            Assert.Equal("x-1", record.GetFieldValueS(UserAccount.DtsFields.ExternalID));
            SQLStatementBuilder sql = new SQLStatementBuilder();
            // Only the record just updated has an ExternalID, so the IsNotNull condition matches
            // exactly that id.
            sql.AddCondition_IsNotNull(UserAccount.DtsFields.ExternalID);
            Assert.Equal(new[] { id }, users.Records.GetIDs(sql));
            // Get takes the builder's Where clause and a column list and returns a table, here
            // with one row.
            Assert.Equal(1, users.Records.Get(sql.Where, new[] { UserAccount.DtsFields.UserName.Name }).Rows.Count);

            List<string> errors = new List<string>();
            // The same error list is passed to both calls; Assert.Single after the second call
            // shows that the first, successful delete added nothing to it.
            Assert.True(users.Records.Delete(new[] { id }, ref errors));
            Assert.Null(users.Records.GetRecord(id));
            // Deleting an id that no longer exists returns false and adds one error entry.
            Assert.False(users.Records.Delete(new[] { id }, ref errors));
            Assert.Single(errors);
        }

        [Fact]
        public void AScheduledTaskIsDueUntilItRunsThenWhenAskedToRunNow()
        {
            VNProject config = _session.Projects.Get(VNProject.ProjTemplate.EmailsMgmnt);
            // A task built on the SWDisc configuration record is due at once, since it has not run
            // yet.
            ScheduledTask task = new ScheduledTask(config, ConfigurationItem.RecordIDs.SWDisc);
            Assert.True(task.IsTimeToRun());

            int runs = 0;
            // ExecuteIfTimeToRun calls the delegate only when the task is due, and records the
            // run.
            task.ExecuteIfTimeToRun(session => { runs++; return true; });
            Assert.Equal(1, runs);

            // A new ScheduledTask rereads the same record, so not being due here shows that the
            // run was stored on the record and not only in the object.
            task = new ScheduledTask(config, ConfigurationItem.RecordIDs.SWDisc);
            Assert.False(task.IsTimeToRun());
            task.ExecuteIfTimeToRun(session => { runs++; return true; });
            Assert.Equal(1, runs);

            // Setting Run_Now makes the task due even though it has just run; FinishRun then
            // clears that state.
            task.DtsRecord.UpdateField(ConfigurationItem.DtsFields.Run_Now, 1);
            Assert.True(task.RunNow);
            Assert.True(task.IsTimeToRun());
            task.FinishRun();
            Assert.False(task.IsTimeToRun());

            // Without an interval the task is disabled and never due.
            task.DtsRecord.UpdateField(ConfigurationItem.DtsFields.Interval, 0);
            task.DtsRecord.UpdateField(ConfigurationItem.DtsFields.Last_Run, null);
            // SetEnabledFromInterval derives Enabled from the interval. With an interval of 0 the
            // task reads No, and it is not due even though Last_Run was cleared.
            task.SetEnabledFromInterval();
            Assert.Equal(YesNo.Values.No, task.Enabled);
            Assert.False(task.IsTimeToRun());
        }

        [Fact]
        public void SettingsAreReadFromTheirConfigurationRecords()
        {
            ConfigurationItemManager.Setting days = ConfigurationItemManager.Setting.Days_since_last_imported_or_updated_for_User_to_be_considered_Not_Seen_Recently;
            // An unset setting reads as an empty string.
            Assert.Equal("", _session.Settings.GetSettingValue(days));
            // Casting the Setting to ConfigurationItem.RecordIDs gives the id of the record that
            // stores its value.
            _session.Settings.GetRecord((ConfigurationItem.RecordIDs)days).UpdateField(ConfigurationItem.DtsFields.Value, "30");
            // The text "30" is parsed to the number 30 by the long getter.
            Assert.Equal(30, _session.Settings.GetSettingValueL(days));

            ConfigurationItemManager.Setting azure = ConfigurationItemManager.Setting.AzureAuthentication;
            // Unset, the yes/no getter gives No; after "Y" is written it gives Yes.
            Assert.Equal(YesNo.Values.No, _session.Settings.GetSettingValueYN(azure));
            _session.Settings.GetRecord((ConfigurationItem.RecordIDs)azure).UpdateField(ConfigurationItem.DtsFields.Value, "Y");
            Assert.Equal(YesNo.Values.Yes, _session.Settings.GetSettingValueYN(azure));
        }

        [Fact]
        public void ASessionDoesNotOpenWithoutItsSessionFile()
        {
            MqCensusSessionCore session = new MqCensusSessionCore();
            // The session file path points into a freshly created, empty folder, so opening fails
            // and IsOpen stays false.
            Assert.False(session.OpenTrustedSession("VNService", Path.Combine(TestFolder.Create(), "missing.session"), VNLogonInfoFile.CenSessionKey));
            Assert.False(session.IsOpen);
        }
    }
}
