using System;
using System.Diagnostics;
using System.IO;

namespace VN.Tests
{
    /// <summary>
    /// Debian's Dovecot (dovecot-imapd, dovecot-pop3d) run as root from a private configuration in a
    /// test folder: one passwd-file user with a Maildir of its own, IMAPS and IMAP (with STARTTLS),
    /// POP3S and POP3 on free ports of 127.0.0.1, with a self-signed certificate made at start.
    /// The mail itself is kept as the package's "dovecot" user.
    /// </summary>
    public sealed class Dovecot : IDisposable
    {
        private readonly string _config;

        public Dovecot(string user, string password)
        {
            User = user;
            string folder = TestFolder.Create();
            _config = Path.Combine(folder, "dovecot.conf");
            Directory.CreateDirectory(Path.Combine(folder, "mail"));
            Run("chown", "dovecot:dovecot \"" + Path.Combine(folder, "mail") + "\"");
            Run("openssl", "req -x509 -newkey rsa:2048 -nodes -days 2 -subj /CN=127.0.0.1 -keyout \"" + folder + "/key.pem\" -out \"" + folder + "/cert.pem\"");
            File.WriteAllText(Path.Combine(folder, "passwd"), user + ":{PLAIN}" + password + "\n");
            ImapsPort = StandInServer.FreePort();
            ImapPort = StandInServer.FreePort();
            Pop3sPort = StandInServer.FreePort();
            Pop3Port = StandInServer.FreePort();
            File.WriteAllText(_config, $@"protocols = imap pop3
listen = 127.0.0.1
base_dir = {folder}/run
state_dir = {folder}/state
log_path = {folder}/dovecot.log
default_internal_user = dovecot
default_login_user = dovenull
first_valid_uid = 1
mail_uid = dovecot
mail_gid = dovecot
mail_location = maildir:{folder}/mail/%u
ssl = yes
ssl_cert = <{folder}/cert.pem
ssl_key = <{folder}/key.pem
disable_plaintext_auth = no
auth_mechanisms = plain login
passdb {{
  driver = passwd-file
  args = scheme=PLAIN {folder}/passwd
}}
userdb {{
  driver = static
  args = home={folder}/mail/%u
}}
service imap-login {{
  inet_listener imap {{
    port = {ImapPort}
  }}
  inet_listener imaps {{
    port = {ImapsPort}
    ssl = yes
  }}
}}
service pop3-login {{
  inet_listener pop3 {{
    port = {Pop3Port}
  }}
  inet_listener pop3s {{
    port = {Pop3sPort}
    ssl = yes
  }}
}}
");
            // The master binds the ports before it goes to the background.
            Run("dovecot", "-c \"" + _config + "\"");
        }

        public string User { get; }

        /// <summary>IMAP with implicit TLS.</summary>
        public int ImapsPort { get; }

        /// <summary>IMAP offering STARTTLS.</summary>
        public int ImapPort { get; }

        /// <summary>POP3 with implicit TLS.</summary>
        public int Pop3sPort { get; }

        /// <summary>POP3 without TLS.</summary>
        public int Pop3Port { get; }

        /// <summary>Puts a message (RFC 822 text) into the user's INBOX, after those already there.</summary>
        public void Deliver(string message)
        {
            Run("doveadm", "-c \"" + _config + "\" save -u " + User, message);
        }

        public void Dispose()
        {
            Run("dovecot", "-c \"" + _config + "\" stop");
        }

        /// <summary>Runs a command with its output kept back; throws with it when the command fails.</summary>
        private static void Run(string fileName, string arguments, string input = "")
        {
            var start = new ProcessStartInfo(fileName, arguments)
            {
                UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true
            };
            using (Process process = Process.Start(start))
            {
                var error = process.StandardError.ReadToEndAsync();
                process.StandardInput.Write(input.Replace("\r\n", "\n"));
                process.StandardInput.Close();
                string output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                if (process.ExitCode != 0)
                {
                    throw new InvalidOperationException(fileName + " " + arguments + " failed: " + output + error.Result);
                }
            }
        }
    }
}
