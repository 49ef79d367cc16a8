/*
 * Loads a tabular source file (.xlsx, .xls, .csv or .json) into a DataTable and runs it through
 * the user import pipeline, and lists candidate import files in a folder as an attachment
 * collection. ImportUsers calls Setup and then ImportUsersFromFile on a worker thread.
 * ImportUsersFromFile reads the file through GetSrcData, applies the converter's mappings, hands
 * the rows to the UserImportRule, and then restores and backs up the source file. Most methods
 * catch every exception, log it through MqEventLog and return null or false, so callers see a
 * failed read only as a missing result. The folder helpers share one private GetFolderFiles that
 * filters by the same four extension constants that GetSrcData dispatches on.
 */
using System;
using System.Collections.Generic;
using System.Data.OleDb;
using System.Data;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

using MqCenCore;
using MqUtilsNET;
using CyneZo;
using ExcelDataReader;
using EventLog = MqUtilsNET.MqEventLog;

namespace RecordImporter
{
    public partial class ExcelImporter
    {
        /// <summary>
        /// Extension suffixes shared by GetSrcData, which picks a reader with them, and
        /// GetFolderFiles, which picks candidate files with them. A new format needs an entry in
        /// both places.
        /// </summary>
        const string EXT_XLSX = ".xlsx";
        const string EXT_XLS = ".xls";
        const string EXT_CSV = ".csv";
        const string EXT_JSON = ".json";
        public const int LOG_NUMBER = 1;

        /// <summary>
        /// Session used to reach the projects, the users project and the configuration template;
        /// each import rule built here gets the same session.
        /// </summary>
        private readonly MqCensusSessionCore _session;

        public ExcelImporter(MqCensusSessionCore session)
        {
            _session = session;
        }

        /// <summary>
        /// Setup runs synchronously on the caller's thread, and only the file import moves to the
        /// thread pool. Because the method is async void, callers cannot await it and the bool from
        /// ImportUsersFromFile is discarded. With the default empty path, ImportUsersFromFile
        /// returns false without reading anything.
        /// </summary>
        public async void ImportUsers(bool forceImports, string filePath = "")
        {
            this.Setup();
            await Task.Run(() => ImportUsersFromFile(filePath, new UserImportRule(_session)));
        }

        /// <summary>
        /// Builds ConfigurationSetupData from the System_Configurations template and enables its
        /// Google integration before any import work starts.
        /// </summary>
        private void Setup()
        {
            ConfigurationSetupData setupData = new ConfigurationSetupData(this._session.Projects.Template_Get(VNProject.ProjTemplate.System_Configurations));
            setupData.Setup_Google_Integration();
        }

        /// <summary>
        /// Returns true only when the file exists, its data loads into a non-null table, and every
        /// later step completes without throwing. An empty path, a missing file or an unreadable
        /// format returns false. Any exception is logged and also gives false.
        /// </summary>
        public bool ImportUsersFromFile(string filePath, UserImportRule userImpRule)
        {
            bool ret = false;

            try
            {
                // A null or empty path is checked first, so File.Exists is never called on it and
                // nothing is logged for it.
                if (!string.IsNullOrEmpty(filePath) && File.Exists(filePath))
                {
                    userImpRule.ImpRuleDefinition.Logger.LogInformation("Importing from " + filePath + "\r\n" + DateTime.Now.ToLongDateString() + " " + DateTime.Now.ToLongTimeString() + "\r\n");

                    //this has to be TRUE only for customers that dont send us all the users everytime
                    bool processOnlyTheDelta = false;
                    List<string> idsOfUnchangedRecords = null;

                    if (processOnlyTheDelta && filePath.EndsWith(EXT_CSV))
                    {
                        filePath = ReplaceWithDeltaFile(filePath, out idsOfUnchangedRecords);
                    }

                    Profiler profiler = new Profiler();

                    profiler.Start(@"ImportUsersFromFile");

                    // The true argument makes GetSrcData trim cell values for the Excel and CSV
                    // readers; JSON data is not trimmed.
                    DataTable all_data = GetSrcData(filePath, true);
                    // MqFileUtils.TmpFile is called before the table is checked, and its returned
                    // path is used later for MqFileUtils.UnTmpFile.
                    string originalFileBackupFilePath = MqFileUtils.TmpFile(filePath);

                    if (all_data != null)
                    {
                        VNProject usersProj = this._session.Projects.GetUsersProject();
                        ExcelUsersDataConverter converter = new ExcelUsersDataConverter();
                        // Additional mappings are loaded from the raw table before ConvertAll
                        // runs, so the conversion can use them; the two calls must keep this
                        // order.
                        converter.LoadAdditionalMappings(all_data, usersProj, userImpRule.ImpRuleDefinition);

                        userImpRule.ImpRuleDefinition.Logger.LogInformation(@"Rows to import:" + all_data.Rows.Count);
                        converter.ConvertAll(all_data, this._session, userImpRule.ImpRuleDefinition);

                        userImpRule.ImpRuleDefinition.Logger.LogInformation("Starting to import now", EventLog.EventLogLevel.Always);
                        // Every row is imported with only the built-in Users group passed as the
                        // group list.
                        userImpRule.Import(all_data, new string[] { UserGroup.BuiltinGroups.Users.Name });
                        // TotalProcessed is taken from the table's row count, not from anything
                        // that Import reports.
                        userImpRule.ImpRuleDefinition.TotalProcessed = all_data.Rows.Count;

                        userImpRule.ImpRuleDefinition.Logger.LogInformation(DateTime.Now + ": Finished importing users from the file:" + filePath);

                        // UnTmpFile runs only when TmpFile returned a non-blank path; the backup
                        // of filePath happens in either case.
                        if (!string.IsNullOrWhiteSpace(originalFileBackupFilePath))
                        {
                            MqFileUtils.UnTmpFile(filePath, originalFileBackupFilePath);
                        }
                        MqFileUtils.Backup(filePath, false);
                        ret = true;
                    }

                    profiler.Stop();
                    profiler.Finish();
                }
            }
            catch (Exception e)
            {
                // Errors from any step, including the converter and the import rule, end up here,
                // and the method returns false.
                EventLog.LogError(e);
            }

            return ret;
        }

