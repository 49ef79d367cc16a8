using CyneZo;
using MqUtilsNET;

using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text;

namespace MqCenCore
{
    public enum ResultType
    {
        OK = 1
    }

    public enum LogStatus
    {
        Started = 1,
        InProgress = 2
    }

    /// <summary>
    /// An import rule: a configuration record of type ImportRule that says what to import from
    /// which source, with its field mappings and default values in the mappings table.
    /// </summary>
    public class ImportRule
    {
        public enum ImportEntityType
        {
            User = 1,
            USERS = User,
            TYPE_USER = User,
            Device = 2,
            IdentityProvider = 3,
            ADServerDataSource = IdentityProvider,
            /// <summary>
            /// Software installations, of the SWInstallations project.
            /// </summary>
            SWInstallation = 4
        }

        public enum SourceSystemType
        {
            Excel = 1,
            POWERSCHOOL = 2,
            TYPE_ONEROSTER = 3,
            Google = 4,
            GoogleWorkspace = Google,
            JAMF = 5,
            /// <summary>
            /// Entra ID and Intune, through Microsoft Graph.
            /// </summary>
            Azure = 6,
            /// <summary>
            /// The files that an external connector's exporter writes (ImportManagerTool).
            /// </summary>
            ExternalConnector = 7
        }

        /// <summary>
        /// Whether an import adds new items, updates existing ones, or both.
        /// </summary>
        public enum ImportNewItemsAndSyncEnum
        {
            ImportNewAndSync = 0,
            OnlyImportNew = 1,
            OnlySync = 2
        }

        /// <summary>
        /// The same setting as the user import reads it: with SyncOnly (1) existing accounts are
        /// left as they are, with ImportOnly (2) no account is added.
        /// </summary>
        public enum ImportAction
        {
            ImportAndSync = ImportNewItemsAndSyncEnum.ImportNewAndSync,
            SyncOnly = ImportNewItemsAndSyncEnum.OnlyImportNew,
            ImportOnly = ImportNewItemsAndSyncEnum.OnlySync
        }

        private VNProject _configProject;

        /// <summary>
        /// A rule that is not saved: it imports with the file's own columns.
        /// </summary>
        public ImportRule(MqCensusSessionCore session)
        {
            Session = session;
            _configProject = session.Projects.Get(VNProject.ProjTemplate.Configuration);
        }

