using CyneZo;

using System;

namespace MqCenCore
{
    /// <summary>
    /// How a mail-check pass runs: whether HTML bodies are turned into text, a debug run (the
    /// mailbox is only peeked at and failures are not recorded), one mailbox only, the time of
    /// the first mail to process instead of the integration's own, and how many mails a pass
    /// takes at most.
    /// </summary>
    public class MailIntegrationParameters
    {
        public const int DEFAULT_BUNDLE_SIZE = 50;

        public bool UseTidyDLL { get; set; }
        public bool Debug { get; set; }
        public string OnlyProcessMailbox { get; set; } = "";
        public DateTime TimestampFirstEmailToProcess { get; set; } = DateTime.MinValue;
        public int BundleSize { get; set; } = DEFAULT_BUNDLE_SIZE;
    }

    /// <summary>
    /// A mail of a project that receives mail (feature ECDM): one record per incoming message.
    /// </summary>
    public class EMailMessage
    {
        public static class Defs
        {
            public const string EMailsTableName = "tblEMails";
        }

        public static class DtsFields
        {
            public static readonly DeclaredDtsField ID = new DeclaredDtsField(1, "nID", DataType.Number);
            public static readonly DeclaredDtsField From = new DeclaredDtsField(2, "From_Address");
            public static readonly DeclaredDtsField To = new DeclaredDtsField(3, "To_Address");
            public static readonly DeclaredDtsField CC = new DeclaredDtsField(4, "CC");
            public static readonly DeclaredDtsField Subject = new DeclaredDtsField(5, "Subject");
            public static readonly DeclaredDtsField Body = new DeclaredDtsField(6, "Body");
            /// <summary>
            /// When the server received the mail (UTC).
            /// </summary>
            public static readonly DeclaredDtsField Received_Date = new DeclaredDtsField(7, "Received_Date", DataType.DateTime);
            /// <summary>
            /// The mailbox's ID of the message (IMAP UID or POP3 UIDL) and the address of the
            /// integration that read it.
            /// </summary>
            public static readonly DeclaredDtsField MessageUID = new DeclaredDtsField(8, "MessageUID");
            public static readonly DeclaredDtsField Mailbox = new DeclaredDtsField(9, "Mailbox");
            /// <summary>
            /// The names of the attached files, separated by ";".
            /// </summary>
            public static readonly DeclaredDtsField Attachments = new DeclaredDtsField(10, "Attachments");
            /// <summary>
            /// When a reply queued about this mail was sent.
            /// </summary>
            public static readonly DeclaredDtsField Date_Sent = new DeclaredDtsField(11, "Date_Sent", DataType.DateTime);
        }
    }

    /// <summary>
    /// The tables of the mail store: the mailboxes that projects read (integrations), the
    /// messages each has seen, and the queue of mail to send.
    /// </summary>
    public static class MailTables
    {
        public const string INTEGRATIONS = "tblMailIntegrations";
        public const string SEEN_UIDS = "tblMailIntegrationUIDs";
        public const string QUEUE = "tblMailIntegrationQueue";
    }
}
