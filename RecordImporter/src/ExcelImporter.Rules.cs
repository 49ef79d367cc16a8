using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;

using MqCenCore;
using MqUtilsNET;
using EventLog = MqUtilsNET.MqEventLog;

namespace RecordImporter
{
    public partial class ExcelImporter
    {
        /// <summary>
        /// For each due Excel rule of users, imports every file waiting in the rule's folder of
        /// the external imports folder, then finishes the rule's run. It returns when done.
        /// </summary>
        public void ImportUsers()
        {
            try
            {
                this.Setup();
                ImportRuleFolders(ImportRule.ImportEntityType.User, this._session.Projects.GetUsersProject(),
                    (file, rule) => ImportUsersFromFile(file, new UserImportRule(_session, rule)));
            }
            catch (Exception e)
            {
                EventLog.LogError(e);
            }
        }

        /// <summary>
        /// For each due Excel rule of assets, imports every file waiting in the rule's folder of
        /// the external imports folder, then finishes the rule's run. It returns when done.
        /// </summary>
        public void ImportAssets()
        {
            try
            {
                ImportRuleFolders(ImportRule.ImportEntityType.Device, this._session.Projects.Get(VNProject.ProjTemplate.Assets),
                    (file, rule) => ImportAssetsFromFile(file, new AssetsImportRule(_session, rule)));
            }
            catch (Exception e)
            {
                EventLog.LogError(e);
            }
        }

        private void ImportRuleFolders(ImportRule.ImportEntityType entityType, VNProject project, Func<string, ImportRule, bool> importFile)
        {
            foreach (ImportRule rule in ImportRuleCollection.Load(entityType, ImportRule.SourceSystemType.Excel, this._session).Where(r => r.IsTimeToRun()))
            {
                rule.InitializeImport(false);
                VNAttachmentCollection files = GetExternalImportFolderFiles(project, rule);
                int processed = 0;
                if (files != null)
                {
                    foreach (VNAttachment file in files)
                    {
                        rule.TotalProcessed = 0;
                        importFile(file.Name, rule);
                        processed += rule.TotalProcessed;
                    }
                }
                rule.TotalProcessed = processed;
                rule.FinalizeImport();
                rule.SetLastRunData();
            }
        }

        /// <summary>
        /// Imports the rows of one file as assets, adding new ones and updating those found by
        /// external ID or serial number, then backs the file up. Returns true only when the file
        /// was read and imported; exceptions are logged, never thrown.
        /// </summary>
        public bool ImportAssetsFromFile(string filePath, AssetsImportRule assetsImpRule)
        {
            bool ret = false;

            try
            {
                if (!string.IsNullOrEmpty(filePath) && File.Exists(filePath))
                {
                    ImportRule rule = assetsImpRule.ImpRuleDefinition;
                    DataTable all_data = GetSrcData(filePath, true);
                    if (all_data != null)
                    {
                        VNProject assetsProj = this._session.Projects.Get(VNProject.ProjTemplate.Assets);
                        ExcelAssetsDataConverter converter = new ExcelAssetsDataConverter(this._session, rule);
                        converter.LoadAdditionalMappings(all_data, assetsProj, rule);

                        List<DataRow> rows = all_data.Rows.Cast<DataRow>().ToList();
                        ImportProcessParameters parameters = new ImportProcessParameters { LogNumber = LOG_NUMBER, FirstLogHeader = "Importing assets from " + filePath + ", rows: " + rows.Count };
                        ImportProcess<DataRow, AssetBase, List<DataRow>> process = new ImportProcess<DataRow, AssetBase, List<DataRow>>(assetsProj, rule, parameters);
                        process.Import(rows, ref rows, converter);

                        rule.Logger.LogInformation(DateTime.Now + ": Finished importing assets from the file:" + filePath);
                        MqFileUtils.Backup(filePath, false);
                        ret = true;
                    }
                }
            }
            catch (Exception e)
            {
                EventLog.LogError(e);
            }

            return ret;
        }
    }

    /// <summary>
    /// The import rule of a file of assets.
    /// </summary>
    public class AssetsImportRule
    {
        /// <summary>
        /// For a file that no saved rule describes: it imports from Excel with the file's own
        /// columns.
        /// </summary>
        public AssetsImportRule(MqCensusSessionCore session) : this(session, new ImportRule(session) { ImportSource = (int)ImportRule.SourceSystemType.Excel })
        {
        }

        public AssetsImportRule(MqCensusSessionCore session, ImportRule rule)
        {
            ImpRuleDefinition = rule;
        }

        public ImportRule ImpRuleDefinition { get; }
    }

    /// <summary>
    /// Prepares the rows of a file of users: maps the columns named after the users' fields, and
    /// converts departments, jobs and choices.
    /// </summary>
    internal class ExcelUsersDataConverter
    {
        public void LoadAdditionalMappings(DataTable records, VNProject usersProject, ImportRule rule)
        {
            new ExcelDataConverter().LoadAdditionalMappings(records, usersProject, rule);
        }

        public void ConvertAll(DataTable records, MqCensusSessionCore session, ImportRule rule)
        {
            try
            {
                UserDataConverter converter = new UserDataConverter(session) { ImportRule = rule };
                foreach (DataRow record in records.Rows)
                {
                    converter.ConvertMappedDataRow(record, records.Columns);
                }
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
            }
        }
    }
}