        internal ImportRule(MqCensusSessionCore session, DtsRecord record) : this(session)
        {
            DtsRecord = record;
            ID = record.ID;
            Name = record.GetFieldValueS(ConfigurationItem.DtsFields.Name);
            Enabled = record.GetFieldValueL(ConfigurationItem.DtsFields.Enabled) == (int)YesNo.Values.Yes;
            ImportSource = record.GetFieldValueL(ConfigurationItem.DtsFields.ImportSource);
            ImportNewItemsAndSync = record.GetFieldValueL(ConfigurationItem.DtsFields.ImportNewItemsAndSync);
            ImportAuthType = (UserAccount.Authentication)record.GetFieldValueL(ConfigurationItem.DtsFields.ImportAuthType);
            UniqueFields = Split(record.GetFieldValueS(ConfigurationItem.DtsFields.UniqueFields));
            string onlySyncFields = record.GetFieldValueS(ConfigurationItem.DtsFields.OnlySyncFields);
            OnlySyncFields = onlySyncFields == "" ? null : Split(onlySyncFields).Select(f => f.IfNullL()).ToArray();
            int organizationID = record.GetFieldValueL(ConfigurationItem.DtsFields.Organization);
            Organization = organizationID > 0 ? new OrganizationAccount(session, organizationID) : null;
            UpdateGroupsFromSource = record.GetFieldValueL(ConfigurationItem.DtsFields.UpdateGroupsFromSource) == (int)YesNo.Values.Yes;
            MaxToProcess = record.GetFieldValueL(ConfigurationItem.DtsFields.MaxToProcess);
            ServiceURL = record.GetFieldValueS(ConfigurationItem.DtsFields.ServiceURL);
            ClientID = record.GetFieldValueS(ConfigurationItem.DtsFields.ClientID);
            SecretKey = record.GetFieldValueS(ConfigurationItem.DtsFields.SecretKey);
            TenantID = record.GetFieldValueS(ConfigurationItem.DtsFields.TenantID);
            Source_Filter_1 = record.GetFieldValueS(ConfigurationItem.DtsFields.Source_Filter_1);
            Source_Filter_2 = record.GetFieldValueS(ConfigurationItem.DtsFields.Source_Filter_2);
            LostOU = record.GetFieldValueS(ConfigurationItem.DtsFields.LostOU);
            SyncUsers = record.GetFieldValueL(ConfigurationItem.DtsFields.SyncUsers) == (int)YesNo.Values.Yes;
            ScheduledTask = new ScheduledTask(_configProject, (ConfigurationItem.RecordIDs)ID);
            DataSet ds = session.DataStore(VNDataStore.DataStoreType.DATASTORE_DTSDB).ExecuteQuery(MappedField.Select(ID));
            if (ds == null) return;
            foreach (DataRow row in ds.Tables[0].Rows)
            {
                if (VNDataRow.GetL(row, MappedField.FLD_MAPPED_ENTITY) != 0)
                    MappedGroups.List.Add(new MappedEntity { ExternalName = VNDataRow.Get(row, MappedField.FLD_EXTERNAL_NAME), Type = (MappedEntity.EntityType)VNDataRow.GetL(row, MappedField.FLD_MAPPED_ENTITY) });
                else if (VNDataRow.Get(row, MappedField.FLD_EXTERNAL_NAME) != "")
                    MappedFields.Add(new MappedField(session, ID, row));
                if (VNDataRow.Get(row, MappedField.FLD_DEFAULT_VALUE) != "")
                    DefaultValues.Add(new ImportDefaultValueField { FieldID = VNDataRow.GetL(row, MappedField.FLD_FIELD_ID), DefaultValue = VNDataRow.Get(row, MappedField.FLD_DEFAULT_VALUE) });
            }
        }

        public int ID { get; set; }
        public string Name { get; set; } = "";
        public bool Enabled { get; set; }
        /// <summary>
        /// The SourceSystemType that the rule imports from.
        /// </summary>
        public int ImportSource { get; set; }
        public MqCensusSessionCore Session { get; }
        /// <summary>
        /// The rule's configuration record; null for a rule that is not saved.
        /// </summary>
        public DtsRecord DtsRecord { get; }
        public ScheduledTask ScheduledTask { get; }
        public int ImportNewItemsAndSync { get; set; }
        public UserAccount.Authentication ImportAuthType { get; set; }
        /// <summary>
        /// The columns whose values together identify a source row.
        /// </summary>
        public string[] UniqueFields { get; set; } = new string[0];
        /// <summary>
        /// The IDs of the only fields that an update writes; null for all.
        /// </summary>
        public int[] OnlySyncFields { get; set; }
        public OrganizationAccount Organization { get; set; }
        public bool UpdateGroupsFromSource { get; set; }
        /// <summary>
        /// An import stops after this many items; 0 for no limit.
        /// </summary>
        public int MaxToProcess { get; set; }
        public List<MappedField> MappedFields { get; } = new List<MappedField>();
        public List<ImportDefaultValueField> DefaultValues { get; } = new List<ImportDefaultValueField>();
        /// <summary>
        /// The groups of each matched account, by account ID.
        /// </summary>
        public Dictionary<int, List<string>> ProcessedItems { get; } = new Dictionary<int, List<string>>();
        public ImportRuleLogger Logger { get; } = new ImportRuleLogger();
        /// <summary>
        /// The address of the source's service, and the client's ID and secret there.
        /// </summary>
        public string ServiceURL { get; set; } = "";
        public string ClientID { get; set; } = "";
        public string SecretKey { get; set; } = "";
        /// <summary>
        /// The Google customer or the Entra tenant.
        /// </summary>
        public string TenantID { get; set; } = "";
        /// <summary>
        /// The OUs to sync, separated by ";".
        /// </summary>
        public string Source_Filter_1 { get; set; } = "";
        /// <summary>
        /// A query that the source applies to the devices besides the rule's own.
        /// </summary>
        public string Source_Filter_2 { get; set; } = "";
        /// <summary>
        /// The OU that lost devices go to; empty to disable them instead.
        /// </summary>
        public string LostOU { get; set; } = "";
        public bool SyncUsers { get; set; }
        /// <summary>
        /// The source's OUs and groups whose users are imported.
        /// </summary>
        public MappedEntityCollection MappedGroups { get; } = new MappedEntityCollection();

