using CyneZo;

namespace MqCenCore
{
    /// <summary>
    /// A record of the configuration project: a setting, a property, a scheduled task or an
    /// import rule. Fixed items have fixed record IDs.
    /// </summary>
    public class ConfigurationItem
    {
        public enum RecordIDs
        {
            ConnectorSCCM = 1,
            ConnectorSolarWinds = 2,
            ConnectorVecDiscovery = 3,
            SWDisc = 4,
            AssetLifeCycleActions = 5,
            DepreciationCalculator = 6,
            Users_Change_Status_To_after_Not_Seen_Recently = 7,
            frmAssetReconciliation = 8,
            DELETESAMPLEDATA = 9,
            /// <summary>
            /// What the OneRoster and PowerSchool imports take: TypesToImport_OneRoster,
            /// TypesToImport_PowerSchool, and the district's Organization.
            /// </summary>
            ClientSetup_OneRoster = 10,
            PowerSchool = 11
        }

        public enum TypeOption
        {
            Setting = 1,
            Property = 2,
            ScheduledTask = 3,
            ImportRule = 4
        }

        public static class SyncCustomField
        {
            public enum Mode
            {
                None = 0,
                ISYNC = 1
            }
        }

        private readonly MqCensusSessionCore _session;

        public ConfigurationItem(MqCensusSessionCore session)
        {
            _session = session;
        }

        public int ID { get; set; }

        /// <summary>
        /// The item's record; null when there is none with the ID.
        /// </summary>
        public DtsRecord DtsRecord => _session.Projects.Get(VNProject.ProjTemplate.Configuration).Records.GetRecord(ID);

