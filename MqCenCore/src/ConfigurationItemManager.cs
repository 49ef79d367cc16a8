using MqUtilsNET;

namespace MqCenCore
{
    /// <summary>
    /// The settings, properties and other configuration items of a session. A setting or a
    /// property is the configuration record whose ID is its number; its value is in the Value
    /// field.
    /// </summary>
    public class ConfigurationItemManager
    {
        public enum Setting
        {
            Days_since_last_imported_or_updated_for_User_to_be_considered_Not_Seen_Recently = 1001,
            AzureAuthentication = 1002,
            DefaultLocale = 1003,
            Census_DomainControllerName = 1004,
            ICLOUD40480GOOGLEAUTHENTICATION = 1005,
            CompareUserFields_Import = 1006,
            Import_AssetUniqueFieldID = 1007,
            UserResolutionUseTidyToPullTextFromHtmlEmailBodies = 1008,
            EMailIntegrationSpecifyHttpProxySettingsTemplate = 1009,
            EMailIntegrationDoNotSetPeekOnTheMailbox = 1010,
            /// <summary>
            /// Where Microsoft's sign-in and Graph are; empty for Microsoft's own addresses.
            /// </summary>
            AzureAuthorityHost = 1011,
            MicrosoftGraphURL = 1012,
            /// <summary>
            /// The SMTP server of the outgoing mail: its host, port, whether it starts TLS (1) or
            /// speaks TLS from the start (1), the account, its password, and the configuration
            /// record whose OAuth2 access token signs in instead of the password.
            /// </summary>
            SMTP_Host = 1013,
            SMTP_Port = 1014,
            SMTP_EnableTLS = 1015,
            SMTP_EnableSSL = 1016,
            SMTP_Username = 1017,
            SMTP_Password = 1018,
            SMTP_OAuth2ConfigurationItem = 1019,
            /// <summary>
            /// The customer-record server that the logon activity report goes to (the address of
            /// its web app) and the web logon token to present there.
            /// </summary>
            CustomerRecordServerURL = 1020,
            CustomerRecordServerToken = 1021,
            /// <summary>
            /// Where Google's OAuth consent and token endpoints, its Directory API and Drive API
            /// are; empty for Google's own addresses.
            /// </summary>
            GoogleAuthorizationURL = 1022,
            GoogleTokenURL = 1023,
            GoogleDirectoryURL = 1024,
            GoogleDriveURL = 1025
        }

        /// <summary>
        /// The types of configuration records that are neither settings nor tasks; a record of
        /// such a type holds its values in its own fields.
        /// </summary>
        public enum ConfigurationItemType
        {
            HttpProxySettings = 5
        }

        public enum Property
        {
            POP_Bundle_Size = 2001,
            POP_Connect_Timeout = 2002,
            POP_Read_Timeout = 2003,
            EMailIntegrationMailConnectTimeout = 2004,
            EMailIntegrationMailReadTimeout = 2005
        }

        private readonly MqCensusSessionCore _session;

        public ConfigurationItemManager(MqCensusSessionCore session)
        {
            _session = session;
        }

        /// <summary>
        /// Without a session, only what is read through a project (GetPropertyValue) can be
        /// asked.
        /// </summary>
        public ConfigurationItemManager()
        {
        }

        private VNProject ConfigProject => _session.Projects.Get(VNProject.ProjTemplate.Configuration);

        /// <summary>
        /// Null when there is no such item.
        /// </summary>
        public DtsRecord GetRecord(ConfigurationItem.RecordIDs recordID) => ConfigProject?.Records.GetRecord((int)recordID);

        /// <summary>
        /// "" when the setting has no value.
        /// </summary>
        public string GetSettingValue(Setting setting) => ItemValue((int)setting);

        /// <summary>
        /// The default when the setting has no value.
        /// </summary>
        public string GetSettingValue(Setting setting, string defaultValue)
        {
            string value = GetSettingValue(setting);
            return value == "" ? defaultValue : value;
        }

        public int GetSettingValueL(Setting setting) => GetSettingValue(setting).IfNullL();

        public YesNo.Values GetSettingValueYN(Setting setting)
        {
            return MqCenUtils.IfNullBoolean(GetSettingValue(setting)) ? YesNo.Values.Yes : YesNo.Values.No;
        }

        public string GetPropertyValue(Property property) => ItemValue((int)property);

        /// <summary>
        /// The property's value for the project; a property holds one value for all projects.
        /// </summary>
        public string GetPropertyValue(Property property, VNProject project) => project.Session.Settings.GetPropertyValue(property);

        /// <summary>
        /// The record with that ID when it is of that type; null otherwise.
        /// </summary>
        public DtsRecord GetRecord(ConfigurationItemType type, int recordID)
        {
            DtsRecord record = ConfigProject?.Records.GetRecord(recordID);
            return record != null && record.GetFieldValueL(ConfigurationItem.DtsFields.Type) == (int)type ? record : null;
        }

        private string ItemValue(int recordID)
        {
            return ConfigProject?.Records.GetRecord(recordID)?.GetFieldValueS(ConfigurationItem.DtsFields.Value) ?? "";
        }

        public ScheduledTask GetScheduledTask(ConfigurationItem.RecordIDs recordID) => new ScheduledTask(ConfigProject, recordID);
    }
}
