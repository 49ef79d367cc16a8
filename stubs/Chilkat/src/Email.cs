// Stand-in for Chilkat's Email, EmailBundle and CkDateTime (the Chilkat .NET library is not served
// here): an e-mail read from a server or built to be sent, kept as a MimeKit MimeMessage.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using MimeKit;

namespace Chilkat
{
    public class Email
    {
        private const string ReceiptHeader = "Disposition-Notification-To";

        private MimeMessage _message;

        /// <summary>The blind-copy recipients: sent in the envelope only, never as a header.</summary>
        internal readonly List<MailboxAddress> BccRecipients = new List<MailboxAddress>();

        public Email()
        {
            _message = new MimeMessage();
        }

        internal Email(MimeMessage message, string uidl)
        {
            _message = message;
            Uidl = uidl ?? "";
        }

        internal MimeMessage Message
        {
            get { return _message; }
        }

        public bool LastMethodSuccess { get; private set; }

        /// <summary>The POP3 UIDL of a message read over POP3, otherwise "".</summary>
        public string Uidl { get; internal set; } = "";

        /// <summary>The Date header in UTC (DateTime.MinValue without one).</summary>
        public DateTime EmailDate
        {
            get { return _message.Headers.Contains(HeaderId.Date) ? _message.Date.UtcDateTime : DateTime.MinValue; }
        }

        public string Subject
        {
            get { return _message.Subject ?? ""; }
            set { _message.Subject = value ?? ""; }
        }

        /// <summary>"Name &lt;address&gt;" (or the address alone), "" when unset.</summary>
        public string From
        {
            get { return Text(_message.From.Mailboxes.FirstOrDefault()); }
            set
            {
                LastMethodSuccess = SetAddresses(_message.From, value);
                if (ReturnReceipt)
                {
                    ReturnReceipt = true;
                }
            }
        }

        public string ReplyTo
        {
            get { return string.Join(", ", _message.ReplyTo.Mailboxes.Select(Text)); }
            set { LastMethodSuccess = SetAddresses(_message.ReplyTo, value); }
        }

        /// <summary>Asks for a read receipt: Disposition-Notification-To is the From address.</summary>
        public bool ReturnReceipt
        {
            get { return _message.Headers.Contains(ReceiptHeader); }
            set
            {
                _message.Headers.RemoveAll(ReceiptHeader);
                if (value)
                {
                    _message.Headers.Add(ReceiptHeader, From);
                }
            }
        }

        /// <summary>The plain-text body ("" when there is none); setting it replaces that body.</summary>
        public string Body
        {
            // This always gives the plain-text body, whereas Chilkat's Body gives the HTML body
            // when the e-mail has both.
            get { return _message.TextBody ?? ""; }
            set { Rebuild(value ?? "", _message.HtmlBody, null); }
        }

        public void SetHtmlBody(string html)
        {
            Rebuild(_message.TextBody, html ?? "", null);
        }

        public bool HasHtmlBody()
        {
            return _message.HtmlBody != null;
        }

        public string GetHtmlBody()
        {
            return _message.HtmlBody ?? "";
        }

        public bool AddTo(string friendlyName, string emailAddress)
        {
            return AddAddress(_message.To, friendlyName, emailAddress);
        }

        public bool AddCC(string friendlyName, string emailAddress)
        {
            return AddAddress(_message.Cc, friendlyName, emailAddress);
        }

        public bool AddBcc(string friendlyName, string emailAddress)
        {
            var list = new InternetAddressList();
            if (!AddAddress(list, friendlyName, emailAddress))
            {
                return false;
            }
            BccRecipients.AddRange(list.Mailboxes);
            return true;
        }

        public int NumTo
        {
            get { return _message.To.Mailboxes.Count(); }
        }

        public string GetToAddr(int index)
        {
            return Address(_message.To, index);
        }

        public int NumCC
        {
            get { return _message.Cc.Mailboxes.Count(); }
        }

        public string GetCcAddr(int index)
        {
            return Address(_message.Cc, index);
        }

        /// <summary>Attaches a file (read now); returns its content type, or null when it cannot be read.</summary>
        public string AddFileAttachment(string path)
        {
            try
            {
                string contentType = MimeTypes.GetMimeType(path);
                var part = new MimePart(ContentType.Parse(contentType))
                {
                    Content = new MimeContent(new MemoryStream(File.ReadAllBytes(path))),
                    ContentDisposition = new ContentDisposition(ContentDisposition.Attachment),
                    ContentTransferEncoding = ContentEncoding.Base64,
                    FileName = Path.GetFileName(path)
                };
                Rebuild(_message.TextBody, _message.HtmlBody, part);
                LastMethodSuccess = true;
                return contentType;
            }
            catch (Exception)
            {
                LastMethodSuccess = false;
                return null;
            }
        }

        public int NumAttachments
        {
            get { return _message.Attachments.Count(); }
        }