        public static class DtsFields
        {
            public static readonly DeclaredDtsField ID = new DeclaredDtsField(1, "nID", DataType.Number);
            public static readonly DeclaredDtsField Type = new DeclaredDtsField(2, "Type", DataType.Number);
            public static readonly DeclaredDtsField Name = new DeclaredDtsField(3, "Name");
            public static readonly DeclaredDtsField Value = new DeclaredDtsField(4, "Value");
            /// <summary>
            /// The schedule of a task: minutes between runs, the last run, a request to run now
            /// (1) and whether it is enabled (YesNo).
            /// </summary>
            public static readonly DeclaredDtsField Interval = new DeclaredDtsField(5, "Interval", DataType.Number);
            public static readonly DeclaredDtsField Last_Run = new DeclaredDtsField(6, "Last_Run", DataType.DateTime);
            public static readonly DeclaredDtsField Run_Now = new DeclaredDtsField(7, "Run_Now", DataType.Number);
            public static readonly DeclaredDtsField Enabled = new DeclaredDtsField(8, "Enabled", DataType.Number);
            public static readonly DeclaredDtsField RefreshToken = new DeclaredDtsField(9, "RefreshToken");
            public static readonly DeclaredDtsField Change_the_Status_of_the_User_to = new DeclaredDtsField(10, "Change_the_Status_of_the_User_to", DataType.Number);
            public static readonly DeclaredDtsField UseLocalConnector = new DeclaredDtsField(11, "UseLocalConnector", DataType.Number);
            /// <summary>
            /// An import rule: what it imports, from which source, how, and the totals, result and
            /// log of its last run.
            /// </summary>
            public static readonly DeclaredDtsField ImportEntityType = new DeclaredDtsField(12, "ImportEntityType", DataType.Number);
            public static readonly DeclaredDtsField ImportSource = new DeclaredDtsField(13, "ImportSource", DataType.Number);
            public static DeclaredDtsField SourceType => ImportSource;
            public static readonly DeclaredDtsField ImportNewItemsAndSync = new DeclaredDtsField(14, "ImportNewItemsAndSync", DataType.Number);
            public static readonly DeclaredDtsField ImportAuthType = new DeclaredDtsField(15, "ImportAuthType", DataType.Number);
            /// <summary>
            /// Column names separated by ";".
            /// </summary>
            public static readonly DeclaredDtsField UniqueFields = new DeclaredDtsField(16, "UniqueFields");
            /// <summary>
            /// Field IDs separated by ";"; empty for all fields.
            /// </summary>
            public static readonly DeclaredDtsField OnlySyncFields = new DeclaredDtsField(17, "OnlySyncFields");
            public static readonly DeclaredDtsField Organization = new DeclaredDtsField(18, "Organization", DataType.Number);
            public static readonly DeclaredDtsField UpdateGroupsFromSource = new DeclaredDtsField(19, "UpdateGroupsFromSource", DataType.Number);
            public static readonly DeclaredDtsField MaxToProcess = new DeclaredDtsField(20, "MaxToProcess", DataType.Number);
            public static readonly DeclaredDtsField Total_Processed2 = new DeclaredDtsField(21, "Total_Processed2", DataType.Number);
            public static readonly DeclaredDtsField Total_Added2 = new DeclaredDtsField(22, "Total_Added2", DataType.Number);
            public static readonly DeclaredDtsField Total_Synchronized2 = new DeclaredDtsField(23, "Total_Synchronized2", DataType.Number);
            public static readonly DeclaredDtsField Last_Result = new DeclaredDtsField(24, "Last_Result", DataType.Number);
            public static readonly DeclaredDtsField Import_Log = new DeclaredDtsField(25, "Import_Log");
            /// <summary>
            /// The attachments of an import rule: the files to import.
            /// </summary>
            public static readonly DeclaredDtsField ImportFiles = new DeclaredDtsField(26, "ImportFiles");
            /// <summary>
            /// Where and as whom an import rule reaches its source.
            /// </summary>
            public static readonly DeclaredDtsField ServiceURL = new DeclaredDtsField(27, "ServiceURL");
            public static readonly DeclaredDtsField ClientID = new DeclaredDtsField(28, "ClientID");
            public static readonly DeclaredDtsField SecretKey = new DeclaredDtsField(29, "SecretKey");
            /// <summary>
            /// "Students" and "Staff", separated by ";".
            /// </summary>
            public static readonly DeclaredDtsField TypesToImport_OneRoster = new DeclaredDtsField(30, "TypesToImport_OneRoster", DataType.MultipleChoice);
            public static readonly DeclaredDtsField TypesToImport_PowerSchool = new DeclaredDtsField(31, "TypesToImport_PowerSchool", DataType.MultipleChoice);
            /// <summary>
            /// A Google or Entra integration: its customer or tenant, the OUs it syncs (";"), a
            /// further device query, the OU of lost devices, whether it imports users, the users
            /// query, and whether asset fields are pushed (SyncCustomField.Mode).
            /// </summary>
            public static readonly DeclaredDtsField TenantID = new DeclaredDtsField(32, "TenantID");
            public static readonly DeclaredDtsField Source_Filter_1 = new DeclaredDtsField(33, "Source_Filter_1", DataType.MultipleChoice);
            public static readonly DeclaredDtsField Source_Filter_2 = new DeclaredDtsField(34, "Source_Filter_2");
            public static readonly DeclaredDtsField LostOU = new DeclaredDtsField(35, "LostOU");
            public static readonly DeclaredDtsField SyncUsers = new DeclaredDtsField(36, "SyncUsers", DataType.Number);
            public static readonly DeclaredDtsField Filter = new DeclaredDtsField(37, "Filter");
            public static readonly DeclaredDtsField SyncCustomFields = new DeclaredDtsField(38, "SyncCustomFields", DataType.Number);
            /// <summary>
            /// The OAuth2 sign-in of a mail integration: its access token, when that expires, the
            /// application's ID and secret (the tenant is TenantID, the refresh token RefreshToken).
            /// </summary>
            public static readonly DeclaredDtsField AccessToken = new DeclaredDtsField(39, "AccessToken");
            public static readonly DeclaredDtsField ExpirationDate = new DeclaredDtsField(40, "ExpirationDate", DataType.DateTime);
            public static readonly DeclaredDtsField MailClientID = new DeclaredDtsField(41, "MailClientID");
            public static readonly DeclaredDtsField MailSecret = new DeclaredDtsField(42, "MailSecret");
            /// <summary>
            /// An HTTP proxy: its authentication method, domain, host, port, user and encrypted
            /// password.
            /// </summary>
            public static readonly DeclaredDtsField Method = new DeclaredDtsField(43, "Method");
            public static readonly DeclaredDtsField Domain = new DeclaredDtsField(44, "Domain");
            public static readonly DeclaredDtsField HostName = new DeclaredDtsField(45, "HostName");
            public static readonly DeclaredDtsField Port = new DeclaredDtsField(46, "Port", DataType.Number);
            public static readonly DeclaredDtsField Username = new DeclaredDtsField(47, "Username");
            public static readonly DeclaredDtsField Password = new DeclaredDtsField(48, "Password");
            /// <summary>
            /// An integration's access token for Microsoft Graph (or Google's stored token), and the
            /// scopes a mail sign-in asks for.
            /// </summary>
            public static readonly DeclaredDtsField Configuration = new DeclaredDtsField(49, "Configuration");
            public static readonly DeclaredDtsField Scope = new DeclaredDtsField(50, "Scope");
        }
    }

    /// <summary>
    /// The configuration items of a session.
    /// </summary>
    public class ConfigurationItemCollection
    {
        private readonly MqCensusSessionCore _session;

        public ConfigurationItemCollection(MqCensusSessionCore session)
        {
            _session = session;
        }

        /// <summary>
        /// The IDs of the import rules that import from Google.
        /// </summary>
        public int[] GetGoogleIntegrationIDs()
        {
            SQLStatementBuilder sql = new SQLStatementBuilder();
            sql.AddEqualCondition(ConfigurationItem.DtsFields.Type, (int)ConfigurationItem.TypeOption.ImportRule);
            sql.AddEqualCondition(ConfigurationItem.DtsFields.ImportSource, (int)ImportRule.SourceSystemType.Google);
            return _session.Projects.Get(VNProject.ProjTemplate.Configuration).Records.GetIDs(sql);
        }
    }

    public static class Util
    {
        public static class ChoiceValues
        {
            /// <summary>
            /// The values of the assets' NeedsAttention_NotSeenRecently field.
            /// </summary>
            public enum NeedsAttention_NotSeenRecently
            {
                Not_Seen_Recently = 1
            }
        }
    }
}
