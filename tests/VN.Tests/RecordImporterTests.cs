/*
 * Runs the RecordImporter paths end to end on a test installation. ExcelImporter imports users and
 * assets from spreadsheet and CSV files under an import rule: it matches existing records by
 * external ID or by the configured fields, adds the rest, and then removes the source file.
 * ImportProcess is also called directly with a converter, and Converter writes CSV files and
 * object lists as ADO rowset XML. The _session, _folder, Users and Assets members and the Create,
 * Find, SetSetting and CreateRule helpers come from InstallationTest.
 */
using CyneZo;
using MqCenCore;
using RecordImporter;

using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Xml;
using Xunit;

namespace VN.Tests
{
    public class RecordImporterTests : InstallationTest
    {
        /// <summary>
        /// A copy of a test file in the folder.
        /// </summary>
        private string DataFile(string name, string folder = null)
        {
            // Without a folder argument the test's own folder is used. The folder is created first
            // because File.Copy needs the target directory to exist, and File.Copy without
            // overwrite throws if the same name is copied twice.
            folder = folder ?? _folder;
            Directory.CreateDirectory(folder);
            string path = Path.Combine(folder, name);
            File.Copy(TestFolder.Data(name), path);
            return path;
        }

        [Fact]
        public void AFileOfUsersUpdatesTheMatchingUserAndAddsTheOthersToTheirGroups()
        {
            // The compared field is given in brackets here and bare in another test; both forms
            // select Email_1 for matching.
            SetSetting(ConfigurationItemManager.Setting.CompareUserFields_Import, "[Email_1]");
            // This record should be matched on Email_1; its placeholder first name is expected to
            // be replaced from the file.
            int jane = Create(Users, (UserAccount.DtsFields.Email_1, "JDoe@school.org"), (UserAccount.DtsFields.First_Name, "J."));
            string file = DataFile("users.xlsx");

            Assert.True(new ExcelImporter(_session).ImportUsersFromFile(file, new UserImportRule(_session)));

            DtsRecord updated = Users.Records.GetRecord(jane);
            Assert.Equal("Jane", updated.GetFieldValueS(UserAccount.DtsFields.First_Name));
            // The matched user takes its category from the file, and Groups lists the Users group
            // and then the category group, joined by ';'.
            Assert.Equal((int)UserAccount.CategoryEnum.Students, updated.GetFieldValueL(UserAccount.DtsFields.Category));
            Assert.Equal("Users;Students", updated.GetFieldValueS(UserAccount.DtsFields.Groups));
            DtsRecord added = Find(Users, UserAccount.DtsFields.UserName, "bsmith");
            Assert.Equal((int)UserAccount.CategoryEnum.Teacher, added.GetFieldValueL(UserAccount.DtsFields.Category));
            Assert.Equal("Users;Teachers", added.GetFieldValueS(UserAccount.DtsFields.Groups));
            // Two users in all, one updated and one added, shows that the match prevented a
            // duplicate.
            Assert.Equal(2, Users.Records.GetIDs(new SQLStatementBuilder()).Length);
            // After a successful import the source file is gone and one users_*.bak backup is left
            // in the same folder.
            Assert.False(File.Exists(file));
            Assert.Single(Directory.GetFiles(_folder, "users_*.bak"));
        }

        [Fact]
        public void TheServiceImportsTheFilesOfEachDueExcelUsersRuleWithItsMappingsAndFinishesItsRun()
        {
            // Add returns the role's key. Comparing it with JobTitle later shows that the default
            // text "Clerk" is stored as that role and not as plain text.
            object clerk = new RolesMgr(_session).Add(Role.Type.Job, "Clerk");
            // The rule maps the UserName column and gives every imported user a default JobTitle.
            int ruleID = CreateRule(ImportRule.ImportEntityType.User, ImportRule.SourceSystemType.Excel,
                mappings: new[] { ("UserName", UserAccount.DtsFields.UserName) }, defaults: new[] { (UserAccount.DtsFields.JobTitle, "Clerk") });
            // The file is placed in a subfolder of the external imports folder named by the rule
            // id, where the parameterless ImportUsers looks for each due rule's files.
            string file = DataFile("users.csv", Path.Combine(BRAVOVIOInstallationPaths.ExternalImportsFolder(), ruleID.ToString()));

            new ExcelImporter(_session).ImportUsers();

            DtsRecord chris = Find(Users, UserAccount.DtsFields.UserName, "ckim");
            Assert.Equal("Chris", chris.GetFieldValueS(UserAccount.DtsFields.First_Name));
            Assert.Equal(clerk, chris.GetFieldValue(UserAccount.DtsFields.JobTitle));
            Assert.Equal((int)UserAccount.CategoryEnum.Staff, chris.GetFieldValueL(UserAccount.DtsFields.Category));
            Assert.False(File.Exists(file));
            ImportRule rule = ImportRuleCollection.Get(ruleID, _session);
            // The rule record counts two added users in Total_Added2, and once its run is finished
            // the rule is no longer due.
            Assert.Equal(2, rule.DtsRecord.GetFieldValueL(ConfigurationItem.DtsFields.Total_Added2));
            Assert.False(rule.IsTimeToRun());
        }

