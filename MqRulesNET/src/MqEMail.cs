using MqCenCore;
using MqUtilsNET;

using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Text.RegularExpressions;

namespace MqRulesNET
{
    /// <summary>
    /// An incoming mail as the product keeps it: its addresses, subject, text, dates, its ID in
    /// the mailbox and its attached files, saved in the project's temporary folder.
    /// </summary>
    public class MqEMail
    {
        /// <summary>
        /// The header in which a mail fetched over IMAP carries its UID.
        /// </summary>
        public const string IMAP_UID_HEADER = "ckx-imap-uid";

        public string UID { get; private set; } = "";
        public string From { get; private set; } = "";
        public string To { get; private set; } = "";
        public string CC { get; private set; } = "";
        public string Subject { get; private set; } = "";
        public string Body { get; private set; } = "";
        /// <summary>
        /// The Date header's time and the time the server received the mail, both UTC.
        /// </summary>
        public DateTime HeaderDate { get; private set; }
        public DateTime ReceivedDateUTC { get; private set; }
        public List<string> Attachments { get; } = new List<string>();

        /// <summary>
        /// The time in the newest Received header (the one the receiving server added), in UTC;
        /// false when there is none that can be read.
        /// </summary>
        public static bool GetReceivedDateUTC(Chilkat.Email email, out DateTime receivedUtc)
        {
            receivedUtc = DateTime.MinValue;
            for (int i = 0; i < email.NumHeaderFields; i++)
            {
                if (!string.Equals(email.GetHeaderFieldName(i), "Received", StringComparison.OrdinalIgnoreCase)) continue;
                string value = email.GetHeaderFieldValue(i);
                string date = Regex.Replace(value.Substring(value.LastIndexOf(';') + 1), @"\(.*\)", "").Trim();
                // "Mon, 14 Dec 2026 05:21:04 +0000": the day's name is left out, the zone gets a colon.
                date = Regex.Replace(Regex.Replace(date, @"^[A-Za-z]{3},\s*", ""), @"([+-]\d\d)(\d\d)$", "$1:$2");
                if (DateTime.TryParseExact(date, new[] { "d MMM yyyy HH:mm:ss zzz", "d MMM yyyy HH:mm zzz" }, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal, out receivedUtc))
                    return true;
                return false;
            }
            return false;
        }

        /// <summary>
        /// Takes the mail's data; with useTidy, or when the mail has only an HTML body, the text
        /// is pulled out of the HTML. False when the mail cannot be read.
        /// </summary>
        public bool Load(Chilkat.Email email, VNProject project, bool fromImap, bool useTidy)
        {
            try
            {
                UID = fromImap ? email.GetHeaderField(IMAP_UID_HEADER) : email.Uidl;
                From = email.From;
                To = string.Join(";", Enumerable.Range(0, email.NumTo).Select(email.GetToAddr));
                CC = string.Join(";", Enumerable.Range(0, email.NumCC).Select(email.GetCcAddr));
                Subject = email.Subject;
                Body = email.Body;
                if (email.HasHtmlBody() && (useTidy || Body == ""))
                    Body = HtmlToText(email.GetHtmlBody());
                HeaderDate = email.EmailDate;
                ReceivedDateUTC = GetReceivedDateUTC(email, out DateTime received) ? received : HeaderDate;

                string folder = Path.Combine(project.DataFilesTempLocation, Guid.NewGuid().ToString("N"));
                for (int i = 0; i < email.NumAttachments; i++)
                {
                    Directory.CreateDirectory(folder);
                    if (email.SaveAttachedFile(i, folder))
                        Attachments.Add(Path.Combine(folder, email.GetAttachmentFilename(i)));
                }
                return true;
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
                return false;
            }
        }

        private static string HtmlToText(string html)
        {
            string text = Regex.Replace(html, @"<(script|style)[^>]*>.*?</\1>", "", RegexOptions.Singleline | RegexOptions.IgnoreCase);
            text = Regex.Replace(text, @"<(br|/p|/div|/tr|/h\d)[^>]*>", "\n", RegexOptions.IgnoreCase);
            return WebUtility.HtmlDecode(Regex.Replace(text, "<[^>]+>", "")).Trim();
        }
    }
}
