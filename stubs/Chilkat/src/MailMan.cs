// Stand-in for Chilkat's MailMan (the Chilkat .NET library is not served here): POP3 reading and
// SMTP sending, handed to MailKit's Pop3Client and SmtpClient. Each keeps its session open between
// calls. Timeouts are in seconds; certificates are not verified.
using System;
using System.Collections.Generic;
using System.Linq;
using MailKit;
using MailKit.Net.Pop3;
using MailKit.Net.Smtp;
using MailKit.Security;
using MimeKit;

namespace Chilkat
{
    public class MailMan
    {
        private bool _unlocked;
        private Pop3Client _pop;
        private SmtpClient _smtp;

        public string MailHost { get; set; } = "";
        public int MailPort { get; set; } = 110;
        public string PopUsername { get; set; } = "";
        public string PopPassword { get; set; } = "";
        public bool PopSsl { get; set; }

        public string SmtpHost { get; set; } = "";
        public int SmtpPort { get; set; } = 25;
        public bool SmtpSsl { get; set; }
        public bool StartTLS { get; set; }
        public string SmtpUsername { get; set; } = "";
        public string SmtpPassword { get; set; } = "";
        public string OAuth2AccessToken { get; set; } = "";

        /// <summary>Seconds to wait for a connection.</summary>
        public int ConnectTimeout { get; set; } = 30;

        /// <summary>Seconds to wait for a server's answer.</summary>
        public int ReadTimeout { get; set; } = 30;

        /// <summary>The outcome of the last SendEmail ("" before the first).</summary>
        public string SmtpFailReason { get; private set; } = "";

        public string LastErrorText { get; private set; } = "";

        public bool UnlockComponent(string unlockCode)
        {
            _unlocked = Global.UnlockComponent(unlockCode);
            LastErrorText = _unlocked ? "" : Global.NotUnlockedText;
            return _unlocked;
        }

        private bool Unlocked
        {
            get { return _unlocked || Global.BundleUnlocked; }
        }

        /// <summary>The number of messages in the POP3 mailbox, -1 on failure.</summary>
        public int CheckMail()
        {
            if (!PopSession())
            {
                return -1;
            }
            try
            {
                return _pop.GetMessageCount();
            }
            catch (Exception ex)
            {
                PopFailed(ex);
                return -1;
            }
        }

        /// <summary>
        /// The headers (and numBodyLines > 0: the whole message) of the POP3 messages numbered
        /// fromIndex to toIndex, counting from 1 as POP3 does; each e-mail carries its UIDL.
        /// Numbers outside the mailbox are left out. Null on failure.
        /// </summary>
        public EmailBundle GetHeaders(int numBodyLines, int fromIndex, int toIndex)
        {
            if (!PopSession())
            {
                return null;
            }
            try
            {
                int count = _pop.GetMessageCount();
                var emails = new List<Email>();
                for (int number = Math.Max(1, fromIndex); number <= Math.Min(count, toIndex); number++)
                {
                    MimeMessage message;
                    // Any numBodyLines above 0 loads the whole message, whereas Chilkat downloads
                    // only that many body lines. A value of 0 or less loads the headers alone.
                    using (var stream = _pop.GetStream(number - 1, numBodyLines <= 0))
                    {
                        message = MimeMessage.Load(stream);
                    }
                    emails.Add(new Email(message, _pop.GetMessageUid(number - 1)));
                }
                return new EmailBundle(emails);
            }
            catch (Exception ex)
            {
                PopFailed(ex);
                return null;
            }
        }

        /// <summary>The whole POP3 message with this UIDL, or null.</summary>
        public Email FetchEmail(string uidl)
        {
            if (!PopSession())
            {
                return null;
            }
            try
            {
                int index = _pop.GetMessageUids().IndexOf(uidl);
                if (index < 0)
                {
                    LastErrorText = "FetchEmail: no message with UIDL " + uidl + " on " + MailHost;
                    return null;
                }
                return new Email(_pop.GetMessage(index), uidl);
            }
            catch (Exception ex)
            {
                PopFailed(ex);
                return null;
            }
        }

        /// <summary>Connects and logs in to POP3 unless a session is open.</summary>
        private bool PopSession()
        {
            LastErrorText = "";
            if (!Unlocked)
            {
                LastErrorText = Global.NotUnlockedText;
                return false;
            }
            if (_pop != null && _pop.IsConnected && _pop.IsAuthenticated)
            {
                return true;
            }
            ClosePop();
            var pop = new Pop3Client();
            try
            {
                bool ssl = MailPort == 995 || (MailPort != 110 && PopSsl);
                Connect(pop, MailHost, MailPort, ssl ? SecureSocketOptions.SslOnConnect : SecureSocketOptions.None);
                pop.Authenticate(PopUsername ?? "", PopPassword ?? "");
                _pop = pop;
                return true;
            }
            catch (Exception ex)
            {
                pop.Dispose();
                LastErrorText = "POP3 connect or login to " + MailHost + ":" + MailPort + " failed: " + ex.Message;
                return false;
            }
        }

        private void PopFailed(Exception ex)
        {
            LastErrorText = "POP3 error on " + MailHost + ": " + ex.Message;
            if (!(ex is Pop3CommandException))
            {
                ClosePop();
            }
        }

