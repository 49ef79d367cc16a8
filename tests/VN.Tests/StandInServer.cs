using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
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
        private readonly string _dataFolder;

        /// <summary>
        /// With https, the server also serves https on a second port, with a certificate that
        /// trust-cert.sh makes and has this user trust. With smtp, it also receives SMTP on SmtpPort.
        /// </summary>
        public StandInServer(string dataFolder, bool https = false, bool smtp = false)
        {
            int port = FreePort();
            _dataFolder = TestFolder.Data(dataFolder);
            URL = "http://127.0.0.1:" + port + "/";
            string arguments = "\"" + TestFolder.Program("StandInServer.exe") + "\" " + port + " \"" + _dataFolder + "\"";
            if (https)
            {
                int httpsPort = FreePort();
                TestFolder.Run("sh", "\"" + TestFolder.Program("trust-cert.sh") + "\" " + httpsPort);
                HttpsURL = "https://127.0.0.1:" + httpsPort + "/";
                arguments += " " + httpsPort;
            }
            if (smtp)
            {
                SmtpPort = FreePort();
                arguments += " --smtp " + SmtpPort;
            }
            _process = Process.Start(new ProcessStartInfo("mono", arguments) { UseShellExecute = false, RedirectStandardOutput = true });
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

        public string HttpsURL { get; }

        public int SmtpPort { get; }

        /// <summary>
        /// The messages received over SMTP since the start, in order, as kept in the data folder's
        /// smtp/&lt;n&gt;.eml: "X-Envelope-To:" and "X-Envelope-From:" lines, then the message.
        /// </summary>
        public string[] SmtpMessages()
        {
            return Directory.GetFiles(Path.Combine(_dataFolder, "smtp"), "*.eml")
                .OrderBy(f => int.Parse(Path.GetFileNameWithoutExtension(f))).Select(File.ReadAllText).ToArray();
        }

        internal static int FreePort()
        {
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        public void Dispose()
        {
            if (!_process.HasExited) _process.Kill();
            _process.WaitForExit();
        }
    }
}
