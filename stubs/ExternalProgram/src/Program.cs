// Stand-in for the outside programs the integration service starts (not to be had here): the
// exporter of a connector, run as <DataExportFolder>/<connector folder>/VNExtConnector.exe, and
// the software discovery, run as MqSWDisc.exe beside the service. Copied to either name, it
// appends a line with the time, its own path and its arguments to <its name>.runs beside itself
// and exits 0. It exports nothing: the connector's export files are put in its folder by a test
// or a user.
using System;
using System.IO;
using System.Reflection;

namespace ExternalProgram
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            string exe = Assembly.GetEntryAssembly().Location;
            File.AppendAllText(Path.ChangeExtension(exe, ".runs"), DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " " + exe + " " + string.Join(" ", args) + Environment.NewLine);
            return 0;
        }
    }
}