        [Fact]
        public void AUserIsMatchedByItsExternalIDBeforeTheComparedFields()
        {
            SetSetting(ConfigurationItemManager.Setting.CompareUserFields_Import, "Email_1");
            // Two records that could both match the single file row: one by e-mail, the other by
            // ExternalID_Excel.
            int byEmail = Create(Users, (UserAccount.DtsFields.Email_1, "ann@school.org"));
            int byExternalID = Create(Users, (UserAccount.DtsFields.ExternalID_Excel, "E-7"));
            string file = Path.Combine(_folder, "ann.csv");
            File.WriteAllText(file, "ExternalID_Excel,Email_1,Last_Name\nE-7,ann@school.org,Lee\n");

            Assert.True(new ExcelImporter(_session).ImportUsersFromFile(file, new UserImportRule(_session)));

            // Only the record with the external ID takes the last name; the e-mail match is never
            // used, so the other record's Last_Name stays "".
            Assert.Equal("Lee", Users.Records.GetRecord(byExternalID).GetFieldValueS(UserAccount.DtsFields.Last_Name));
            Assert.Equal("", Users.Records.GetRecord(byEmail).GetFieldValueS(UserAccount.DtsFields.Last_Name));
        }

        [Fact]
        public void AFileWithoutAPathOrOfAnUnknownKindIsNotImported()
        {
            string file = Path.Combine(_folder, "users.txt");
            File.WriteAllText(file, "UserName\nann\n");
            ExcelImporter importer = new ExcelImporter(_session);

            // An empty path is refused before anything is read.
            Assert.False(importer.ImportUsersFromFile("", new UserImportRule(_session)));
            // A .txt file is refused by both the user import and the asset import, and it stays in
            // place; no user is created.
            Assert.False(importer.ImportUsersFromFile(file, new UserImportRule(_session)));
            Assert.False(importer.ImportAssetsFromFile(file, new AssetsImportRule(_session)));
            Assert.True(File.Exists(file));
            Assert.Empty(Users.Records.GetIDs(new SQLStatementBuilder()));
        }

        /// <summary>
        /// Adds "Laptop" and "Main Office" as choices so these texts in a file resolve to choice
        /// values, and creates the user the asset file refers to by e-mail. Returns the id of the
        /// existing asset with serial SN-1.
        /// </summary>
        private int SetUpAssets()
        {
            Assets.Fields.GetField(Asset.DtsFields.AssetType).ChoiceValues.AddChoiceToDB("Laptop");
            Assets.Fields.GetField(Asset.DtsFields.Location).ChoiceValues.AddChoiceToDB("Main Office");
            Create(Users, (UserAccount.DtsFields.Email_1, "jdoe@school.org"));
            return Create(Assets, (Asset.DtsFields.SerialNumber, "SN-1"), (Asset.DtsFields.AssetType, "Laptop"), (Asset.DtsFields.Name, "Old"));
        }

        [Fact]
        public void AFileOfAssetsUpdatesTheAssetWithTheSerialNumberAndAddsTheOthersCheckedOutWhenGivenAPerson()
        {
            int existing = SetUpAssets();
            string file = DataFile("assets.xlsx");

            Assert.True(new ExcelImporter(_session).ImportAssetsFromFile(file, new AssetsImportRule(_session)));

            DtsRecord updated = Assets.Records.GetRecord(existing);
            // The asset matched by serial number takes the file's name, has the e-mail resolved to
            // the user's id, and has the location name resolved to the location's id.
            Assert.Equal("Laptop one", updated.GetFieldValueS(Asset.DtsFields.Name));
            Assert.Equal(_session.UserAccounts.FirstWithAnyKey("jdoe@school.org").ID, updated.GetFieldValueL(Asset.DtsFields.Allocated_To_Person));
            Assert.Equal(_session.Locations.FirstWithAnyKey("Main Office").ID, updated.GetFieldValueL(Asset.DtsFields.Location));
            DtsRecord added = Find(Assets, Asset.DtsFields.SerialNumber, "4711");
            Assert.Equal("Laptop two", added.GetFieldValueS(Asset.DtsFields.Name));
            // The added asset's type text resolves to the same choice as the existing asset's
            // type.
            Assert.Equal(updated.GetFieldValueL(Asset.DtsFields.AssetType), added.GetFieldValueL(Asset.DtsFields.AssetType));
            // Without a person the new asset is InStock; the row for SN-100 gives a person, so
            // that asset is Checked_Out.
            Assert.Equal((int)Asset.StatusLifeCycle.InStock, added.GetFieldValueL(Asset.DtsFields.Status));
            Assert.Equal((int)Asset.StatusLifeCycle.Checked_Out, Find(Assets, Asset.DtsFields.SerialNumber, "SN-100").GetFieldValueL(Asset.DtsFields.Status));
            Assert.Equal(3, Assets.Records.GetIDs(new SQLStatementBuilder()).Length);
            Assert.False(File.Exists(file));

            // The field the setting names matches an asset that the file gives no serial number.
            SetSetting(ConfigurationItemManager.Setting.Import_AssetUniqueFieldID, Asset.DtsFields.AssetTag.ID.ToString());
            int tagged = Create(Assets, (Asset.DtsFields.AssetTag, "T-9"), (Asset.DtsFields.AssetType, "Laptop"), (Asset.DtsFields.Name, "Old"));
            file = Path.Combine(_folder, "tagged.csv");
            File.WriteAllText(file, "AssetTag,AssetType,Name\nT-9,Laptop,Laptop nine\n");
            Assert.True(new ExcelImporter(_session).ImportAssetsFromFile(file, new AssetsImportRule(_session)));
            Assert.Equal("Laptop nine", Assets.Records.GetRecord(tagged).GetFieldValueS(Asset.DtsFields.Name));
            // Four assets in all: the tagged asset was updated, not duplicated.
            Assert.Equal(4, Assets.Records.GetIDs(new SQLStatementBuilder()).Length);
        }

