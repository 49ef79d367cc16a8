/*
 * Brings an installation to its expected state on every service pass. ForceSetup makes the folders
 * and writes the logon info and session files only when they are missing. It then opens a trusted
 * session and creates or extends each table through CreateTable. After that it inserts whichever
 * project rows, field definitions, choices and configuration records are absent. Every step checks
 * before it writes, so a repeat run adds only what is new, such as a column or enum member added
 * to the code.
 */
using CyneZo;
using MqUtilsNET;

using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Reflection;

namespace MqCenCore
{
    public class SetupParams
    {
        public bool ExecutedFromDailyTask { get; set; }
    }

    /// <summary>
    /// Creates or brings up to date the installation: its folders, the logon info and session
    /// files, the data stores, every project with its table and fields, and the configuration
    /// records. What exists already is left as it is, so a second run changes nothing.
    /// </summary>
    public partial class ApplicationSetup
    {
        /// <summary>
        /// Written into a new logon info file as its user; the session is then opened as whatever
        /// user that file names.
        /// </summary>
        public const string SERVICE_USER = "VNService";
        /// <summary>
        /// Written as the public URL of a new session file.
        /// </summary>
        public const string DEFAULT_PUBLIC_URL = "http://localhost/connect/";
        /// <summary>
        /// Scheduled tasks start enabled, once a day.
        /// </summary>
        public const int DEFAULT_INTERVAL_MINUTES = 1440;

        /// <summary>
        /// A new session file lists each store as one line of enum name and file, for example
        /// "DATASTORE_DTSDB=dts.db".
        /// </summary>
        private static readonly Dictionary<VNDataStore.DataStoreType, string> StoreFiles = new Dictionary<VNDataStore.DataStoreType, string>
        {
            { VNDataStore.DataStoreType.DATASTORE_DTSDB, "dts.db" },
            { VNDataStore.DataStoreType.DATASTORE_WEB, "web.db" },
            { VNDataStore.DataStoreType.cenUsers, "users.db" },
            { VNDataStore.DataStoreType.Mail, "mail.db" }
        };

        /// <summary>
        /// Choice tables whose choices are the members of an enum, with its numbers as IDs.
        /// </summary>
        private static readonly Dictionary<string, Type> ChoiceSeeds = new Dictionary<string, Type>
        {
            { UserAccount.DtsFields.Category.ChoiceTable, typeof(UserAccount.CategoryEnum) },
            { Asset.DtsFields.AssetType.ChoiceTable, typeof(Asset.AssetType) }
        };

        /// <summary>
        /// One project to set up. Its template's number is also its project ID, and Fields is the
        /// class whose static DeclaredDtsField fields are its columns. Features is stored as given,
        /// ';'-joined.
        /// </summary>
        private class ProjectDefinition
        {
            public VNProject.ProjTemplate Template;
            public string Name;
            public string Table;
            public VNDataStore.DataStoreType Store;
            public Type Fields;
            public string Features = "";
        }

        /// <summary>
        /// SetupProject turns each entry into a project row, a data table in its Store, its choice
        /// tables and its field definitions.
        /// </summary>
        private static readonly ProjectDefinition[] Projects =
        {
            new ProjectDefinition { Template = VNProject.ProjTemplate.Configuration, Name = "Configuration", Table = "tblConfigurationItems", Store = VNDataStore.DataStoreType.DATASTORE_DTSDB, Fields = typeof(ConfigurationItem.DtsFields) },
            new ProjectDefinition { Template = VNProject.ProjTemplate.Asset, Name = "Resources", Table = Asset.Defs.AssetsTableName, Store = VNDataStore.DataStoreType.DATASTORE_DTSDB, Fields = typeof(Asset.DtsFields) },
            new ProjectDefinition { Template = VNProject.ProjTemplate.Users, Name = "Users", Table = UserAccount.Defs.UsersTableName, Store = VNDataStore.DataStoreType.cenUsers, Fields = typeof(UserAccount.DtsFields) },
            new ProjectDefinition { Template = VNProject.ProjTemplate.SWInstallations, Name = "SWInstallations", Table = SWInstallation.Defs.SWInstallationsTableName, Store = VNDataStore.DataStoreType.DATASTORE_DTSDB, Fields = typeof(SWInstallation.DtsFields) },
            new ProjectDefinition { Template = VNProject.ProjTemplate.MoneyTransactions, Name = "MoneyTransactions", Table = MoneyTransaction.Defs.MoneyTransactionsTableName, Store = VNDataStore.DataStoreType.DATASTORE_DTSDB, Fields = typeof(MoneyTransaction.DtsFields) },
            new ProjectDefinition { Template = VNProject.ProjTemplate.EMails, Name = "EMails", Table = EMailMessage.Defs.EMailsTableName, Store = VNDataStore.DataStoreType.Mail, Fields = typeof(EMailMessage.DtsFields),
                Features = VNProject.ProjectFeature.ECDM + ";" + VNProject.ProjectFeature.Notifications }
        };

