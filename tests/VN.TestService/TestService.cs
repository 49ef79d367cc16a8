using System;
using System.IO;
using System.ServiceProcess;

namespace VN.TestService
{
    /// <summary>
    /// Appends "start" and "stop" to TestService.journal in the installation folder.
    /// </summary>
    public class TestService : ServiceBase
    {
        private static string Journal => Path.Combine(Environment.GetEnvironmentVariable("VN_HOME"), "TestService.journal");

        protected override void OnStart(string[] args) => File.AppendAllText(Journal, "start\n");

        protected override void OnStop() => File.AppendAllText(Journal, "stop\n");

        public static void Main() => Run(new TestService { ServiceName = "TestService" });
    }
}