        /// <summary>
        /// A converter that would go on with the page it has just imported.
        /// </summary>
        private class RepeatingConverter : ExcelAssetsDataConverter
        {
            public RepeatingConverter(MqCensusSessionCore session, ImportRule rule) : base(session, rule)
            {
            }

            /// <summary>
            /// Returning true on every call asks for the same page again; the assertions below show
            /// the row is still imported only once.
            /// </summary>
            public override bool AfterPageImport(object param1, ref List<DataRow> param2) => true;
        }

        [Fact]
        public void TheImportStopsAtAPageItHasImported()
        {
            SetUpAssets();
            // A single-row table whose columns are asset field names; LoadAdditionalMappings reads
            // these columns into the converter before the import.
            ImportRule rule = new ImportRule(_session);
            RepeatingConverter converter = new RepeatingConverter(_session, rule);
            DataTable table = new DataTable();
            table.Columns.Add("SerialNumber");
            table.Columns.Add("AssetType");
            table.Columns.Add("Name");
            table.Rows.Add("SN-9", "Laptop", "New");
            converter.LoadAdditionalMappings(table, Assets, rule);
            List<DataRow> rows = table.Rows.Cast<DataRow>().ToList();

            // The same list is passed both as the data and as the page handed to AfterPageImport
            // by reference.
            new ImportProcess<DataRow, AssetBase, List<DataRow>>(Assets, rule, new ImportProcessParameters()).Import(rows, ref rows, converter);

            // One processed and one added: the repeated page was not imported again.
            Assert.Equal(1, rule.TotalProcessed);
            Assert.Equal(1, rule.TotalAdded);
        }

        /// <summary>
        /// Rows in ADO persisted XML are z:row elements in the "#RowsetSchema" namespace. Each
        /// row's attributes become a dictionary from column name to text, and rows keep their file
        /// order.
        /// </summary>
        private static List<Dictionary<string, string>> ReadADOXML(string path)
        {
            XmlDocument xml = new XmlDocument();
            xml.Load(path);
            XmlNamespaceManager ns = new XmlNamespaceManager(xml.NameTable);
            ns.AddNamespace("z", "#RowsetSchema");
            return xml.SelectNodes("//z:row", ns).Cast<XmlElement>().Select(r => r.Attributes.Cast<XmlAttribute>().ToDictionary(a => a.Name, a => a.Value)).ToList();
        }

        /// <summary>
        /// Its public properties are expected to become the columns of the written XML.
        /// </summary>
        private class Device
        {
            public string SerialNumber { get; set; }
            public int Cores { get; set; }
        }

        [Fact]
        public void ACSVFileAndAListOfObjectsAreWrittenAsADOXML()
        {
            Converter converter = new Converter();
            converter.ConvertCSVToXML(DataFile("users.csv"), new ExtDataConversionParams { OutputFolderPath = _folder, OutputFileName = "users.xml" });
            List<Dictionary<string, string>> users = ReadADOXML(Path.Combine(_folder, "users.xml"));
            // Rows come out in the CSV's order, with one attribute per column.
            Assert.Equal(new[] { "jdoe", "ckim" }, users.Select(u => u["UserName"]));
            Assert.Equal("Kim", users[1]["Last_Name"]);

            converter.ConvertToXML(new List<Device> { new Device { SerialNumber = "SN-1", Cores = 4 } },
                new ExtDataConversionParams { OutputFolderPath = _folder, OutputFileName = "devices.xml", AdditionalFields = new List<string> { "Site" } });
            // Cores, an int, is written as the attribute text "4"; the list holds one object, so
            // Single finds one row.
            Dictionary<string, string> device = ReadADOXML(Path.Combine(_folder, "devices.xml")).Single();
            Assert.Equal("SN-1", device["SerialNumber"]);
            Assert.Equal("4", device["Cores"]);
        }
    }
}