        /// <summary>
        /// This function is a process for unburdening the system, The file sent by the customer contains N records everytime the file is sent.
        /// There are two files, the new one (filePath) and the most recent backup of the previous one. Everytime we get a new file from the client we 
        /// calculate the delta, therefore we only get the new records/users that have been added and removed so that we do not have to go through
        /// all of them, we deal with a much smaller amount everytime we import.
        /// </summary>
        /// <param name="filePath"></param>
        /// <param name="idsOfUnchangedRecords"></param>
        /// <returns></returns>
        public string ReplaceWithDeltaFile(string filePath, out List<string> idsOfUnchangedRecords)
        {
            // Falls back to the caller's path, so any failure or a missing previous file leaves
            // the full file to be processed.
            string processThisFilePath = filePath;
            idsOfUnchangedRecords = null;
            try
            {
                // The previous file is whatever MqFileUtils.GetMostRecentFile returns for the same
                // folder and base name with "bak"; if it returns null, no delta is built.
                FileInfo bakFile = MqFileUtils.GetMostRecentFile(Path.GetDirectoryName(filePath), Path.GetFileNameWithoutExtension(filePath), "bak", filePath);
                // The new-only lines go to filePath + "_add" and the old-only lines go to filePath
                // + "_rem", both next to the source file.
                if (bakFile != null && CreateDeltaFile(filePath, bakFile.FullName, filePath + "_add", filePath + "_rem"))
                {
                    // IDs are read from the full new file before it is backed up and before the
                    // returned path switches to the _add file.
                    idsOfUnchangedRecords = CSV.GetIDsOfRows(filePath);
                    MqFileUtils.Backup(filePath, false);
                    processThisFilePath = filePath + "_add";
                }
            }
            catch (Exception e)
            {
                EventLog.LogError(e);
            }
            return processThisFilePath;
        }

        /// <summary>
        /// Compares the two files line by line as exact strings, with no CSV parsing. Lines present
        /// only in the first file go to the third path, and lines present only in the second go to
        /// the fourth. Returns true once both are written. Any read or write error is logged and
        /// gives false.
        /// </summary>
        private bool CreateDeltaFile(string file1Path, string file2Path, string fileToCreate_InFirstNotInSecond, string fileToCreate_InSecondNotInFirst)
        {
            bool isDone = false;
            try
            {
                var lines1 = File.ReadLines(file1Path);
                var lines2 = File.ReadLines(file2Path);
                // Except uses set semantics, so duplicate lines appear once, and whitespace or
                // column-order changes count as different. Example: file1 {A,B,C} and file2
                // {B,C,D} give an _add file with A and a _rem file with D.
                var linesInFile1_ButNotInFile2 = lines1.Except(lines2); //IEnumerable<string>
                var linesInFile2_ButNotInFile1 = lines2.Except(lines1);
                if (linesInFile1_ButNotInFile2 != null)
                {
                    File.WriteAllLines(fileToCreate_InFirstNotInSecond, linesInFile1_ButNotInFile2);
                    if (linesInFile2_ButNotInFile1 != null)
                    {
                        File.WriteAllLines(fileToCreate_InSecondNotInFirst, linesInFile2_ButNotInFile1);
                    }
                    isDone = true;
                }
            }
            catch (Exception e)
            {
                EventLog.LogError(e);
            }
            return isDone;
        }

