// Stand-in for the outside web services the product calls (PowerSchool, OneRoster, JAMF, Google
// OAuth, Directory and Drive, the Microsoft identity platform and Graph, an SMTP server; not reachable
// here): the entry point. Listens on http://127.0.0.1:<port>/ (and https://127.0.0.1:<httpsPort>/
// and SMTP on 127.0.0.1:<smtpPort> when given) and answers from the JSON files of a data folder,
// keeping changes in memory.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using Mono.Security.Interface;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace StandInServer
{
    public static class Program
    {
        /// <summary>
        /// Usage: StandInServer.exe &lt;port&gt; &lt;dataFolder&gt; [&lt;httpsPort&gt;] [--smtp &lt;smtpPort&gt;].
        /// Serves until the process is killed. The https port needs the certificate that
        /// trust-cert.sh makes for it; the SMTP port receives mail into &lt;dataFolder&gt;/smtp.
        /// </summary>
        public static int Main(string[] args)
        {
            int httpsPort = 0;
            int smtpPort = 0;
            int smtp = Array.IndexOf(args, "--smtp");
            if (smtp >= 0)
            {
                bool valid = smtp + 1 < args.Length && int.TryParse(args[smtp + 1], out smtpPort);
                var rest = new List<string>(args);
                rest.RemoveRange(smtp, valid ? 2 : rest.Count - smtp);
                args = valid ? rest.ToArray() : new string[0];
            }
            if (args.Length < 2 || args.Length > 3 || !int.TryParse(args[0], out int port)
                || (args.Length == 3 && !int.TryParse(args[2], out httpsPort)))
            {
                Console.Error.WriteLine("Usage: StandInServer.exe <port> <dataFolder> [<httpsPort>] [--smtp <smtpPort>]");
                return 2;
            }
            if (!Directory.Exists(args[1]))
            {
                Console.Error.WriteLine("Data folder not found: " + args[1]);
                return 2;
            }

            // The https port's certificate and key, which trust-cert.sh writes; read from PKCS#12, as
            // Mono's own .cer/.pvk pairing drops a key with a number that starts with a zero byte.
            string certificate = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                ".mono", "httplistener", httpsPort + ".pfx");
            if (httpsPort != 0 && !File.Exists(certificate))
            {
                Console.Error.WriteLine("No certificate for port " + httpsPort + " (" + certificate + "): run trust-cert.sh " + httpsPort);
                return 2;
            }

            Data.Load(args[1]);
            PowerSchool.Register();
            OneRoster.Register();
            Jamf.Register();
            Google.Register();
            Microsoft.Register();

            HttpListener listener = httpsPort == 0 ? new HttpListener()
                : MonoTlsProviderFactory.CreateHttpListener(new X509Certificate2(certificate, ""), null, null);
            listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
            if (httpsPort != 0)
            {
                listener.Prefixes.Add("https://127.0.0.1:" + httpsPort + "/");
            }
            listener.Start();
            if (smtpPort != 0)
            {
                Smtp.Start(args[1], smtpPort);
            }
            Console.WriteLine("Listening on " + string.Join(" ", listener.Prefixes) + (smtpPort != 0 ? " smtp://127.0.0.1:" + smtpPort + "/" : ""));

            while (true)
            {
                HttpListenerContext context = listener.GetContext();
                ThreadPool.QueueUserWorkItem(_ => Serve(context));
            }
        }

        /// <summary>
        /// Answers one request: finds its route, runs the handler (one at a time, as the data is
        /// shared) and writes the JSON answer.
        /// </summary>
        private static void Serve(HttpListenerContext context)
        {
            string method = context.Request.HttpMethod;
            string path = "?";
            Reply reply;
            try
            {
                var request = Request.From(context.Request);
                path = request.Path;
                lock (Data.Sync)
                {
                    reply = Routes.Dispatch(request);
                }
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine(ex);
                reply = Reply.Json(500, new JObject { ["error"] = ex.Message });
            }

            Console.WriteLine(method + " " + path + " " + reply.Status);
            try
            {
                HttpListenerResponse response = context.Response;
                response.StatusCode = reply.Status;
                foreach (var header in reply.Headers)
                {
                    response.AddHeader(header.Key, header.Value);
                }
                byte[] bytes = Encoding.UTF8.GetBytes(reply.Body == null ? "" : reply.Body.ToString(Formatting.None));
                response.ContentType = "application/json; charset=utf-8";
                response.ContentLength64 = bytes.Length;
                response.OutputStream.Write(bytes, 0, bytes.Length);
                response.OutputStream.Close();
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine(ex.Message);
            }
        }
    }
}