        /// <summary>
        /// The service pass runs this before its tasks.
        /// </summary>
        public void Setup(SetupParams setupParams)
        {
            ForceSetup();
        }

        public void ForceSetup()
        {
            try
            {
                MqEventLog.LogInformation("Application setup of " + BRAVOVIOInstallationPaths.InstallationFolder());
                foreach (string folder in new[] { BRAVOVIOInstallationPaths.InstallationFolder(), BRAVOVIOInstallationPaths.DataExportFolder(),
                    BRAVOVIOInstallationPaths.ExternalImportsFolder(), BRAVOVIOInstallationPaths.CommonFilesMQFolder(), BRAVOVIOInstallationPaths.TempFolder(),
                    WindowsService.ServicesFolder() })
                {
                    // CreateDirectory succeeds for folders that already exist and creates missing
                    // parents, so repeating it changes nothing.
                    Directory.CreateDirectory(folder);
                }

                string logonInfoFile = VNLogonInfoFile.GetServiceLogonInfoFile();
                // The file is written only when missing; an existing file is read as it is, even
                // if its user or session path differ from the defaults.
                if (!File.Exists(logonInfoFile))
                    File.WriteAllLines(logonInfoFile, new[] { VNLogonInfoFile.KEY_USER + "=" + SERVICE_USER, VNLogonInfoFile.KEY_SESSION_FILE + "=" + BRAVOVIOInstallationPaths.SessionFile() });
                VNLogonInfoFile logonInfo = new VNLogonInfoFile(logonInfoFile);
                // The session file path comes from the logon info and may differ from the default.
                // The file is written there only when missing, with one line per store plus the
                // public URL.
                if (!File.Exists(logonInfo.CenSessionFile))
                    File.WriteAllLines(logonInfo.CenSessionFile, StoreFiles.Select(s => s.Key + "=" + s.Value).Concat(new[] { MqCensusSessionCore.KEY_PUBLIC_URL + "=" + DEFAULT_PUBLIC_URL }));

                MqCensusSessionCore session = new MqCensusSessionCore();
                // Without a session no store can be reached, so setup logs a warning and stops;
                // the folders and files made above remain.
                if (!session.OpenTrustedSession(logonInfo.User, logonInfo.CenSessionFile, VNLogonInfoFile.CenSessionKey))
                {
                    MqEventLog.LogWarning("Application setup could not open a session");
                    return;
                }
                // Opening a store creates its database file.
                foreach (VNDataStore store in session.DataStores.All)
                    store.ExecuteScalar("SELECT 1");
                VNDataStore dts = session.DataStore(VNDataStore.DataStoreType.DATASTORE_DTSDB);
                // The projects table's ID is not AUTOINCREMENT, because SetupProject writes each
                // template's number as the ID.
                CreateTable(dts, VNProjectCollection.PROJECTS_TABLE, new[] { VNProject.FLD_ID + " INTEGER PRIMARY KEY", VNProject.FLD_NAME + " TEXT COLLATE NOCASE",
                    VNProject.FLD_TEMPLATE_ID + " INTEGER", VNProject.FLD_TABLE_NAME + " TEXT", VNProject.FLD_TABLE_DS_TYPE + " INTEGER", VNProject.FLD_FEATURES + " TEXT" });
                // One column per constant in DtsFieldDef.FieldNames, typed by the first letter of
                // its name: a name starting with "t" gives TEXT and any other gives INTEGER. Each
                // public field there is cast to string, so each must hold a column name.
                CreateTable(dts, FieldCollection.FIELDS_TABLE, new[] { FieldCollection.FLD_PROJECT_ID + " INTEGER" }
                    .Concat(typeof(DtsFieldDef.FieldNames).GetFields().Select(f => (string)f.GetValue(null)).Select(c => c + (c.StartsWith("t") ? " TEXT" : " INTEGER"))).ToArray());

                // DEFAULT 0 also fills these columns in rows that existed before ALTER TABLE added
                // them.
                CreateTable(dts, MappedField.MAPPINGS_TABLE, new[] { RecordCollection.FLD_ID + " INTEGER PRIMARY KEY AUTOINCREMENT", MappedField.FLD_RULE_ID + " INTEGER",
                    MappedField.FLD_FIELD_ID + " INTEGER", MappedField.FLD_EXTERNAL_NAME + " TEXT COLLATE NOCASE", MappedField.FLD_DEFAULT_VALUE + " TEXT",
                    MappedField.FLD_DISABLED + " INTEGER DEFAULT 0", MappedField.FLD_CREATE_CHOICE + " INTEGER DEFAULT 0", MappedField.FLD_MAPPED_ENTITY + " INTEGER DEFAULT 0", MappedField.FLD_PROJECT_ID + " INTEGER DEFAULT 0" });

                CreateTable(dts, Query.QUERIES_TABLE, new[] { RecordCollection.FLD_ID + " INTEGER PRIMARY KEY", FieldCollection.FLD_PROJECT_ID + " INTEGER", VNProject.FLD_NAME + " TEXT" });
                CreateTable(dts, Query.CONDITIONS_TABLE, new[] { Query.FLD_QUERY_ID + " INTEGER", Query.FLD_FIELD_ID + " INTEGER", Query.FLD_OPERATOR + " TEXT", Query.FLD_VALUE + " TEXT" });
                SQLStatementBuilder query95 = new SQLStatementBuilder();
                query95.Select(RecordCollection.FLD_ID, Query.QUERIES_TABLE);
                query95.AddEqualCondition(RecordCollection.FLD_ID, Query.ASSETS_ALLOWED_TO_UPDATE_GOOGLE);
                // Every existence check in this class treats a DBNull.Value result as no matching
                // row.
                if (dts.ExecuteScalar(query95) == DBNull.Value)
                {
                    SQLStatementBuilder insert = new SQLStatementBuilder();
                    insert.Start_Insert(Query.QUERIES_TABLE);
                    // The fixed ID lets the check above find the row on the next run. Its project
                    // is the Asset template's number, which SetupProject also uses as that
                    // project's ID.
                    insert.AddUpdateSet(RecordCollection.FLD_ID, Query.ASSETS_ALLOWED_TO_UPDATE_GOOGLE);
                    insert.AddUpdateSet(FieldCollection.FLD_PROJECT_ID, (int)VNProject.ProjTemplate.Asset);
                    insert.AddUpdateSet(VNProject.FLD_NAME, "Assets allowed to update Google");
                    dts.ExecuteScalar(insert);
                }

                // Projects come first, because the configuration records below go into the
                // Configuration project's table, which SetupProject creates.
                foreach (ProjectDefinition project in Projects)
                    SetupProject(session, project);
                SetupAssetMaintenance(dts);
                // The session reads the projects when first asked, which is only now.
                SetupConfigurationItems(session);
                SetupConnectorImportRules(session);
                SetupMailIntegrations(session);
                // View sessions, web views and icons live in the web store; the list layouts table
                // sits in the DTS store.
                VNDataStore web = session.DataStore(VNDataStore.DataStoreType.DATASTORE_WEB);
                CreateTable(web, ViewSessionMgr.VIEW_SESSIONS_TABLE, new[] { ViewSessionMgr.FLD_ID + " INTEGER PRIMARY KEY AUTOINCREMENT", ViewSessionMgr.FLD_PROJECT_NAME + " TEXT",
                    ViewSessionMgr.FLD_VD_NAME + " TEXT", ViewSessionMgr.FLD_VIEW_ID + " INTEGER", ViewSessionMgr.FLD_LOGON_NAME + " TEXT", ViewSessionMgr.FLD_TOKEN + " TEXT", ViewSessionMgr.FLD_EXPIRATION + " DATETIME" });
                CreateTable(web, WebViewGenerator.WEB_VIEWS_TABLE, new[] { WebViewGenerator.FLD_ID + " INTEGER PRIMARY KEY AUTOINCREMENT", WebViewGenerator.FLD_PROJECT_ID + " INTEGER",
                    WebViewGenerator.FLD_NAME + " TEXT", WebViewGenerator.FLD_FIELDS + " TEXT", WebViewGenerator.FLD_PENDING + " INTEGER DEFAULT 0", WebViewGenerator.FLD_GENERATED + " DATETIME",
                    WebViewAttributeCollection.FLD_TRIGGER_VALUE + " TEXT" });
                CreateTable(dts, ListLayout.LIST_LAYOUTS_TABLE, new[] { RecordCollection.FLD_ID + " INTEGER PRIMARY KEY", FieldCollection.FLD_PROJECT_ID + " INTEGER", VNProject.FLD_NAME + " TEXT", ListLayout.FLD_FIELDS + " TEXT" });
                CreateTable(web, DisplayPic.ICONS_TABLE, new[] { "nID INTEGER PRIMARY KEY AUTOINCREMENT", "nProjectID INTEGER", "nViewID INTEGER", "nRecordID INTEGER DEFAULT 0",
                    "nTypeID INTEGER DEFAULT 0", "tPath TEXT", "nPathType INTEGER DEFAULT 0" });
                session.CloseSession();
            }
            catch (Exception ex)
            {
                // A failure is logged rather than thrown, so the caller's pass goes on; the steps
                // after the failing one wait for the next call.
                MqEventLog.LogError(ex);
            }
        }

