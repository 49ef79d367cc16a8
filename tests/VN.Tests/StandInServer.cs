using System;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace VN.Tests
{
    /// <summary>
    /// The stand-in server, run on a free port of 127.0.0.1 with a data folder of the tests.
    /// </summary>
    public sealed class StandInServer : IDisposable
    {
        private readonly Process _process;

        public StandInServer(string dataFolder)
        {
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            URL = "http://127.0.0.1:" + port + "/";
            _process = Process.Start(new ProcessStartInfo("mono", "\"" + TestFolder.Program("StandInServer.exe") + "\" " + port + " \"" + TestFolder.Data(dataFolder) + "\"")
                { UseShellExecute = false, RedirectStandardOutput = true });
            string line;
            while ((line = _process.StandardOutput.ReadLine()) != null && !line.StartsWith("Listening"))
            {
            }
            // The server logs each request; its output is read so that it never blocks.
            new Thread(() => { while (_process.StandardOutput.ReadLine() != null) { } }) { IsBackground = true }.Start();
        }

        /// <summary>
        /// The server's address, ending in "/".
        /// </summary>
        public string URL { get; }

        public void Dispose()
        {
            if (!_process.HasExited) _process.Kill();
            _process.WaitForExit();
        }
    }
}