        public string GetAttachmentFilename(int index)
        {
            MimeEntity attachment = _message.Attachments.ElementAtOrDefault(index);
            LastMethodSuccess = attachment != null;
            return attachment == null ? null : AttachmentName(attachment, index);
        }

        /// <summary>Writes an attachment, decoded, into the folder under its file name.</summary>
        public bool SaveAttachedFile(int index, string dirPath)
        {
            LastMethodSuccess = false;
            MimeEntity attachment = _message.Attachments.ElementAtOrDefault(index);
            if (attachment == null)
            {
                return false;
            }
            try
            {
                Directory.CreateDirectory(dirPath);
                using (FileStream file = File.Create(Path.Combine(dirPath, AttachmentName(attachment, index))))
                {
                    if (attachment is MessagePart message)
                    {
                        message.Message.WriteTo(file);
                    }
                    else
                    {
                        ((MimePart)attachment).Content.DecodeTo(file);
                    }
                }
                LastMethodSuccess = true;
            }
            catch (Exception)
            {
            }
            return LastMethodSuccess;
        }

        /// <summary>The first value of a header, "" when it is missing.</summary>
        public string GetHeaderField(string fieldName)
        {
            return _message.Headers[fieldName] ?? "";
        }

        public int NumHeaderFields
        {
            get { return _message.Headers.Count; }
        }

        public string GetHeaderFieldName(int index)
        {
            return index >= 0 && index < _message.Headers.Count ? _message.Headers[index].Field : null;
        }

        public string GetHeaderFieldValue(int index)
        {
            return index >= 0 && index < _message.Headers.Count ? _message.Headers[index].Value : null;
        }

        /// <summary>The Date header; LastMethodSuccess is false when the e-mail has none.</summary>
        public CkDateTime GetDt()
        {
            LastMethodSuccess = _message.Headers.Contains(HeaderId.Date);
            return new CkDateTime(LastMethodSuccess ? _message.Date : DateTimeOffset.UtcNow);
        }

        private static string AttachmentName(MimeEntity attachment, int index)
        {
            string name = attachment.ContentDisposition?.FileName ?? attachment.ContentType.Name;
            return string.IsNullOrEmpty(name) ? "attachment" + (index + 1) : Path.GetFileName(name);
        }

        private static string Text(MailboxAddress mailbox)
        {
            return mailbox == null ? "" : string.IsNullOrEmpty(mailbox.Name) ? mailbox.Address : mailbox.Name + " <" + mailbox.Address + ">";
        }

        private string Address(InternetAddressList list, int index)
        {
            MailboxAddress mailbox = list.Mailboxes.ElementAtOrDefault(index);
            LastMethodSuccess = mailbox != null;
            return mailbox?.Address;
        }

        private bool AddAddress(InternetAddressList list, string friendlyName, string emailAddress)
        {
            try
            {
                list.Add(new MailboxAddress(friendlyName ?? "", (emailAddress ?? "").Trim()));
                LastMethodSuccess = true;
            }
            catch (Exception)
            {
                LastMethodSuccess = false;
            }
            return LastMethodSuccess;
        }

        /// <summary>Replaces a list with the parsed addresses ("" clears it); false when they do not parse.</summary>
        private static bool SetAddresses(InternetAddressList list, string value)
        {
            list.Clear();
            if (string.IsNullOrWhiteSpace(value))
            {
                return true;
            }
            if (!InternetAddressList.TryParse(value, out InternetAddressList parsed))
            {
                return false;
            }
            list.AddRange(parsed);
            return true;
        }

        /// <summary>Makes the body again from its text, its HTML and its attachments (plus one).</summary>
        private void Rebuild(string text, string html, MimeEntity newAttachment)
        {
            var builder = new BodyBuilder { TextBody = text, HtmlBody = html };
            foreach (MimeEntity attachment in _message.Attachments.ToList())
            {
                builder.Attachments.Add(attachment);
            }
            if (newAttachment != null)
            {
                builder.Attachments.Add(newAttachment);
            }
            _message.Body = builder.ToMessageBody();
            LastMethodSuccess = true;
        }
    }

    public class EmailBundle
    {
        private readonly List<Email> _emails;

        internal EmailBundle(List<Email> emails)
        {
            _emails = emails;
        }

        public int MessageCount
        {
            get { return _emails.Count; }
        }

        /// <summary>The e-mail at a 0-based position in the bundle, null when out of range.</summary>
        public Email GetEmail(int index)
        {
            return index >= 0 && index < _emails.Count ? _emails[index] : null;
        }
    }

    public class CkDateTime
    {
        private readonly DateTimeOffset _value;

        internal CkDateTime(DateTimeOffset value)
        {
            _value = value;
        }

        public DateTime GetAsDateTime(bool bLocal)
        {
            return bLocal ? _value.LocalDateTime : _value.UtcDateTime;
        }
    }
}