        /// <summary>
        /// Inserts the project row when its ID is missing and creates or extends its data table in
        /// its own store. It creates its choice tables in the DTS store and adds a field definition
        /// for each declared field not yet stored. An existing project row is never updated, so
        /// changing Name, Table or Features in Projects does not reach an installed project.
        /// </summary>
        private static void SetupProject(MqCensusSessionCore session, ProjectDefinition project)
        {
            VNDataStore dts = session.DataStore(VNDataStore.DataStoreType.DATASTORE_DTSDB);
            // For example, ProjTemplate.Configuration's number becomes both the row's FLD_ID and
            // its FLD_TEMPLATE_ID.
            int projectID = (int)project.Template;
            SQLStatementBuilder exists = new SQLStatementBuilder();
            exists.Select(VNProject.FLD_ID, VNProjectCollection.PROJECTS_TABLE);
            exists.AddEqualCondition(VNProject.FLD_ID, projectID);
            if (dts.ExecuteScalar(exists) == DBNull.Value)
            {
                SQLStatementBuilder insert = new SQLStatementBuilder();
                insert.Start_Insert(VNProjectCollection.PROJECTS_TABLE);
                insert.AddUpdateSet(VNProject.FLD_ID, projectID);
                insert.AddUpdateSet(VNProject.FLD_NAME, project.Name);
                insert.AddUpdateSet(VNProject.FLD_TEMPLATE_ID, projectID);
                insert.AddUpdateSet(VNProject.FLD_TABLE_NAME, project.Table);
                insert.AddUpdateSet(VNProject.FLD_TABLE_DS_TYPE, (int)project.Store);
                insert.AddUpdateSet(VNProject.FLD_FEATURES, project.Features);
                dts.ExecuteScalar(insert);
            }

            List<DeclaredDtsField> fields = DeclaredFields(project.Fields);
            // ID and revision are declared here with their own types. Declared fields with the
            // ID's field ID or the revision's name are therefore left out, so no column appears
            // twice. Every other field gets the type from ColumnType.
            CreateTable(session.DataStore(project.Store), project.Table, new[] { RecordCollection.FLD_ID + " INTEGER PRIMARY KEY AUTOINCREMENT", DtsRecord.FLD_REVISION + " INTEGER DEFAULT 1" }
                .Concat(fields.Where(f => f.ID != DtsRecord.FLD_ID_ID && f.Name != DtsRecord.FLD_REVISION).Select(f => f.Name + " " + ColumnType(f.DataType))).ToArray());

            // Choice tables are in the DTS store, whichever store the project's table is in.
            foreach (DeclaredDtsField field in fields.Where(f => f.ChoiceTable != null))
            {
                // The standard choice columns; on an existing table CreateTable adds only those it
                // lacks.
                CreateTable(dts, field.ChoiceTable, new[] { ChoiceTable.FLD_ID + " INTEGER PRIMARY KEY AUTOINCREMENT", ChoiceTable.FLD_NAME + " TEXT COLLATE NOCASE",
                    ChoiceTable.FLD_ALIAS + " TEXT COLLATE NOCASE", ChoiceTable.FLD_IMPORTED + " DATETIME" });
                // Only tables listed in ChoiceSeeds are filled; other choice tables start empty.
                if (ChoiceSeeds.TryGetValue(field.ChoiceTable, out Type choices))
                    SeedChoices(dts, field.ChoiceTable, choices);
                // The second CreateTable call finds the standard columns already there and adds
                // only the five location columns, on a new install as well as an old one.
                if (field.ChoiceTable == VNLocationCollection.LOCATIONS_TABLE)
                    CreateTable(dts, field.ChoiceTable, new[] { VNLocation.FLD_LEVEL + " INTEGER", VNLocation.FLD_PARENT_ID + " INTEGER", VNLocation.FLD_COUNTRY + " TEXT",
                        VNLocation.FLD_CITY + " TEXT", VNLocation.FLD_STATUS + " INTEGER" });
            }

            // Reads the field definitions already stored for this project, so only declared fields
            // whose ID is missing are inserted and existing definitions are never changed.
            FieldCollection existing = new FieldCollection(session.DataStores, projectID);
            foreach (DeclaredDtsField field in fields.Where(f => !existing.Exists(f.ID)))
            {
                // Every new field can be queried and edited in the field editor. It names the
                // choice table's ID and name columns even when it has no choice table.
                DtsFieldDef def = new DtsFieldDef(field) { Table = project.Table, TableDSType = project.Store, CanQueryBy = true, EditableInFieldEditor = true,
                    ChoiceTable_IDField = ChoiceTable.FLD_ID, ChoiceTable_NameField = ChoiceTable.FLD_NAME };
                // Text fields get a size of 255, while their column is created without a length.
                if (field.DataType == DataType.Text) def.DataSize = 255;
                if (field.ChoiceTable != null)
                {
                    def.ChoiceTable = field.ChoiceTable;
                    def.ChoiceTable_DSType = VNDataStore.DataStoreType.DATASTORE_DTSDB;
                }
                SQLStatementBuilder insert = new SQLStatementBuilder();
                insert.Start_Insert(FieldCollection.FIELDS_TABLE);
                insert.AddUpdateSet(FieldCollection.FLD_PROJECT_ID, projectID);
                // The query string of the definition gives each column its value.
                var values = System.Web.HttpUtility.ParseQueryString(def.ToString());
                foreach (FieldInfo column in typeof(DtsFieldDef.FieldNames).GetFields())
                {
                    // Each FieldNames constant FLD_X is paired by name with the DtsFieldDef
                    // constant FLD_ID_X, whose number is the key in the query string; for example,
                    // FLD_NAME looks up FLD_ID_NAME. Every FieldNames constant therefore needs
                    // that partner, or GetField returns null and the setup run ends in the catch.
                    int key = (int)typeof(DtsFieldDef).GetField(column.Name.Replace("FLD_", "FLD_ID_")).GetValue(null);
                    string value = values[key.ToString()];
                    // A key missing from the query string leaves the column unset. "True" and
                    // "False" become 1 and 0, and any other value is stored as its text.
                    if (value != null) insert.AddUpdateSet((string)column.GetValue(null), value == "True" ? 1 : value == "False" ? (object)0 : value);
                }
                dts.ExecuteScalar(insert);
            }
        }

