/*
 * Drives the file-based connector imports: a connector folder is set up, CSV exports are written
 * into it, and ImportManagerTool or ServiceTasksExecuter reads them into the Assets and
 * SWInstallations projects. A second import must update devices matched by ComputerName rather
 * than add them. A rule without a file must leave no trace. A connector's exporter program must
 * run only when its interval is due, while its files are read on every pass.
 */
using CyneZo;
using MqCenCore;
using VNIntegrations;

using System.IO;
using Xunit;

namespace VN.Tests
{
    public class ConnectorImportTests : InstallationTest
    {
        private static string SCCM => Path.Combine(BRAVOVIOInstallationPaths.DataExportFolder(), "SCCM");

        private VNProject SWInstallations => _session.Projects.Get(VNProject.ProjTemplate.SWInstallations);

        [Fact]
        public void TheSCCMFilesAddThenUpdateTheDevicesAndTheInstallationsOnThem()
        {
            new ExtConnectorSetup().Setup(SCCM);
            // PC1 names an organizational unit that is not yet a choice; PC2 leaves that column
            // empty.
            File.WriteAllText(Path.Combine(SCCM, "CM_Computer_List.csv"), "ComputerName,SerialNumber,OSName,Organizational_Unit\nPC1,S1,Windows 10,Servers\nPC2,S2,Windows 11,\n");
            // Both installations belong to PC2, so each must end up linked to PC2's asset ID.
            File.WriteAllText(Path.Combine(SCCM, "CM_Installed_Software_List.csv"), "Name,Version,Publisher,ComputerName\nOffice,16,Microsoft,PC2\n7-Zip,19,Igor Pavlov,PC2\n");
            ImportManagerTool tool = new ImportManagerTool();
            tool.Import(ImportManagerTool.ImportRuleID.CM_Computer_List);
            tool.Import(ImportManagerTool.ImportRuleID.CM_Installed_Software_List);

            // The second list has no SerialNumber or Organizational_Unit column, yet PC1 must keep
            // S1 and its unit; PC2 is left out of the file but is not removed.
            File.WriteAllText(Path.Combine(SCCM, "CM_Computer_List.csv"), "ComputerName,OSName\nPC1,Windows 11\n");
            tool.Import(ImportManagerTool.ImportRuleID.CM_Computer_List);
            // The unchanged software file is read again; the count of two shows the installations
            // are matched, not added twice.
            tool.Import(ImportManagerTool.ImportRuleID.CM_Installed_Software_List);

            Assert.Equal(2, Assets.Records.GetIDs(new SQLStatementBuilder()).Length);
            DtsRecord pc1 = Find(Assets, Asset.DtsFields.ComputerName, "PC1");
            Assert.Equal("Windows 11", pc1.GetFieldValueS(Asset.DtsFields.OSName));
            Assert.Equal("S1", pc1.GetFieldValueS(Asset.DtsFields.SerialNumber));
            // A new choice is added and stored by its ID.
            Assert.IsType<int>(pc1.GetFieldValue(Asset.DtsFields.Organizational_Unit));
            Assert.Equal("Servers", pc1.GetFieldValueS(Asset.DtsFields.Organizational_Unit));
            // A rule's configuration record ID is RULE_ID_BASE plus the rule's enum value; the one
            // synchronized record is PC1 from the second run.
            Assert.Equal(1, Config.Records.GetRecord(ImportManagerTool.RULE_ID_BASE + (int)ImportManagerTool.ImportRuleID.CM_Computer_List).GetFieldValueL(ConfigurationItem.DtsFields.Total_Synchronized2));

            Assert.Equal(2, SWInstallations.Records.GetIDs(new SQLStatementBuilder()).Length);
            DtsRecord office = Find(SWInstallations, SWInstallation.DtsFields.Name, "Office");
            Assert.Equal("16", office.GetFieldValueS(SWInstallation.DtsFields.Version));
            Assert.Equal(Find(Assets, Asset.DtsFields.ComputerName, "PC2").ID, office.GetFieldValueL(SWInstallation.DtsFields.Asset));
        }

        [Fact]
        public void ARuleWhoseFileIsMissingImportsNothing()
        {
            // No file is written for this rule beforehand, so it has nothing to read.
            new ImportManagerTool().Import(ImportManagerTool.ImportRuleID.CM_Active_Directory_Users);

            Assert.Empty(Users.Records.GetIDs(new SQLStatementBuilder()));
            Assert.Null(Config.Records.GetRecord(ImportManagerTool.RULE_ID_BASE + (int)ImportManagerTool.ImportRuleID.CM_Active_Directory_Users).GetFieldValue(ConfigurationItem.DtsFields.Last_Run));
        }

        [Fact]
        public void AConnectorRunsItsExporterWhenDueAndImportsItsFilesOnEachPass()
        {
            string folder = Path.Combine(BRAVOVIOInstallationPaths.DataExportFolder(), "Solarwinds");
            new ExtConnectorSetup().Setup(folder);
            File.Copy(TestFolder.Program("ExternalProgram.exe"), Path.Combine(folder, "VNExtConnector.exe"));
            File.WriteAllText(Path.Combine(folder, "Import_SW_Computer_List.csv"), "ComputerName\nSW1\n");
            File.WriteAllText(Path.Combine(folder, "Import_SW_Software_List.csv"), "Name,ComputerName\nOffice,SW1\n");
            // An interval of 60 keeps the second pass, run right after the first, from being due.
            SetValue((int)ConfigurationItem.RecordIDs.ConnectorSolarWinds, ConfigurationItem.DtsFields.Interval, "60");
            SetValue((int)ConfigurationItem.RecordIDs.ConnectorSolarWinds, ConfigurationItem.DtsFields.UseLocalConnector, "1");

            new ServiceTasksExecuter().ExecuteAll();
            File.WriteAllText(Path.Combine(folder, "Import_SW_Computer_List.csv"), "ComputerName\nSW1\nSW2\n");
            // Not due again: the exporter is not run, the files are imported all the same.
            new ServiceTasksExecuter().ExecuteAll();

            // One line in the .runs file beside the program means the exporter ran once over the
            // two passes.
            Assert.Single(File.ReadAllLines(Path.Combine(folder, "VNExtConnector.runs")));
            Assert.Equal(Find(Assets, Asset.DtsFields.ComputerName, "SW1").ID, Find(SWInstallations, SWInstallation.DtsFields.Name, "Office").GetFieldValueL(SWInstallation.DtsFields.Asset));
            // SW2 is only in the file written between the passes, so finding it shows that the
            // second pass imported.
            Find(Assets, Asset.DtsFields.ComputerName, "SW2");
        }
    }
}