        public int TotalAdded { get; set; }
        public int TotalSynchronized { get; set; }
        public int TotalErrors { get; set; }
        public int TotalProcessed { get; set; }

        /// <summary>
        /// The rule's default values as values of the project's fields.
        /// </summary>
        public FieldValueCollection GetDefaultValues(VNProject project)
        {
            FieldValueCollection values = new FieldValueCollection(project);
            foreach (ImportDefaultValueField defaultValue in DefaultValues)
            {
                Field field = project.Fields.GetField(defaultValue.FieldID);
                if (field != null && defaultValue.DefaultValue != "") values.Add(field, defaultValue.DefaultValue);
            }
            return values;
        }

        /// <summary>
        /// Sets the field's default value, in place of any it had.
        /// </summary>
        public void AddDefaultValue(DeclaredDtsField field, string value)
        {
            DefaultValues.RemoveAll(d => d.FieldID == field.ID);
            DefaultValues.Add(new ImportDefaultValueField { FieldID = field.ID, DefaultValue = value });
        }

        public ScheduledTask GetScheduledTask() => ScheduledTask;

        /// <summary>
        /// A saved rule that is enabled and due.
        /// </summary>
        public bool IsTimeToRun() => Enabled && ScheduledTask != null && ScheduledTask.IsTimeToRun();

        /// <summary>
        /// Starts counting and logging a run.
        /// </summary>
        public void InitializeImport(bool extraLogging)
        {
            TotalAdded = TotalSynchronized = TotalErrors = TotalProcessed = 0;
            ProcessedItems.Clear();
            Logger.Clear();
            Logger.ExtraLogging = extraLogging;
        }

        /// <summary>
        /// Saves the run's totals, its result and its log into the rule's record.
        /// </summary>
        public void FinalizeImport(int result = (int)ResultType.OK)
        {
            Logger.LogInformation("Processed: " + TotalProcessed + ", added: " + TotalAdded + ", synchronized: " + TotalSynchronized + ", errors: " + TotalErrors);
            if (DtsRecord == null) return;
            FieldValueCollection values = new FieldValueCollection(_configProject);
            values.Add(ConfigurationItem.DtsFields.Total_Processed2, TotalProcessed);
            values.Add(ConfigurationItem.DtsFields.Total_Added2, TotalAdded);
            values.Add(ConfigurationItem.DtsFields.Total_Synchronized2, TotalSynchronized);
            values.Add(ConfigurationItem.DtsFields.Last_Result, result);
            values.Add(ConfigurationItem.DtsFields.Import_Log, Logger.Text);
            DtsRecord.Update(values);
        }

        /// <summary>
        /// Saves the log so far into the rule's record, headed by the run's status.
        /// </summary>
        public void CommitLog(LogStatus status) => CommitLog(status.ToString());

        /// <summary>
        /// Saves the log so far into the rule's record, headed by the number of the log.
        /// </summary>
        public void CommitLog(int logNumber) => CommitLog("Log " + logNumber);