        /// <summary>
        /// Inserts one configuration record per member of three enums, typed as scheduled task,
        /// setting or property, with the member's number as record ID and its name as Name. Any
        /// record already under that ID stops the insert. Members that share a number across the
        /// enums therefore yield only the first one's record.
        /// </summary>
        private static void SetupConfigurationItems(MqCensusSessionCore session)
        {
            VNProject config = session.Projects.Get(VNProject.ProjTemplate.Configuration);
            VNDataStore store = config.DataStore(config.TableDSType);
            var items = Enum.GetValues(typeof(ConfigurationItem.RecordIDs)).Cast<Enum>().Select(e => (e, ConfigurationItem.TypeOption.ScheduledTask))
                .Concat(Enum.GetValues(typeof(ConfigurationItemManager.Setting)).Cast<Enum>().Select(e => (e, ConfigurationItem.TypeOption.Setting)))
                .Concat(Enum.GetValues(typeof(ConfigurationItemManager.Property)).Cast<Enum>().Select(e => (e, ConfigurationItem.TypeOption.Property)));
            foreach (var (item, type) in items)
            {
                int id = Convert.ToInt32(item);
                if (config.Records.GetRecord(id) != null) continue;
                SQLStatementBuilder insert = new SQLStatementBuilder();
                insert.Start_Insert(config.TableName);
                insert.AddUpdateSet(ConfigurationItem.DtsFields.ID.Name, id);
                insert.AddUpdateSet(ConfigurationItem.DtsFields.Type.Name, (int)type);
                insert.AddUpdateSet(ConfigurationItem.DtsFields.Name.Name, item.ToString());
                if (type == ConfigurationItem.TypeOption.ScheduledTask)
                {
                    // A connector runs once it is configured with an interval.
                    insert.AddUpdateSet(ConfigurationItem.DtsFields.Interval.Name, item.ToString().StartsWith("Connector") ? 0 : DEFAULT_INTERVAL_MINUTES);
                    insert.AddUpdateSet(ConfigurationItem.DtsFields.Enabled.Name, (int)YesNo.Values.Yes);
                    insert.AddUpdateSet(ConfigurationItem.DtsFields.Run_Now.Name, 0);
                }
                store.ExecuteScalar(insert);
            }
        }