        /// <summary>
        /// Unlike ImportUsers, this does not call Setup first. It is async void, so the result of
        /// ImportAssetsFromFile is discarded.
        /// </summary>
        public async void ImportAssets(bool forceImports, string filePath = "")
        {
            await Task.Run(() => ImportAssetsFromFile(filePath, new AssetsImportRule(_session)));
        }

        /// <summary>
        /// Chooses a reader by the path's ending and returns null for an unknown extension or a
        /// failed read. EndsWith here is case-sensitive, so "DATA.XLSX" matches no case and yields
        /// null. A null path throws inside the case guard, and that exception is caught and logged
        /// here.
        /// </summary>
        private DataTable GetSrcData(string filePath, bool trimValues)
        {
            DataTable retVal = null;

            try
            {
                EventLog.LogInformation(@"Starting GetSrcData", EventLog.EventLogLevel.Always);

                // The case guards are tested in order. ".xlsx" never ends with ".xls", so the
                // .xlsx and .xls cases cannot both match one path.
                switch(filePath)
                {
                    case var name when name.EndsWith(EXT_XLSX):
                        retVal = GetSrcData_xlsx(filePath);
                        if (retVal != null)
                        {
                            if (trimValues)
                            {
                                // Excel values are trimmed here, after reading. CSV passes the
                                // flag to its own reader, and JSON ignores it.
                                VNDataTable.TrimAllValues(retVal);
                            }
                        }
                        break;
                    case var name when name.EndsWith(EXT_XLS):
                        // ExcelDataReader reads .xls workbooks too; the Jet provider is not here.
                        retVal = GetSrcData_xlsx(filePath);
                        if (retVal != null)
                        {
                            if (trimValues)
                            {
                                VNDataTable.TrimAllValues(retVal);
                            }
                        }
                        break;
                    case var name when name.EndsWith(EXT_CSV):
                        retVal = GetSrcData_csv(filePath, trimValues);
                        break;
                    // The JSON text must be in a shape that VNString.JSON_Deserialize can turn
                    // directly into a DataTable.
                    case var name when name.EndsWith(EXT_JSON):
                        retVal = GetSrcData_json(filePath);
                        break;
                }
            }
            catch (Exception e)
            {
                EventLog.LogError(e);
            }

            return retVal;
        }

        /// <summary>
        /// Microsoft strongly recommends you switch to the NuGet
        /// package ExcelDataReader found here: http://exceldatareader.codeplex.com/. 
        /// The GetOleDbSchemaTable method no longer works for the Excel 
        /// File Mode connection type and instead throws an exception. The NuGet package 
        /// is stated to work in the same way as the Excel OLEDB provider.
        /// </summary>
        /// <param name="filePath"></param>
        /// <returns></returns>
        private DataTable GetSrcData_xlsx(string filePath)
        {
            // Reads only the first worksheet, using its first row as column names. Returns null if
            // the file cannot be opened or parsed.
            DataTable retVal = null;
            try
            {
                using (FileStream stream = File.OpenRead(filePath))
                if (stream != null)
                {
                    // ExcelReaderFactory.CreateReader checks the stream's content to tell the
                    // binary .xls format from the .xlsx format, so both extensions can use this
                    // method.
                    IExcelDataReader excelReader = ExcelReaderFactory.CreateReader(stream);
                    ExcelDataSetConfiguration config = new ExcelDataSetConfiguration()
                    {
                        ConfigureDataTable = (_) => new ExcelDataTableConfiguration()
                        {
                            UseHeaderRow = true
                        }
                    };

                    // Set result to the spreadsheet table
                    excelReader.Read();
                    DataSet dset = excelReader.AsDataSet(config);
                    if (dset != null)
                    {
                        // Only Tables[0] is returned, so any other sheets in the workbook are
                        // ignored.
                        retVal = dset.Tables[0];
                    }

                    stream.Close();
                }
            }
            catch (Exception e)
            {
                EventLog.LogError(e);
            }
            return retVal;
        }

        private DataTable GetSrcData_xls(string filePath)
        {
            DataTable retVal;

            try
            {
                OleDbConnection excelConnection = new OleDbConnection(@"Provider=Microsoft.Jet.OLEDB.4.0;Data Source=" + filePath + @";Extended Properties=""Excel 8.0;IMEX=0;HDR=Yes""");
                excelConnection.Open();

                String firstSheetName = "Sheet1$";
                DataTable sheets = excelConnection.GetOleDbSchemaTable(OleDbSchemaGuid.Tables, null);

                if (sheets != null && sheets.Rows.Count >= 0)
                {
                    firstSheetName = sheets.Rows[0]["TABLE_NAME"].ToString();
                }

                OleDbDataAdapter adapter = new OleDbDataAdapter(new OleDbCommand(@"SELECT * FROM [" + firstSheetName.Replace("]", "]]") + @"]", excelConnection));

                retVal = new DataTable
                {
                    Locale = CultureInfo.CurrentCulture
                };

                adapter.Fill(retVal);

                excelConnection.Close();
            }
            catch (Exception e)
            {
                EventLog.LogError(e);
                retVal = null;
            }

            return retVal;
        }