        private void CommitLog(string header)
        {
            DtsRecord?.UpdateField(ConfigurationItem.DtsFields.Import_Log, header + " " + DateTime.Now.ToString(CenUtilsNETConstants.DATETIME_OUTPUT_FORMAT) + Environment.NewLine + Logger.Text);
        }

        /// <summary>
        /// How many assets this rule has imported since the time.
        /// </summary>
        public int CountImportedSince_Assets(VNProject assetsProject, DateTime since)
        {
            ConditionExpressionCollection conditions = new ConditionExpressionCollection();
            conditions.AndEquals(assetsProject.Fields.GetField(Asset.DtsFields.IntegrationSource), ID);
            conditions.AndGTE(assetsProject.Fields.GetField(Asset.DtsFields.Last_Imported_Date), since);
            return assetsProject.Records.GetCount(conditions);
        }

        /// <summary>
        /// Records the end of the rule's run, so that it is due again after its interval.
        /// </summary>
        public void SetLastRunData(int result = (int)ResultType.OK)
        {
            ScheduledTask?.FinishRun();
            DtsRecord?.UpdateField(ConfigurationItem.DtsFields.Last_Result, result);
        }

        private static string[] Split(string text) => text.Split(new[] { MultiChoiceValues.DELIMITER }, StringSplitOptions.RemoveEmptyEntries).Select(t => t.Trim()).ToArray();
    }

    /// <summary>
    /// The import rules of the configuration project.
    /// </summary>
    public static class ImportRuleCollection
    {
        /// <summary>
        /// Null when there is no import rule with that ID.
        /// </summary>
        public static ImportRule Get(int ruleID, MqCensusSessionCore session)
        {
            DtsRecord record = session.Projects.Get(VNProject.ProjTemplate.Configuration).Records.GetRecord(ruleID);
            return record != null && record.GetFieldValueL(ConfigurationItem.DtsFields.Type) == (int)ConfigurationItem.TypeOption.ImportRule ? new ImportRule(session, record) : null;
        }

        /// <summary>
        /// The rule of that kind with the lowest ID; null when there is none.
        /// </summary>
        public static ImportRule GetFirst(ImportRule.ImportEntityType entityType, ImportRule.SourceSystemType source, MqCensusSessionCore session)
        {
            return Load(entityType, source, session).OrderBy(r => r.ID).FirstOrDefault();
        }

        public static List<ImportRule> LoadEnabled(ImportRule.ImportEntityType entityType, ImportRule.SourceSystemType source, MqCensusSessionCore session)
        {
            return Load(entityType, source, session).Where(r => r.Enabled).ToList();
        }

        public static List<ImportRule> Load(ImportRule.ImportEntityType entityType, ImportRule.SourceSystemType source, MqCensusSessionCore session)
        {
            VNProject config = session.Projects.Get(VNProject.ProjTemplate.Configuration);
            SQLStatementBuilder sql = new SQLStatementBuilder();
            sql.AddEqualCondition(ConfigurationItem.DtsFields.Type, (int)ConfigurationItem.TypeOption.ImportRule);
            sql.AddEqualCondition(ConfigurationItem.DtsFields.ImportEntityType, (int)entityType);
            sql.AddEqualCondition(ConfigurationItem.DtsFields.ImportSource, (int)source);
            return config.Records.GetIDs(sql).Select(id => new ImportRule(session, config.Records.GetRecord(id))).ToList();
        }
    }

