using CyneZo;
using MqUtilsNET;

using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;

namespace MqCenCore
{
    /// <summary>
    /// Runs the import rules of the external connectors. A rule reads the CSV file that its
    /// connector's exporter left in the data export folder (the rule's ImportFiles) and adds or
    /// updates one record of its project per row: a column named as a field of the project
    /// fills that field, and the rule's UniqueFields match the row to an existing record.
    /// </summary>
    public class ImportManagerTool
    {
        /// <summary>
        /// The rule's configuration record ID is RULE_ID_BASE + its number.
        /// </summary>
        public enum ImportRuleID
        {
            CM_Active_Directory_Users = 1,
            CM_Computer_List = 2,
            CM_Discovered_Software_List = 3,
            CM_Collection = 4,
            CM_Collection_Members = 5,
            CM_Assets_with_Last_Logged_On_User = 6,
            CM_Installed_Software_List = 7,
            Import_SW_Computer_List = 8,
            Import_SW_Software_List = 9,
            Import_LD_Computer_List = 10,
            Import_MSSQL_DB_Instances = 11,
            Import_MSSQL_Instance_List = 12,
            Read_MSLive_List = 13,
            Import_MSLive_Enterprise_Server = 14
        }

        public const int RULE_ID_BASE = 3000;

        private static readonly Dictionary<ImportRule.ImportEntityType, VNProject.ProjTemplate> EntityProjects = new Dictionary<ImportRule.ImportEntityType, VNProject.ProjTemplate>
        {
            { ImportRule.ImportEntityType.User, VNProject.ProjTemplate.Users },
            { ImportRule.ImportEntityType.Device, VNProject.ProjTemplate.Assets },
            { ImportRule.ImportEntityType.SWInstallation, VNProject.ProjTemplate.SWInstallations }
        };

        /// <summary>
        /// Imports the rule's file in a trusted session of its own. A missing file imports
        /// nothing; errors are logged, never thrown.
        /// </summary>
        public void Import(ImportRuleID ruleID)
        {
            MqCensusSessionCore session = null;
            try
            {
                session = MqCensusSessionCore.OpenServiceSession();
                if (session != null)
                {
                    ImportRule rule = ImportRuleCollection.Get(RULE_ID_BASE + (int)ruleID, session);
                    if (rule == null)
                        MqEventLog.LogWarning("ImportManagerTool.Import: there is no import rule " + ruleID);
                    else if (rule.Enabled)
                        Import(session, rule);
                }
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
            }
            session?.CloseSession();
        }

        private static void Import(MqCensusSessionCore session, ImportRule rule)
        {
            string file = Path.Combine(BRAVOVIOInstallationPaths.DataExportFolder(), rule.DtsRecord.GetFieldValueS(ConfigurationItem.DtsFields.ImportFiles));
            if (!File.Exists(file))
            {
                MqEventLog.LogWarning("ImportManagerTool.Import: the file " + file + " of the import rule " + rule.Name + " does not exist");
                return;
            }
            ImportRule.ImportEntityType entityType = (ImportRule.ImportEntityType)rule.DtsRecord.GetFieldValueL(ConfigurationItem.DtsFields.ImportEntityType);
            VNProject project = session.Projects.Get(EntityProjects[entityType]);
            DataTable table = CSV.CSVFileToDataSet(file, true, true);

            rule.InitializeImport(false);
            foreach (DataRow row in table?.Rows.Cast<DataRow>() ?? Enumerable.Empty<DataRow>())
            {
                ImportRow(session, project, entityType, rule, row);
                rule.TotalProcessed++;
            }
            rule.FinalizeImport();
            rule.SetLastRunData();
        }

        /// <summary>
        /// A choice that the field lacks is added to its choices. A row without a value for each
        /// of the rule's UniqueFields is skipped as an error.
        /// </summary>
        private static void ImportRow(MqCensusSessionCore session, VNProject project, ImportRule.ImportEntityType entityType, ImportRule rule, DataRow row)
        {
            FieldValueCollection values = project.FieldValuesToSave();
            foreach (DataColumn column in row.Table.Columns)
            {
                Field field = project.Fields.GetField(column.ColumnName, true);
                string value = VNDataRow.Get(row, column.ColumnName);
                if (field == null || value == "") continue;
                if (field.DataType == DataType.SingleChoice && !string.IsNullOrEmpty(field.ChoiceTable) && !MqCenUtils.IsNumeric(value) && field.ChoiceValues.FindID(value) == ChoiceTable.NOT_FOUND)
                    field.ChoiceValues.AddChoiceToDB(value);
                values.Add(field, value);
            }

            SQLStatementBuilder sql = new SQLStatementBuilder();
            foreach (string uniqueField in rule.UniqueFields)
            {
                Field field = project.Fields.GetField(uniqueField, true);
                string value = field == null ? "" : values.GetValueS(field.ID);
                if (value == "")
                {
                    rule.Logger.LogInformation("A row without " + uniqueField + " is skipped");
                    rule.TotalErrors++;
                    return;
                }
                sql.AddEqualCondition(field.Name, value);
            }

            if (entityType == ImportRule.ImportEntityType.SWInstallation)
            {
                SQLStatementBuilder asset = new SQLStatementBuilder();
                asset.AddEqualCondition(Asset.DtsFields.ComputerName, values.GetValueS(SWInstallation.DtsFields.ComputerName));
                int[] assetIDs = session.Projects.Get(VNProject.ProjTemplate.Assets).Records.GetIDs(asset);
                if (assetIDs.Length > 0) values.Add(SWInstallation.DtsFields.Asset, assetIDs.Min());
            }

            // Without UniqueFields every row is a new record.
            int[] ids = rule.UniqueFields.Length == 0 ? new int[0] : project.Records.GetIDs(sql);
            if (ids.Length > 0 && project.Records.Update(new[] { ids.Min() }, values))
                rule.TotalSynchronized++;
            else if (ids.Length == 0 && project.Records.Create(values) > 0)
                rule.TotalAdded++;
            else
                rule.TotalErrors++;
        }
    }
}
