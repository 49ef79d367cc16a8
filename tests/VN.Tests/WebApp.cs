using MqCenCore;
using Newtonsoft.Json;

using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;

namespace VN.Tests
{
    /// <summary>
    /// The web app of this repository (ServiceCensusCore, as built) served for the current
    /// installation on free ports of 127.0.0.1, started as the README says and stopped as the
    /// service W3SVC.
    /// </summary>
    public sealed class WebApp : IDisposable
    {
        /// <summary>
        /// The cookie of the sign-in stand-in (stubs/Owin): its value is the signed-in user.
        /// </summary>
        private const string SIGN_IN_COOKIE = ".AspNet.Cookies";

        public WebApp()
        {
            // The tests run from tests/VN.Tests/bin/Debug; the site is the project's folder.
            string script = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../ServiceCensusCore/web.sh"));
            int port = StandInServer.FreePort();
            URL = "http://127.0.0.1:" + port + "/connect/";
            Process process = Process.Start(new ProcessStartInfo(script, port + " " + StandInServer.FreePort())
                { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true });
            process.BeginOutputReadLine();
            process.BeginErrorReadLine();
            if (WaitUntil(true)) return;
            Dispose();
            throw new InvalidOperationException("The web app does not answer at " + URL);
        }

        /// <summary>
        /// The application's address, ending in "/".
        /// </summary>
        public string URL { get; }

        /// <summary>
        /// The answer to a request for the path under URL; user signs in through the stand-in's
        /// cookie, cookie is sent as it is. Redirects are not followed.
        /// </summary>
        public (HttpStatusCode Status, string Body, string Location) Send(string method, string path, string body = null, string contentType = null, string user = null, string cookie = null)
        {
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(URL + path);
            request.Method = method;
            request.AllowAutoRedirect = false;
            request.Timeout = 60000;
            if (user != null) request.Headers.Add(HttpRequestHeader.Cookie, SIGN_IN_COOKIE + "=" + Uri.EscapeDataString(user));
            if (cookie != null) request.Headers.Add(HttpRequestHeader.Cookie, cookie);
            if (body != null)
            {
                byte[] bytes = Encoding.UTF8.GetBytes(body);
                request.ContentType = contentType;
                using (Stream stream = request.GetRequestStream())
                    stream.Write(bytes, 0, bytes.Length);
            }
            HttpWebResponse response;
            try
            {
                response = (HttpWebResponse)request.GetResponse();
            }
            catch (WebException ex) when (ex.Response != null)
            {
                response = (HttpWebResponse)ex.Response;
            }
            using (response)
            using (StreamReader reader = new StreamReader(response.GetResponseStream()))
                return (response.StatusCode, reader.ReadToEnd(), response.Headers[HttpResponseHeader.Location]);
        }

        public string Get(string path, string user = null) => Send("GET", path, user: user).Body;

        public string Post(string path, string form, string user = null) => Send("POST", path, form, "application/x-www-form-urlencoded", user).Body;

        public string PostJson(string path, object value, string user = null) => Send("POST", path, JsonConvert.SerializeObject(value), "application/json", user).Body;

        /// <summary>
        /// True when the application answers (not nginx on its own).
        /// </summary>
        public bool Answers()
        {
            try
            {
                HttpStatusCode status = Send("GET", "").Status;
                return status != HttpStatusCode.BadGateway && status != HttpStatusCode.GatewayTimeout;
            }
            catch (WebException)
            {
                return false;
            }
        }

        /// <summary>
        /// True once the application answers, or once it has stopped (no answer and no lock file),
        /// within a minute (the first request compiles).
        /// </summary>
        public bool WaitUntil(bool answers)
        {
            string lockFile = Path.Combine(WindowsService.ServicesFolder(), "W3SVC.lock");
            Func<bool> done = () => answers ? Answers() : !Answers() && !File.Exists(lockFile);
            for (int i = 0; i < 300 && !done(); i++)
                Thread.Sleep(200);
            return done();
        }

        public void Dispose()
        {
            new WindowsService("W3SVC").Stop(TimeSpan.FromSeconds(20), true);
        }
    }
}
