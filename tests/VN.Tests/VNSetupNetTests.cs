/*
 * Runs VNSetupNet.exe under mono against a fresh installation and checks what it builds: the four
 * .db stores, the export folder, and the users project, shared project and scheduled-task defaults
 * as seen through a trusted session. A full dump of every store is then compared across a second
 * run, so any row or schema change made by re-running setup fails the test. The second test starts
 * VNIntegrations.exe under mono-service with a lock file, follows its log until every maintenance
 * step has run once, then uses the stopsvc and startsvc arguments and checks the log, the lock
 * file and the process it names. WaitFor does all the polling.
 */
using CyneZo;
using MqCenCore;

using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Threading;
using Xunit;

namespace VN.Tests
{
    public class VNSetupNetTests
    {
        /// <summary>
        /// Builds a text snapshot of every .db file in the installation: for each file in name
        /// order, each table's CREATE statement from sqlite_master in name order, then all of that
        /// table's rows with their values joined by "|". The fixed ordering of files and tables
        /// lets two dumps of unchanged stores compare equal as plain strings.
        /// </summary>
        private static string DumpStores(string installation)
        {
            List<string> dump = new List<string>();
            foreach (string file in Directory.GetFiles(installation, "*.db").OrderBy(f => f))
            {
                VNDataStore store = new VNDataStore(VNDataStore.DataStoreType.DATASTORE_DTSDB, file);
                foreach (DataRow table in store.ExecuteQuery("SELECT name, sql FROM sqlite_master ORDER BY name").Tables[0].Rows)
                {
                    dump.Add(file + ": " + table["sql"]);
                    foreach (DataRow row in store.ExecuteQuery("SELECT * FROM " + table["name"]).Tables[0].Rows)
                        dump.Add(string.Join("|", row.ItemArray));
                }
            }
            return string.Join("\n", dump);
        }

        [Fact]
        public void SetupCreatesTheInstallationAndASecondRunChangesNothing()
        {
            string installation = TestFolder.CreateInstallation();

            Assert.Equal(0, TestFolder.Run("mono", TestFolder.Program("VNSetupNet.exe")));

            foreach (string store in new[] { "dts.db", "web.db", "users.db", "mail.db" })
                Assert.True(File.Exists(Path.Combine(installation, store)), store);
            Assert.True(Directory.Exists(Path.Combine(BRAVOVIOInstallationPaths.DataExportFolder(), "Lansweeper")));

            MqCensusSessionCore session = new MqCensusSessionCore();
            VNLogonInfoFile logonInfo = new VNLogonInfoFile(VNLogonInfoFile.GetServiceLogonInfoFile());
            // Opening the trusted session with the user and session file from the service logon
            // file must succeed before any project or setting below can be read.
            Assert.True(session.OpenTrustedSession(logonInfo.User, logonInfo.CenSessionFile, VNLogonInfoFile.CenSessionKey));
            VNProject users = session.Projects.GetUsersProject();
            Assert.Equal(UserAccount.Defs.UsersTableName, users.TableName);
            Assert.Equal(VNDataStore.DataStoreType.cenUsers, users.TableDSType);
            Assert.Equal(DataType.DateTime, users.Fields.GetField(UserAccount.DtsFields.Last_Imported_Date).DataType);
            // Assert.Same requires both templates to resolve to the very same project object, not
            // just equal ones.
            Assert.Same(session.Projects.Get(VNProject.ProjTemplate.Configuration), session.Projects.Get(VNProject.ProjTemplate.EmailsMgmnt));
            Assert.Equal(ApplicationSetup.DEFAULT_INTERVAL_MINUTES, session.Settings.GetScheduledTask(ConfigurationItem.RecordIDs.SWDisc).IntervalInMinutes);

            // The snapshot is taken after the session checks, so the comparison covers only what
            // the second setup run changes.
            string before = DumpStores(installation);
            Assert.Equal(0, TestFolder.Run("mono", TestFolder.Program("VNSetupNet.exe")));
            Assert.Equal(before, DumpStores(installation));
        }

        [Fact]
        public void TheIntegrationServiceRunsPassesUnderMonoServiceAndStopsvcAndStartsvcStopAndStartIt()
        {
            string installation = TestFolder.CreateInstallation();
            Assert.Equal(0, TestFolder.Run("mono", TestFolder.Program("VNSetupNet.exe")));
            string lockFile = Path.Combine(WindowsService.ServicesFolder(), "VNIntegrationsService.lock");
            string log = Path.Combine(installation, "logs", "VNIntegrations.log");
            // Counts log lines that end with the text, and gives 0 while the log does not exist
            // yet; exact counts let later checks expect, for example, two "End
            // VNIntegrations.ExecuteAll" lines after one stop and restart.
            Func<string, int> logged = text => File.Exists(log) ? File.ReadAllLines(log).Count(l => l.EndsWith(text)) : 0;
            // The exit code of mono-service is not checked; progress is judged from the log alone.
            TestFolder.Run("mono-service", "-l:" + lockFile + " " + TestFolder.Program("VNIntegrations.exe"));
            try
            {
                Assert.True(WaitFor(() => logged("End VNIntegrations.ExecuteAll") == 1));
                foreach (string step in new[] { "Removing Expired Logon Tokens", "Running the SCCM Imports", "Running the Asset Maintenance Tasks", "Refreshing Oauth2 Tokens",
                    "Running the Azure Sync", "Importing Locations", "Auto Generating Web Views", "Running the User Maintenance Tasks" })
                    Assert.Equal(1, logged(step));

                Assert.Equal(0, TestFolder.Run("mono", TestFolder.Program("VNSetupNet.exe") + " stopsvc"));
                // Stopping counts as done only once the stop is logged and the lock file is gone.
                Assert.True(WaitFor(() => logged("VNIntegrationsService stopping") == 1 && !File.Exists(lockFile)));

                Assert.Equal(0, TestFolder.Run("mono", TestFolder.Program("VNSetupNet.exe") + " startsvc"));
                Assert.True(WaitFor(() => logged("End VNIntegrations.ExecuteAll") == 2));
                // The lock file holds a process ID, and a matching /proc entry shows the restarted
                // service process is running.
                Assert.True(Directory.Exists("/proc/" + File.ReadAllText(lockFile).Trim()));
            }
            finally
            {
                new WindowsService("VNIntegrationsService").Stop(TimeSpan.FromSeconds(20), true);
            }
        }

        /// <summary>
        /// Checks the condition up to 100 times, sleeping 200 ms between tries (about 20 seconds),
        /// and stops early once it holds. The final call gives the result, so a condition that
        /// becomes true during the last sleep still passes.
        /// </summary>
        private static bool WaitFor(Func<bool> condition)
        {
            for (int i = 0; i < 100 && !condition(); i++)
                Thread.Sleep(200);
            return condition();
        }
    }
}
