/*
 * Builds a second installation to act as the customer-record server, with an assets record named
 * after the tested installation's public URL. The tested installation is pointed at that server's
 * web app by URL and token. Logon CSV files for several months are written, and then
 * VZLogonFileManager.SendActivity runs three times. The first run is from a session with a
 * different public URL and must change nothing. The second runs from the tested session under a
 * German culture, and the third runs normally. The installation folder variable points at the
 * tested installation while sending and is set back to the server's folder afterwards.
 */
using MqCenCore;
using MqUtilsNET;
using ServiceCensusCore;

using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using Xunit;

namespace VN.Tests
{
    /// <summary>
    /// The logon activity report of an installation, sent to its customer record on the
    /// customer-record server: the web app of a second installation.
    /// </summary>
    public class LogonActivityTests : InstallationTest
    {
        /// <summary>
        /// The column order of a logon file; WriteLogons fills each row to match it.
        /// </summary>
        private const string HEADER = "Date,Action,Action ID,User,Computer,Session,Project,View ID,License Type,Assign Type";

        [Fact]
        public void SendActivityWritesTheLastLogonAndTheLogonsByMonthIntoTheCustomerRecordOfThePublicURLOnly()
        {
            // This installation is made after the one from the base constructor, so the setup and
            // service logon file read below belong to the server installation.
            string server = TestFolder.CreateInstallation();
            new ApplicationSetup().ForceSetup();
            VNLogonInfoFile serverLogon = new VNLogonInfoFile(VNLogonInfoFile.GetServiceLogonInfoFile());
            MqCensusSessionCore serverSession = new MqCensusSessionCore();
            Assert.True(serverSession.OpenTrustedSession(serverLogon.User, serverLogon.CenSessionFile, VNLogonInfoFile.CenSessionKey));
            VNProject resources = serverSession.Projects.Get(VNProject.ProjTemplate.Assets);
            // Named after the tested installation's public URL; a sender with any other URL must
            // leave this record untouched.
            int customer = Create(resources, (Asset.DtsFields.Name, _session.PublicURL()));

            using (WebApp web = new WebApp())
            {
                string token = WebControllerTests.SignIn(web);
                // From here the installation folder variable points at the tested installation, so
                // the logon files below are written into its folders.
                Environment.SetEnvironmentVariable(CenUtilsNETConstants.INSTALLATION_FOLDER_VARIABLE, _folder);
                try
                {
                    // Feb2024 is about a year older than the other files and must still appear in
                    // the report.
                    WriteLogons("Feb2024", "2024-02-05 10:00:00,cat");
                    WriteLogons("Jan2025", "2025-01-10 09:00:00,ann", "2025-01-11 09:00:00,ann", "2025-01-12 09:00:00,bob");
                    WriteLogons("Feb2025", "2025-02-03 10:00:00,bob", "2025-02-04 10:00:00,bob");
                    // The March rows are out of date order; the expected last activity is 14
                    // March, the later date, not the last row.
                    WriteLogons("Mar2025", "2025-03-14 08:30:00,ann", "2025-03-02 08:00:00,bob");
                    SetSetting(ConfigurationItemManager.Setting.CustomerRecordServerURL, web.URL);
                    SetSetting(ConfigurationItemManager.Setting.CustomerRecordServerToken, token);

                    // A copy of the session file with only the public URL line replaced, which
                    // gives a session that matches no customer record.
                    string otherSessionFile = Path.Combine(_folder, "Other.session");
                    File.WriteAllLines(otherSessionFile, File.ReadAllLines(BRAVOVIOInstallationPaths.SessionFile())
                        .Select(l => l.StartsWith(MqCensusSessionCore.KEY_PUBLIC_URL + "=") ? MqCensusSessionCore.KEY_PUBLIC_URL + "=http://other.example/connect/" : l));
                    MqCensusSessionCore other = new MqCensusSessionCore();
                    Assert.True(other.OpenTrustedSession(ApplicationSetup.SERVICE_USER, otherSessionFile, VNLogonInfoFile.CenSessionKey));
                    new VZLogonFileManager(other).SendActivity(400);
                    Assert.Equal("", resources.Records.GetRecord(customer).GetFieldValueS(Asset.DtsFields.LogonsInformation));

                    // Under another culture the files keep their English names.
                    CultureInfo culture = Thread.CurrentThread.CurrentCulture;
                    Thread.CurrentThread.CurrentCulture = new CultureInfo("de-DE");
                    try
                    {
                        new VZLogonFileManager(_session).SendActivity(400);
                    }
                    finally
                    {
                        // Restored in finally, so the steps after this one run under the original
                        // culture even if sending throws.
                        Thread.CurrentThread.CurrentCulture = culture;
                    }
                    // ann is expected as top user although the files hold 4 logons by bob and 3 by
                    // ann.
                    Assert.Equal("ann", resources.Records.GetRecord(customer).GetFieldValueS(Asset.DtsFields.Top_Console_User));

                    // Sent again; the record must still hold the same values afterwards.
                    new VZLogonFileManager(_session).SendActivity(400);
                    DtsRecord record = resources.Records.GetRecord(customer);
                    Assert.Equal("2025-03-14 08:30:00", record.GetFieldValueS(Asset.DtsFields.LastActiveTime));
                    Assert.Equal("ann", record.GetFieldValueS(Asset.DtsFields.Top_Console_User));
                    string logons = record.GetFieldValueS(Asset.DtsFields.LogonsInformation);
                    Assert.Contains("Last activity user logon", logons);
                    // Each month appears as a Date line followed by one line per user; February
                    // 2025 holds bob's logons on the 3rd and 4th.
                    Assert.Contains("Date: February 2025" + Environment.NewLine + "User: bob, Number of logons: 2", logons);
                    Assert.Contains("Date: February 2024" + Environment.NewLine + "User: cat, Number of logons: 1", logons);
                }
                finally
                {
                    // Set back to the server installation, not cleared, before the web app is
                    // disposed.
                    Environment.SetEnvironmentVariable(CenUtilsNETConstants.INSTALLATION_FOLDER_VARIABLE, server);
                }
            }
        }

        /// <summary>
        /// The month's logon file with a [Log On] line for each "date,user".
        /// </summary>
        private static void WriteLogons(string month, params string[] logons)
        {
            // Every comma is replaced, so each input needs exactly one. For example, "2025-01-10
            // 09:00:00,ann" becomes "2025-01-10 09:00:00,[Log
            // On],1,ann,PC1,1,Assets,0,Full,Named", which has the ten columns of HEADER.
            File.WriteAllLines(Path.Combine(BRAVOVIOInstallationPaths.CommonFilesMQFolder(), "MqLogons" + month + ".csv"),
                new[] { HEADER }.Concat(logons.Select(l => l.Replace(",", ",[Log On],1,") + ",PC1,1,Assets,0,Full,Named")));
        }
    }
}
