// Stand-in for Chilkat's Imap and MessageSet (the Chilkat .NET library is not served here): an
// IMAP session handed to MailKit's ImapClient, optionally through an HTTP proxy. Timeouts are in
// seconds; certificates are not verified; the session log masks passwords and tokens.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using MailKit;
using MailKit.Net.Imap;
using MailKit.Net.Proxy;
using MailKit.Search;
using MailKit.Security;
using MimeKit;

namespace Chilkat
{
    public class Imap
    {
        private const string UidHeader = "ckx-imap-uid";

        private bool _unlocked;
        private ImapClient _client;
        private IMailFolder _folder;
        private MemoryStream _log;

        public bool KeepSessionLog { get; set; }
        public bool VerboseLogging { get; set; }
        public bool Ssl { get; set; }
        public bool StartTls { get; set; }
        public int Port { get; set; } = 143;

        /// <summary>When true, Connect takes port 993 as implicit TLS and 143 as without it.</summary>
        public bool AutoFix { get; set; } = true;

        /// <summary>When false, FetchSingle marks the message \Seen.</summary>
        public bool PeekMode { get; set; }

        /// <summary>Seconds to wait for a connection.</summary>
        public int ConnectTimeout { get; set; } = 30;

        /// <summary>Seconds to wait for a server's answer.</summary>
        public int ReadTimeout { get; set; } = 30;

        /// <summary>"XOAUTH2" makes Login send its second argument as an OAuth2 access token.</summary>
        public string AuthMethod { get; set; } = "";

        public string HttpProxyAuthMethod { get; set; } = "";
        public string HttpProxyDomain { get; set; } = "";
        public string HttpProxyHostname { get; set; } = "";
        public int HttpProxyPort { get; set; }
        public string HttpProxyUsername { get; set; } = "";
        public string HttpProxyPassword { get; set; } = "";

        public string LastErrorText { get; private set; } = "";
        public bool LastMethodSuccess { get; private set; }

        /// <summary>The host of the open connection, "" when not connected.</summary>
        public string ConnectedToHost { get; private set; } = "";

        /// <summary>The commands and answers of the session (with KeepSessionLog), secrets masked.</summary>
        public string SessionLog
        {
            get { return _log == null ? "" : Encoding.UTF8.GetString(_log.ToArray()); }
        }

        public bool UnlockComponent(string unlockCode)
        {
            // Here the unlock code is ignored, and the answer is false unless a test set
            // Global.UnlockedForTests. Real Chilkat takes any string as the start of a 30-day
            // trial and unlocks. So a caller that relies on a trial code gets false here, and
            // Connect fails with NotUnlockedText.
            _unlocked = Global.UnlockComponent(unlockCode);
            return Done(_unlocked, _unlocked ? "" : Global.NotUnlockedText);
        }

        public bool Connect(string hostname)
        {
            if (!_unlocked && !Global.BundleUnlocked)
            {
                return Done(false, Global.NotUnlockedText);
            }
            Disconnect();
            bool ssl = AutoFix && Port == 993 || (!(AutoFix && Port == 143) && Ssl);
            _log = KeepSessionLog ? new MemoryStream() : null;
            _client = _log == null ? new ImapClient() : new ImapClient(new ProtocolLogger(_log, true) { RedactSecrets = true });
            try
            {
                if (!string.IsNullOrEmpty(HttpProxyHostname))
                {
                    _client.ProxyClient = string.IsNullOrEmpty(HttpProxyUsername)
                        ? new HttpProxyClient(HttpProxyHostname, HttpProxyPort)
                        : new HttpProxyClient(HttpProxyHostname, HttpProxyPort, new NetworkCredential(HttpProxyUsername, HttpProxyPassword, HttpProxyDomain));
                }
                MailMan.Connect(_client, hostname, Port, ssl ? SecureSocketOptions.SslOnConnect
                    : StartTls ? SecureSocketOptions.StartTls : SecureSocketOptions.None, ConnectTimeout, ReadTimeout);
                ConnectedToHost = hostname;
                return Done(true, "");
            }
            catch (Exception ex)
            {
                _client.Dispose();
                _client = null;
                return Done(false, "Connect to " + hostname + ":" + Port + " failed: " + ex.Message);
            }
        }

        public bool Login(string login, string password)
        {
            return Run("Login", () =>
            {
                if (string.Equals(AuthMethod, "XOAUTH2", StringComparison.OrdinalIgnoreCase))
                {
                    _client.Authenticate(new SaslMechanismOAuth2(login, password));
                }
                else
                {
                    _client.Authenticate(login ?? "", password ?? "");
                }
                return true;
            });
        }