        /// <summary>
        /// Adds the members of the enum that the table lacks: a number's first capitalised name
        /// is the choice's name, its other names are its aliases.
        /// </summary>
        private static void SeedChoices(VNDataStore store, string table, Type choices)
        {
            // Grouping by number makes enum names that share a value into one choice. For example,
            // members Laptop = 1 and laptop = 1 give choice 1 the name "Laptop" and the alias
            // "laptop".
            foreach (IGrouping<int, string> names in Enum.GetNames(choices).GroupBy(n => Convert.ToInt32(Enum.Parse(choices, n))))
            {
                SQLStatementBuilder exists = new SQLStatementBuilder();
                exists.Select(ChoiceTable.FLD_ID, table);
                exists.AddEqualCondition(ChoiceTable.FLD_ID, names.Key);
                // A choice whose ID exists is kept as it is, even if its name in the table has
                // been changed.
                if (store.ExecuteScalar(exists) != DBNull.Value) continue;
                // A group always holds at least one name, so First() is the fallback when no name
                // starts with an upper-case letter.
                string name = names.FirstOrDefault(n => char.IsUpper(n[0])) ?? names.First();
                SQLStatementBuilder insert = new SQLStatementBuilder();
                insert.Start_Insert(table);
                insert.AddUpdateSet(ChoiceTable.FLD_ID, names.Key);
                insert.AddUpdateSet(ChoiceTable.FLD_NAME, name);
                // A number with a single name gets an empty alias.
                insert.AddUpdateSet(ChoiceTable.FLD_ALIAS, string.Join(MultiChoiceValues.DELIMITER.ToString(), names.Where(n => n != name)));
                store.ExecuteScalar(insert);
            }
        }

