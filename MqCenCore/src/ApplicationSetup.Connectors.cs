/*
 * Seeds the configuration project with one import rule per external connector file. Each row of
 * ConnectorImportRules becomes a configuration record whose ID is RULE_ID_BASE plus the rule's
 * enum number. Its name is the enum name, and its file is the connector folder joined with that
 * name plus ".csv". A rule whose ID already has a record is skipped, so edited rules keep their
 * settings and repeat runs add only the missing ones. ForceSetup calls it after
 * SetupConfigurationItems, when the configuration project's table already exists.
 */
using CyneZo;
using MqUtilsNET;

using System.IO;

namespace MqCenCore
{
    public partial class ApplicationSetup
    {
        /// <summary>
        /// The import rules of the external connectors (ImportManagerTool): the connector's folder
        /// under the data export folder, the entity that the file's rows are, and the columns
        /// that match a row to a record.
        /// </summary>
        private static readonly (ImportManagerTool.ImportRuleID Rule, string Folder, ImportRule.ImportEntityType Entity, string UniqueFields)[] ConnectorImportRules =
        {
            (ImportManagerTool.ImportRuleID.CM_Active_Directory_Users, "SCCM", ImportRule.ImportEntityType.User, "UserName"),
            (ImportManagerTool.ImportRuleID.CM_Computer_List, "SCCM", ImportRule.ImportEntityType.Device, "ComputerName"),
            (ImportManagerTool.ImportRuleID.CM_Discovered_Software_List, "SCCM", ImportRule.ImportEntityType.SWInstallation, "Name;ComputerName"),
            // A collection's users, with the collection among their Groups.
            (ImportManagerTool.ImportRuleID.CM_Collection, "SCCM", ImportRule.ImportEntityType.User, "UserName"),
            // A collection's devices, with the collection as their Organizational_Unit.
            (ImportManagerTool.ImportRuleID.CM_Collection_Members, "SCCM", ImportRule.ImportEntityType.Device, "ComputerName"),
            (ImportManagerTool.ImportRuleID.CM_Assets_with_Last_Logged_On_User, "SCCM", ImportRule.ImportEntityType.Device, "ComputerName"),
            (ImportManagerTool.ImportRuleID.CM_Installed_Software_List, "SCCM", ImportRule.ImportEntityType.SWInstallation, "Name;ComputerName"),
            (ImportManagerTool.ImportRuleID.Import_SW_Computer_List, "Solarwinds", ImportRule.ImportEntityType.Device, "ComputerName"),
            (ImportManagerTool.ImportRuleID.Import_SW_Software_List, "Solarwinds", ImportRule.ImportEntityType.SWInstallation, "Name;ComputerName"),
            (ImportManagerTool.ImportRuleID.Import_LD_Computer_List, "VAM", ImportRule.ImportEntityType.Device, "ComputerName"),
            (ImportManagerTool.ImportRuleID.Import_MSSQL_DB_Instances, "VAM", ImportRule.ImportEntityType.SWInstallation, "Name;ComputerName"),
            (ImportManagerTool.ImportRuleID.Import_MSSQL_Instance_List, "VAM", ImportRule.ImportEntityType.Device, "ComputerName"),
            (ImportManagerTool.ImportRuleID.Read_MSLive_List, "VAM", ImportRule.ImportEntityType.Device, "ComputerName"),
            (ImportManagerTool.ImportRuleID.Import_MSLive_Enterprise_Server, "VAM", ImportRule.ImportEntityType.Device, "ComputerName")
        };

        /// <summary>
        /// Adds the connector import rules that the configuration lacks, enabled, each reading
        /// "folder/rule name.csv".
        /// </summary>
        private static void SetupConnectorImportRules(MqCensusSessionCore session)
        {
            VNProject config = session.Projects.Get(VNProject.ProjTemplate.Configuration);
            VNDataStore store = config.DataStore(config.TableDSType);
            foreach (var (rule, folder, entity, uniqueFields) in ConnectorImportRules)
            {
                // This offset ID serves as both the existence check below and the record's ID
                // column, so it is what lets the next run find the rule again.
                int id = ImportManagerTool.RULE_ID_BASE + (int)rule;
                if (config.Records.GetRecord(id) != null) continue;
                SQLStatementBuilder insert = new SQLStatementBuilder();
                insert.Start_Insert(config.TableName);
                // The ID is written explicitly rather than left to AUTOINCREMENT, so the lookup
                // above finds the row next time.
                insert.AddUpdateSet(ConfigurationItem.DtsFields.ID.Name, id);
                insert.AddUpdateSet(ConfigurationItem.DtsFields.Type.Name, (int)ConfigurationItem.TypeOption.ImportRule);
                insert.AddUpdateSet(ConfigurationItem.DtsFields.Name.Name, rule.ToString());
                // Connector rules start enabled, unlike the Google rule in ConfigurationSetupData,
                // which starts disabled.
                insert.AddUpdateSet(ConfigurationItem.DtsFields.Enabled.Name, (int)YesNo.Values.Yes);
                insert.AddUpdateSet(ConfigurationItem.DtsFields.ImportSource.Name, (int)ImportRule.SourceSystemType.ExternalConnector);
                insert.AddUpdateSet(ConfigurationItem.DtsFields.ImportEntityType.Name, (int)entity);
                // The enum name gives the file name: CM_Computer_List becomes the folder joined
                // with "CM_Computer_List.csv", a path relative to the folder named in the table's
                // summary.
                insert.AddUpdateSet(ConfigurationItem.DtsFields.ImportFiles.Name, Path.Combine(folder, rule + ".csv"));
                // Several key columns are joined with ';', as in "Name;ComputerName" for software
                // installations.
                insert.AddUpdateSet(ConfigurationItem.DtsFields.UniqueFields.Name, uniqueFields);
                // ExecuteScalar only runs the insert; its result is not read.
                store.ExecuteScalar(insert);
            }
        }
    }
}