        private void ClosePop()
        {
            if (_pop != null)
            {
                _pop.Dispose();
                _pop = null;
            }
        }

        /// <summary>
        /// Sends over the SMTP connection, opening it (and logging in, when a user name is set and
        /// the server offers AUTH) the first time. Sets SmtpFailReason.
        /// </summary>
        public bool SendEmail(Email email)
        {
            LastErrorText = "";
            string reason = "Success";
            MimeMessage message = email?.Message;
            MailboxAddress sender = message?.From.Mailboxes.FirstOrDefault();
            List<MailboxAddress> recipients = message == null ? new List<MailboxAddress>()
                : message.To.Mailboxes.Concat(message.Cc.Mailboxes).Concat(email.BccRecipients)
                    .GroupBy(m => m.Address.ToLowerInvariant()).Select(g => g.First()).ToList();
            if (!Unlocked)
            {
                reason = "NotUnlocked";
                LastErrorText = Global.NotUnlockedText;
            }
            else if (string.IsNullOrEmpty(SmtpHost))
            {
                reason = "NoSmtpHostname";
            }
            else if (sender == null)
            {
                reason = "NoFrom";
            }
            else if (recipients.Count == 0)
            {
                reason = "NoRecipients";
            }
            else
            {
                string stage = "ConnectFailed";
                bool ssl = SmtpPort == 465 || (SmtpPort != 25 && SmtpSsl);
                bool startTls = !ssl && StartTLS;
                try
                {
                    if (_smtp == null || !_smtp.IsConnected)
                    {
                        CloseSmtpConnection();
                        _smtp = new SmtpClient();
                        Connect(_smtp, SmtpHost, SmtpPort, ssl ? SecureSocketOptions.SslOnConnect
                            : startTls ? SecureSocketOptions.StartTls : SecureSocketOptions.None);
                        stage = "AuthFailure";
                        if (!string.IsNullOrEmpty(SmtpUsername) && _smtp.Capabilities.HasFlag(SmtpCapabilities.Authentication))
                        {
                            if (!string.IsNullOrEmpty(OAuth2AccessToken))
                            {
                                _smtp.Authenticate(new SaslMechanismOAuth2(SmtpUsername, OAuth2AccessToken));
                            }
                            else
                            {
                                _smtp.Authenticate(SmtpUsername, SmtpPassword ?? "");
                            }
                        }
                    }
                    stage = "ConnectionLost";
                    _smtp.Send(message, sender, recipients);
                }
                catch (SmtpCommandException ex)
                {
                    reason = ex.ErrorCode == SmtpErrorCode.SenderNotAccepted ? "FromFailure"
                        : ex.ErrorCode == SmtpErrorCode.RecipientNotAccepted ? (recipients.Count > 1 ? "SomeBadRecipients" : "NoValidRecipients")
                        : stage == "ConnectionLost" ? "DataFailure" : stage;
                    LastErrorText = "SendEmail: " + ex.Message;
                }
                catch (Exception ex)
                {
                    reason = ex is TimeoutException ? "Timeout"
                        : ex is SslHandshakeException && startTls ? "StartTlsFailed"
                        : ex is NotSupportedException && startTls ? "StartTlsFailed"
                        : ex is AuthenticationException ? "AuthFailure"
                        : ex is ServiceNotAuthenticatedException ? (string.IsNullOrEmpty(SmtpUsername) ? "NoCredentials" : "AuthFailure")
                        : ex is SmtpProtocolException && stage == "ConnectFailed" ? "GreetingError"
                        : stage;
                    LastErrorText = "SendEmail: " + ex.Message;
                    CloseSmtpConnection();
                }
            }
            SmtpFailReason = reason;
            if (reason != "Success" && LastErrorText.Length == 0)
            {
                LastErrorText = "SendEmail failed: " + reason;
            }
            return reason == "Success";
        }

        /// <summary>Ends the SMTP session (QUIT), if one is open.</summary>
        public bool CloseSmtpConnection()
        {
            SmtpClient smtp = _smtp;
            _smtp = null;
            if (smtp == null)
            {
                return true;
            }
            try
            {
                if (smtp.IsConnected)
                {
                    smtp.Disconnect(true);
                }
                return true;
            }
            catch (Exception ex)
            {
                LastErrorText = "CloseSmtpConnection: " + ex.Message;
                return false;
            }
            finally
            {
                smtp.Dispose();
            }
        }

        private void Connect(MailService client, string host, int port, SecureSocketOptions options)
        {
            Connect(client, host, port, options, ConnectTimeout, ReadTimeout);
        }

        /// <summary>Connects with the timeouts given in seconds, accepting any server certificate.</summary>
        internal static void Connect(MailService client, string host, int port, SecureSocketOptions options, int connectTimeout, int readTimeout)
        {
            client.ServerCertificateValidationCallback = (sender, certificate, chain, errors) => true;
            client.CheckCertificateRevocation = false;
            client.Timeout = Milliseconds(connectTimeout);
            client.Connect(host, port, options);
            client.Timeout = Milliseconds(readTimeout);
        }

        private static int Milliseconds(int seconds)
        {
            return seconds <= 0 ? System.Threading.Timeout.Infinite : seconds * 1000;
        }
    }
}