        private DataTable GetSrcData_csv(string filePath, bool trimValues)
        {
            DataTable retVal = null;

            try
            {
                retVal = CSV.CSVFileToDataSet(filePath, trimValues, true);
            }
            catch (Exception e)
            {
                EventLog.LogError(e);
            }

            return retVal;
        }

        private DataTable GetSrcData_json(string filepath)
        {
            DataTable retVal = null;

            try
            {
                //load the raw JSON data into a DataTable
                retVal = VNString.JSON_Deserialize<DataTable>(File.ReadAllText(filepath));
            }
            catch (Exception e)
            {
                EventLog.LogError(e);
            }

            return retVal;
        }

        /// <summary>
        /// Get excel files in the Import Files DTS
        /// </summary>
        /// <param name="project"></param>
        /// <returns></returns>
        public VNAttachmentCollection GetFolderFiles(VNProject project, ImportRule rule)
        {
            // Looks in the rule's import-files attachment folder. Returns null when the folder is
            // missing, holds no matching files, or an error occurs; it never returns an empty
            // collection.
            VNAttachmentCollection retVal = null;

            try
            {
                // The temporary attachment exists only to resolve BasePath for this rule's ID; it
                // is not saved.
                VNAttachment attach = new VNAttachment(project) { ID = rule.ID };
                string pathToImportFolder = attach.BasePath(ConfigurationItem.DtsFields.ImportFiles.GID);
                retVal = GetFolderFiles(project, rule, pathToImportFolder);
            }
            catch (Exception e)
            {
                EventLog.LogError(e);
            }

            return retVal;
        }

        /// <summary>
        /// Get the list of files in External Imports folder, and convert to a VNAttachmentCollection
        /// </summary>
        /// <param name="project"></param>
        /// <returns></returns>
        private VNAttachmentCollection GetExternalImportFolderFiles(VNProject project, ImportRule rule)
        {
            // Same listing as GetFolderFiles, but for the folder named by the rule ID under the
            // external imports installation path.
            VNAttachmentCollection retVal = null;

            try
            {
                string pathToImportFolder = Path.Combine(BRAVOVIOInstallationPaths.ExternalImportsFolder(), rule.ID.ToString());
                retVal = GetFolderFiles(project, rule, pathToImportFolder);
            }
            catch (Exception e)
            {
                EventLog.LogError(e);
            }

            return retVal;
        }

        /// <summary>
        /// Get the list of files in the given import folder, and convert to a VNAttachmentCollection
        /// </summary>
        /// <param name="project"></param>
        /// <returns></returns>
        private VNAttachmentCollection GetFolderFiles(VNProject project, ImportRule rule, string importFolder)
        {
            // Returns one attachment per file, with the full path as Name. Results are grouped by
            // extension in the order xlsx, xls, csv, json.
            VNAttachmentCollection retVal = null;

            try
            {
                string[] extensions = { EXT_XLSX, EXT_XLS, EXT_CSV, EXT_JSON };

                // A missing folder is not an error here: nothing is logged and the method returns
                // null.
                if (Directory.Exists(importFolder))
                {
                    EventLog.LogInformation(@"GetFolderFiles looking for files in " + importFolder, EventLog.EventLogLevel.Always);

                    foreach (string extension in extensions)
                    {
                        // The "*.xls" pattern can also match ".xlsx" files because of how Windows
                        // matches 3-character extensions; those are listed under their own.
                        string[] files = Directory.GetFiles(importFolder, @"*" + extension);
                        foreach (string file in files.Where(f => f.EndsWith(extension, StringComparison.OrdinalIgnoreCase)))
                        {
                            VNAttachment attach = new VNAttachment(project) { Name = file, Source = AttachmentSource.File };
                            EventLog.LogInformation(@"Found " + file, EventLog.EventLogLevel.Always);

                            // The collection is created only when the first file is found, so
                            // callers must handle null rather than an empty collection.
                            if (retVal == null)
                            {
                                retVal = new VNAttachmentCollection(project);
                            }
                            retVal.Add(attach);
                        }
                    }
                }
            }
            catch (Exception e)
            {
                EventLog.LogError(e);
            }

            return retVal;
        }
    }
}
