/*
 * Runs the server-backed connectors, PowerSchoolConnector, OneRosterConnector and JAMFImporter,
 * against a local HTTP server that each test class instance starts. Each test creates an import
 * rule that points at _server.URL and carries client credentials and field mappings, then runs a
 * connector. It then checks the records made, the locations and organizations resolved, the log,
 * and whether the rule is still due. xUnit calls Dispose after each fact, which shuts the server
 * down.
 */
using CyneZo;
using MqCenCore;
using MqUtilsNET;
using RecordImporter;

using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using Xunit;

namespace VN.Tests
{
    /// <summary>
    /// The imports from PowerSchool, OneRoster and JAMF, against the stand-in server.
    /// </summary>
    public class ServerImportTests : InstallationTest, IDisposable
    {
        /// <summary>
        /// The name passed to the server selects the set of responses it serves; another test
        /// starts a second server with a different set.
        /// </summary>
        private readonly StandInServer _server = new StandInServer("standin");

        public void Dispose() => _server.Dispose();

        /// <summary>
        /// Sets the PowerSchool configuration record to import Students and Staff, then creates a
        /// users rule with the given secret, so a test can pass a wrong one. Student and teacher
        /// user names both map to UserName, and two e-mail paths map to Email_1, because the two
        /// kinds of records carry them differently; the extension nickname maps to Name.
        /// </summary>
        private int PowerSchoolRule(string secret = "ps-secret")
        {
            SetValue((int)ConfigurationItem.RecordIDs.PowerSchool, ConfigurationItem.DtsFields.TypesToImport_PowerSchool, "Students;Staff");
            return CreateRule(ImportRule.ImportEntityType.USERS, ImportRule.SourceSystemType.POWERSCHOOL, _server.URL, "ps-id", secret, new[]
            {
                ("id", UserAccount.DtsFields.ExternalID_PowerSchool), ("student_username", UserAccount.DtsFields.UserName),
                ("teacher_username", UserAccount.DtsFields.UserName), ("name.first_name", UserAccount.DtsFields.First_Name),
                ("name.last_name", UserAccount.DtsFields.Last_Name), ("contact_info.email", UserAccount.DtsFields.Email_1),
                ("emails.work_email", UserAccount.DtsFields.Email_1), ("school_enrollment.school_id", UserAccount.DtsFields.Location),
                ("EXT.u_students_extension.nickname", UserAccount.DtsFields.Name)
            });
        }

        [Fact]
        public void PowerSchoolStaffAndActiveStudentsWithAnEmailAreImportedIntoTheirSchoolsAndDistrict()
        {
            // Lisa's account has no user name: the second group, her e-mail, finds it.
            SetSetting(ConfigurationItemManager.Setting.CompareUserFields_Import, "[UserName];[Email_1]");
            // An existing record with only an e-mail and a placeholder first name, for the second
            // comparison group to find.
            int lisa = Create(Users, (UserAccount.DtsFields.Email_1, "lisa@springfield.edu"), (UserAccount.DtsFields.First_Name, "L."));
            int ruleID = PowerSchoolRule();

            new PowerSchoolConnector().ImportUsers(_session);

            VNLocation north = _session.Locations.FirstWithAnyKey("North High");
            // The school is placed three levels deep, so ResolveFullName(3) joins country, city
            // and school.
            Assert.Equal("USA, Springfield, North High", north.ResolveFullName(3));
            // The district becomes an organization found by its PowerSchool external ID.
            int district = new OrganizationCollection(_session).FindWithExternalID_Powerschool("district-uuid-1").ID;
            DtsRecord bart = Find(Users, UserAccount.DtsFields.ExternalID_PowerSchool, "s11");
            Assert.Equal("bart", bart.GetFieldValueS(UserAccount.DtsFields.UserName));
            // The nickname from the students extension fills Name.
            Assert.Equal("El Barto", bart.GetFieldValueS(UserAccount.DtsFields.Name));
            Assert.Equal(north.ID, bart.GetFieldValueL(UserAccount.DtsFields.Location));
            // The student is linked to the school's location and to the district organization, and
            // is given the Students category and group.
            Assert.Equal(district, bart.GetFieldValueL(UserAccount.DtsFields.Organization));
            Assert.Equal((int)UserAccount.CategoryEnum.Students, bart.GetFieldValueL(UserAccount.DtsFields.Category));
            Assert.Equal("Students", bart.GetFieldValueS(UserAccount.DtsFields.Groups));
            // The matched record is updated in place and gets the external ID written back,
            // instead of a new record being created.
            Assert.Equal("Lisa", Users.Records.GetRecord(lisa).GetFieldValueS(UserAccount.DtsFields.First_Name));
            Assert.Equal("s12", Users.Records.GetRecord(lisa).GetFieldValueS(UserAccount.DtsFields.ExternalID_PowerSchool));
            // These user names come back from the server but are not imported; the test name
            // states the rule: only active students with an e-mail are taken.
            Assert.Equal(0, Users.Records.GetCount(Condition(UserAccount.DtsFields.UserName, "milhouse")));
            Assert.Equal(0, Users.Records.GetCount(Condition(UserAccount.DtsFields.UserName, "nelson")));
            DtsRecord edna = Find(Users, UserAccount.DtsFields.ExternalID_PowerSchool, "t1");
            Assert.Equal(north.ID, edna.GetFieldValueL(UserAccount.DtsFields.Location));
            Assert.Equal((int)UserAccount.CategoryEnum.Teacher, edna.GetFieldValueL(UserAccount.DtsFields.Category));
            Assert.Equal("Teachers", edna.GetFieldValueS(UserAccount.DtsFields.Groups));
            Assert.Equal("skinner@springfield.edu", Find(Users, UserAccount.DtsFields.ExternalID_PowerSchool, "t2").GetFieldValueS(UserAccount.DtsFields.Email_1));
            // Once the run is finished the rule is not due.
            Assert.False(ImportRuleCollection.Get(ruleID, _session).IsTimeToRun());
        }