    /// <summary>
    /// A column of the source that an import rule writes into a field.
    /// </summary>
    public class MappedField
    {
        public const string MAPPINGS_TABLE = "tblImportRuleFields";
        public const string FLD_RULE_ID = "nRuleID";
        public const string FLD_FIELD_ID = "nFieldID";
        public const string FLD_EXTERNAL_NAME = "tExternalFieldName";
        public const string FLD_DEFAULT_VALUE = "tDefaultValue";
        public const string FLD_DISABLED = "nDisabled";
        public const string FLD_CREATE_CHOICE = "nCreateChoiceValIfMissing";
        /// <summary>
        /// Not 0 for a row that maps an OU or a group of the source (MappedEntity.EntityType).
        /// </summary>
        public const string FLD_MAPPED_ENTITY = "nMappedEntity";
        /// <summary>
        /// The project whose field the mapping fills; 0 for any project that has the field.
        /// </summary>
        public const string FLD_PROJECT_ID = "nProjectID";

        public MappedField(MqCensusSessionCore session, int ruleID)
        {
            RuleID = ruleID;
        }

        internal MappedField(MqCensusSessionCore session, int ruleID, DataRow row) : this(session, ruleID)
        {
            FieldID = VNDataRow.GetL(row, FLD_FIELD_ID);
            ExternalFieldName = VNDataRow.Get(row, FLD_EXTERNAL_NAME);
            Disabled = VNDataRow.GetL(row, FLD_DISABLED) == 1;
            ProjectID = VNDataRow.GetL(row, FLD_PROJECT_ID);
            CreateChoiceValIfMissing = VNDataRow.GetL(row, FLD_CREATE_CHOICE) == 1;
        }

        public int RuleID { get; }
        public int FieldID { get; set; }
        public int ProjectID { get; set; }
        public string ExternalFieldName { get; set; } = "";
        public bool Disabled { get; set; }
        /// <summary>
        /// A value that the field's choices lack is added to them.
        /// </summary>
        public bool CreateChoiceValIfMissing { get; set; }

        /// <summary>
        /// Whether the mapping fills a field of the project.
        /// </summary>
        public bool IsValidForSpecificImport(VNProject project) => (ProjectID == 0 || ProjectID == project.ID) && project.Fields.Exists(FieldID);

        internal static SQLStatementBuilder Select(int ruleID)
        {
            SQLStatementBuilder sql = new SQLStatementBuilder();
            sql.Select("*", MAPPINGS_TABLE);
            sql.AddEqualCondition(FLD_RULE_ID, ruleID);
            return sql;
        }
    }

    /// <summary>
    /// An OU or a group of the source whose users a rule imports.
    /// </summary>
    public class MappedEntity
    {
        public enum EntityType
        {
            OU = 1,
            Group = 2
        }

        public string ExternalName { get; set; }
        public EntityType Type { get; set; }
    }

    public class MappedEntityCollection
    {
        public List<MappedEntity> List { get; } = new List<MappedEntity>();

        public IEnumerable<string> GetExternalOUs() => List.Where(e => e.Type == MappedEntity.EntityType.OU).Select(e => e.ExternalName);

        public IEnumerable<string> GetExternalGroups() => List.Where(e => e.Type == MappedEntity.EntityType.Group).Select(e => e.ExternalName);
    }

    public class ImportDefaultValueField
    {
        public int FieldID { get; set; }
        public string DefaultValue { get; set; }
    }

    /// <summary>
    /// The log of an import rule's run, kept for its record and written to the event log.
    /// </summary>
    public class ImportRuleLogger
    {
        private readonly StringBuilder _text = new StringBuilder();

        public bool ExtraLogging { get; set; }

        public string Text => _text.ToString();

        public void LogInformation(string message) => LogInformation(message, MqEventLog.EventLogLevel.Information);

        /// <summary>
        /// Only messages of the event log's level or more important go into the rule's log.
        /// </summary>
        public void LogInformation(string message, MqEventLog.EventLogLevel level)
        {
            MqEventLog.LogInformation(message, level);
            if (((int)level & 0xFFFF) <= MqEventLog.CurrentLogLevel && !string.IsNullOrEmpty(message)) _text.AppendLine(message);
        }

        public void Clear() => _text.Clear();
    }
}
