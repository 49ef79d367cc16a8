/*
 * Gives each test a fresh installation with setup forced and a trusted session opened under the
 * service logon, then offers helpers that write records into that installation through the
 * session. Create starts from a project's save collection and returns the new record's ID. Find,
 * SetValue and SetSetting read or update records, and CreateRule builds on Create. CreateRule
 * first writes a configuration record and then raw mapping rows keyed by that record's ID, so the
 * record must exist before its rows. xUnit builds a new instance for every test, so each test gets
 * its own folder and session.
 */
using CyneZo;
using MqCenCore;

using System.Linq;
using Xunit;

namespace VN.Tests
{
    /// <summary>
    /// A test on a new installation, set up, with a session open on it.
    /// </summary>
    public abstract class InstallationTest
    {
        /// <summary>
        /// Shared by every helper and every derived test; it is only usable after the constructor
        /// has opened it.
        /// </summary>
        protected readonly MqCensusSessionCore _session = new MqCensusSessionCore();
        protected readonly string _folder;

        protected InstallationTest()
        {
            // Order matters here: the installation is made first, setup is forced on it, and only
            // then is the service logon info file read to open the session.
            _folder = TestFolder.CreateInstallation();
            new ApplicationSetup().ForceSetup();
            VNLogonInfoFile logonInfo = new VNLogonInfoFile(VNLogonInfoFile.GetServiceLogonInfoFile());
            // A failed open fails construction, so no test body runs without an open session.
            Assert.True(_session.OpenTrustedSession(logonInfo.User, logonInfo.CenSessionFile, VNLogonInfoFile.CenSessionKey));
        }

        /// <summary>
        /// These are properties, so each access asks the session for the project again.
        /// </summary>
        protected VNProject Users => _session.Projects.GetUsersProject();

        protected VNProject Assets => _session.Projects.Get(VNProject.ProjTemplate.Assets);

        protected VNProject Config => _session.Projects.Get(VNProject.ProjTemplate.Configuration);

        /// <summary>
        /// Values are added in the order given, on top of what FieldValuesToSave already holds; the
        /// return is the ID that Records.Create gives the new record.
        /// </summary>
        protected int Create(VNProject project, params (DeclaredDtsField Field, object Value)[] values)
        {
            FieldValueCollection fieldValues = project.FieldValuesToSave();
            foreach (var (field, value) in values)
                fieldValues.Add(field, value);
            return project.Records.Create(fieldValues);
        }

        /// <summary>
        /// The one record whose field holds the value.
        /// </summary>
        protected DtsRecord Find(VNProject project, DeclaredDtsField field, string value)
        {
            SQLStatementBuilder sql = new SQLStatementBuilder();
            sql.AddEqualCondition(field, value);
            // Single throws unless exactly one ID matches, so no match or a duplicate fails the
            // calling test.
            return project.Records.GetIDs(sql).Select(id => project.Records.GetRecord(id)).Single();
        }

        /// <summary>
        /// An enabled import rule, due, with the mappings (external name, field of the users, or of
        /// the assets for devices) and defaults (field, value).
        /// </summary>
        protected int CreateRule(ImportRule.ImportEntityType entityType, ImportRule.SourceSystemType source, string serviceURL = "", string clientID = "", string secretKey = "",
            (string Name, DeclaredDtsField Field)[] mappings = null, (DeclaredDtsField Field, string Value)[] defaults = null)
        {
            // The rule is enabled, has an interval of 60 and is named after the source enum's
            // name; the service URL and credentials default to empty strings.
            int ruleID = Create(Config, (ConfigurationItem.DtsFields.Type, (int)ConfigurationItem.TypeOption.ImportRule), (ConfigurationItem.DtsFields.Name, source.ToString()),
                (ConfigurationItem.DtsFields.ImportEntityType, (int)entityType), (ConfigurationItem.DtsFields.ImportSource, (int)source),
                (ConfigurationItem.DtsFields.Enabled, 1), (ConfigurationItem.DtsFields.Interval, 60), (ConfigurationItem.DtsFields.ServiceURL, serviceURL),
                (ConfigurationItem.DtsFields.ClientID, clientID), (ConfigurationItem.DtsFields.SecretKey, secretKey));
            VNDataStore dts = _session.DataStore(VNDataStore.DataStoreType.DATASTORE_DTSDB);
            // Mappings point at the assets project for devices and at the users project for every
            // other entity type.
            int projectID = entityType == ImportRule.ImportEntityType.Device ? Assets.ID : Users.ID;
            // A null mappings or defaults array counts as empty and writes no rows; a default row
            // carries a value in place of an external name and has no project ID.
            foreach (var (name, field) in mappings ?? new (string, DeclaredDtsField)[0])
                dts.ExecuteNonQuery("INSERT INTO " + MappedField.MAPPINGS_TABLE + " (nRuleID, nFieldID, tExternalFieldName, nProjectID) VALUES (" + ruleID + ", " + field.ID + ", '" + name + "', " + projectID + ")");
            foreach (var (field, value) in defaults ?? new (DeclaredDtsField, string)[0])
                dts.ExecuteNonQuery("INSERT INTO " + MappedField.MAPPINGS_TABLE + " (nRuleID, nFieldID, tDefaultValue) VALUES (" + ruleID + ", " + field.ID + ", '" + value + "')");
            return ruleID;
        }

        protected void SetValue(int configRecordID, DeclaredDtsField field, string value)
        {
            Config.Records.GetRecord(configRecordID).UpdateField(field, value);
        }

        /// <summary>
        /// The setting's enum value doubles as the configuration record ID, and the setting lives
        /// in that record's Value field.
        /// </summary>
        protected void SetSetting(ConfigurationItemManager.Setting setting, string value) => SetValue((int)setting, ConfigurationItem.DtsFields.Value, value);
    }
}