        /// <summary>
        /// Builds an equality condition on the field as defined in the Users project.
        /// </summary>
        private ConditionExpressionCollection Condition(DeclaredDtsField field, string value)
        {
            ConditionExpressionCollection conditions = new ConditionExpressionCollection();
            conditions.AndEquals(Users.Fields.GetField(field), value);
            return conditions;
        }

        /// <summary>
        /// The log, once it holds the text; these jobs log their results as they end.
        /// </summary>
        private static string LogOnceItHas(string text)
        {
            // Polls up to 300 times at 100 ms intervals, about 30 seconds, until the log file
            // exists and contains the text. The log is returned either way, so a timeout shows up
            // as a failed Contains over the whole log.
            for (int i = 0; i < 300 && !(File.Exists(MqEventLog.LogFilePath) && File.ReadAllText(MqEventLog.LogFilePath).Contains(text)); i++)
                Thread.Sleep(100);
            return File.ReadAllText(MqEventLog.LogFilePath);
        }

        [Fact]
        public void ThePowerSchoolStudentCountAndExtensionTestAreLogged()
        {
            PowerSchoolRule();

            // The filter selects students with an active enrollment; the count is written to the
            // log and not returned.
            new PowerSchoolConnector().GetStudentsCount(_session, "school_enrollment.enroll_status==A");
            Assert.Contains("District total = 3", LogOnceItHas("District total ="));

            new PowerSchoolConnector().TestPowerSchoolExtensions(_session);
            Assert.Contains("El Barto", LogOnceItHas("El Barto"));
        }

        [Fact]
        public void WrongClientCredentialsGiveNoTokenAndNoImport()
        {
            PowerSchoolRule("wrong");

            // With the wrong secret, the token request yields an empty string.
            Assert.Equal("", new PowerSchoolConnector().GetAuthenticationToken(ImportRuleCollection.Load(ImportRule.ImportEntityType.USERS, ImportRule.SourceSystemType.POWERSCHOOL, _session)[0]).Result);
            // Without a token the import creates no users.
            new PowerSchoolConnector().ImportUsers(_session);

            Assert.Empty(Users.Records.GetIDs(new SQLStatementBuilder()));
        }