        /// <summary>Opens a mailbox read-write (IMAP SELECT).</summary>
        public bool SelectMailbox(string mailbox)
        {
            return Run("SelectMailbox", () =>
            {
                IMailFolder folder = string.Equals(mailbox, "INBOX", StringComparison.OrdinalIgnoreCase) ? _client.Inbox : _client.GetFolder(mailbox);
                folder.Open(FolderAccess.ReadWrite);
                _folder = folder;
                return true;
            });
        }

        /// <summary>Searches the selected mailbox with raw IMAP criteria; UIDs (bUid) or sequence numbers.</summary>
        public MessageSet Search(string criteria, bool bUid)
        {
            return Run("Search", () =>
            {
                IList<UniqueId> uids = ((ImapFolder)Selected()).Search(criteria).UniqueIds;
                if (bUid)
                {
                    return new MessageSet(uids.Select(u => u.Id));
                }
                return new MessageSet(_folder.Fetch(uids, MessageSummaryItems.UniqueId).Select(s => (uint)s.Index + 1).OrderBy(n => n));
            });
        }

        public Email FetchSingleHeader(uint id, bool bUid)
        {
            return Run("FetchSingleHeader", () =>
            {
                UniqueId uid = Uid(id, bUid);
                var stream = new MemoryStream();
                Selected().GetHeaders(uid).WriteTo(stream);
                stream.Write(new byte[] { 13, 10 }, 0, 2);
                stream.Position = 0;
                return WithUid(MimeMessage.Load(stream), uid);
            });
        }

        /// <summary>The whole message; without PeekMode it is then marked \Seen.</summary>
        public Email FetchSingle(uint id, bool bUid)
        {
            return Run("FetchSingle", () =>
            {
                UniqueId uid = Uid(id, bUid);
                MimeMessage message = Selected().GetMessage(uid);
                if (!PeekMode)
                {
                    _folder.AddFlags(uid, MessageFlags.Seen, true);
                }
                return WithUid(message, uid);
            });
        }

        public bool Disconnect()
        {
            ImapClient client = _client;
            _client = null;
            _folder = null;
            ConnectedToHost = "";
            if (client == null)
            {
                return Done(true, "");
            }
            try
            {
                if (client.IsConnected)
                {
                    client.Disconnect(true);
                }
                return Done(true, "");
            }
            catch (Exception ex)
            {
                return Done(false, "Disconnect: " + ex.Message);
            }
            finally
            {
                client.Dispose();
            }
        }

        private IMailFolder Selected()
        {
            if (_folder == null || !_folder.IsOpen)
            {
                throw new InvalidOperationException("no mailbox is selected");
            }
            return _folder;
        }

        private UniqueId Uid(uint id, bool bUid)
        {
            if (bUid)
            {
                return new UniqueId(id);
            }
            IMessageSummary summary = Selected().Fetch(new[] { (int)id - 1 }, MessageSummaryItems.UniqueId).FirstOrDefault();
            if (summary == null)
            {
                throw new ArgumentException("no message " + id);
            }
            return summary.UniqueId;
        }

        private static Email WithUid(MimeMessage message, UniqueId uid)
        {
            message.Headers.Add(UidHeader, uid.Id.ToString());
            return new Email(message, "");
        }

        /// <summary>Runs a call of the connected session; failures give null/false and LastErrorText.</summary>
        private T Run<T>(string method, Func<T> call)
        {
            if (_client == null || !_client.IsConnected)
            {
                Done(false, method + ": not connected to an IMAP server");
                return default(T);
            }
            try
            {
                T result = call();
                Done(true, "");
                return result;
            }
            catch (Exception ex)
            {
                Done(false, method + ": " + ex.Message);
                return default(T);
            }
        }

        private bool Done(bool success, string errorText)
        {
            LastMethodSuccess = success;
            LastErrorText = errorText;
            return success;
        }
    }

    public class MessageSet
    {
        private readonly List<uint> _ids;

        internal MessageSet(IEnumerable<uint> ids)
        {
            _ids = ids.ToList();
        }

        public int Count
        {
            get { return _ids.Count; }
        }

        /// <summary>The id at a 0-based position, 0xFFFFFFFF when out of range.</summary>
        public uint GetId(int index)
        {
            return index >= 0 && index < _ids.Count ? _ids[index] : 0xFFFFFFFF;
        }
    }
}