        /// <summary>
        /// Creates the table with the columns, or adds the columns that it lacks.
        /// </summary>
        private static void CreateTable(VNDataStore store, string table, string[] columns)
        {
            DataSet ds = store.ExecuteQuery("PRAGMA table_info(" + table + ")");
            // Names are compared in lower case, since SQLite column names ignore case.
            List<string> existing = ds.Tables[0].Rows.Cast<DataRow>().Select(r => VNDataRow.Get(r, "name").ToLower()).ToList();
            if (existing.Count == 0)
                store.ExecuteNonQuery("CREATE TABLE " + table + " (" + string.Join(", ", columns) + ")");
            else
            {
                // The column name is the text before the first space of its definition, so "nPort
                // INTEGER" is checked as "nport". Columns are only added, never dropped or
                // retyped.
                foreach (string column in columns.Where(c => !existing.Contains(c.Split(' ')[0].ToLower())))
                    store.ExecuteNonQuery("ALTER TABLE " + table + " ADD COLUMN " + column);
            }
        }

        private static List<DeclaredDtsField> DeclaredFields(Type holder)
        {
            // Only public static fields of type DeclaredDtsField count; other members of the
            // holder are ignored.
            return holder.GetFields(BindingFlags.Public | BindingFlags.Static).Where(f => f.FieldType == typeof(DeclaredDtsField))
                .Select(f => (DeclaredDtsField)f.GetValue(null)).ToList();
        }

        private static string ColumnType(DataType dataType)
        {
            // SingleChoice is stored as INTEGER like Number; any type not listed, such as Text,
            // becomes case-insensitive text.
            switch (dataType)
            {
                case DataType.Number:
                case DataType.SingleChoice:
                    return "INTEGER";
                case DataType.DateTime:
                    return "DATETIME";
                case DataType.Decimal:
                    return "DOUBLE";
                default:
                    return "TEXT COLLATE NOCASE";
            }
        }
    }
}