        [Fact]
        public void OneRosterTeachersAndStudentsOfEachSchoolAreImportedAndARuleThatIsNotDueIsSkipped()
        {
            SetValue((int)ConfigurationItem.RecordIDs.ClientSetup_OneRoster, ConfigurationItem.DtsFields.TypesToImport_OneRoster, "Students;Staff");
            (string, DeclaredDtsField)[] mappings =
            {
                ("sourcedId", UserAccount.DtsFields.ExternalID), ("username", UserAccount.DtsFields.UserName), ("givenName", UserAccount.DtsFields.First_Name),
                ("familyName", UserAccount.DtsFields.Last_Name), ("email", UserAccount.DtsFields.Email_1), ("role", UserAccount.DtsFields.Location)
            };
            // The OneRoster rule uses the shared server URL and maps the roster fields onto user
            // fields.
            int ruleID = CreateRule(ImportRule.ImportEntityType.TYPE_USER, ImportRule.SourceSystemType.TYPE_ONEROSTER, _server.URL, "or-id", "or-secret", mappings);

            new OneRosterConnector().ImportUsers(_session);

            DtsRecord amy = Find(Users, UserAccount.DtsFields.ExternalID, "or-u2");
            Assert.Equal("Students", amy.GetFieldValueS(UserAccount.DtsFields.Groups));
            // Students are placed in the location of their school.
            Assert.Equal(_session.Locations.FirstWithAnyKey("West Academy").ID, amy.GetFieldValueL(UserAccount.DtsFields.Location));
            Assert.Equal(_session.Locations.FirstWithAnyKey("East Academy").ID, Find(Users, UserAccount.DtsFields.ExternalID, "or-u3").GetFieldValueL(UserAccount.DtsFields.Location));
            DtsRecord jo = Find(Users, UserAccount.DtsFields.ExternalID, "or-u1");
            Assert.Equal("Teachers", jo.GetFieldValueS(UserAccount.DtsFields.Groups));
            Assert.Equal((int)UserAccount.CategoryEnum.Teacher, jo.GetFieldValueL(UserAccount.DtsFields.Category));
            // The teacher gets the same location as the student.
            Assert.Equal(amy.GetFieldValueL(UserAccount.DtsFields.Location), jo.GetFieldValueL(UserAccount.DtsFields.Location));

            List<string> errors = new List<string>();
            Users.Records.Delete(new[] { amy.ID }, ref errors);
            // The second run comes right after the first, so the rule is not due and is skipped.
            // The deleted user is not recreated, and the two others remain.
            new OneRosterConnector().ImportUsers(_session);
            Assert.Null(Users.Records.GetRecord(amy.ID));
            Assert.Equal(2, Users.Records.GetIDs(new SQLStatementBuilder()).Length);
        }

        [Fact]
        public void JAMFDevicesAreAddedAndThenUpdatedBySerialNumber()
        {
            // A device rule with no field mappings.
            CreateRule(ImportRule.ImportEntityType.Device, ImportRule.SourceSystemType.JAMF, _server.URL, "jamf-user", "jamf-pass");
            JAMFImporter importer = new JAMFImporter(_session);
            // With a rule present, the importer reports itself enabled.
            Assert.True(importer.IsEnabled);

            Assert.True(importer.SyncAll(false));
            DtsRecord first = Find(Assets, Asset.DtsFields.SerialNumber, "JAMF-1");
            Assert.Equal("Cart iPad 1", first.GetFieldValueS(Asset.DtsFields.Name));
            // The type the server reports resolves to Device_Pad.
            Assert.Equal((int)Asset.AssetType.Device_Pad, first.GetFieldValueL(Asset.DtsFields.AssetType));

            using (StandInServer later = new StandInServer("standin-jamf"))
            {
                // The rule's ServiceURL is pointed at a second server serving other data, and a
                // new importer is built so that it reads the changed rule. The using block shuts
                // that server down after the sync.
                SetValue(ImportRuleCollection.Load(ImportRule.ImportEntityType.Device, ImportRule.SourceSystemType.JAMF, _session)[0].ID, ConfigurationItem.DtsFields.ServiceURL, later.URL);
                Assert.True(new JAMFImporter(_session).SyncAll(true));
            }
            // The second sync updates the existing asset by serial number and adds one more, so
            // there are two assets in all.
            Assert.Equal("Cart iPad 1 renamed", Assets.Records.GetRecord(first.ID).GetFieldValueS(Asset.DtsFields.Name));
            Assert.Equal("iPad", Find(Assets, Asset.DtsFields.SerialNumber, "JAMF-2").GetFieldValueS(Asset.DtsFields.Model));
            Assert.Equal(2, Assets.Records.GetIDs(new SQLStatementBuilder()).Length);
        }
    }
}
