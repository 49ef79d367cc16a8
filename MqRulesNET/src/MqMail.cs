using CyneZo;
using MqCenCore;
using MqUtilsNET;

using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;

namespace MqRulesNET
{
    public static class MqChilkat
    {
        /// <summary>
        /// The mail component's unlock code, kept out of the sources.
        /// </summary>
        public const string UNLOCK_CODE = "<CHILKAT_UNLOCK_CODE>";
    }

    public static class basConstants
    {
        /// <summary>
        /// Seconds, and mails per bundle, when the project's properties say nothing.
        /// </summary>
        public const int POP_CONNECTION_TIMEOUT_DEFAULT = 30;
        public const int POP_READ_TIMEOUT_DEFAULT = 30;
        public const int POP_BUNDLE_SIZE_DEFAULT = 50;
    }

    /// <summary>
    /// The SMTP server of the outgoing mail, from the settings. With an OAuth2 configuration
    /// record, its access token (refreshed when due) signs in instead of the password.
    /// </summary>
    public class SMTPSettings
    {
        public SMTPSettings(MqCensusSessionCore session)
        {
            ConfigurationItemManager settings = session.Settings;
            Host = settings.GetSettingValue(ConfigurationItemManager.Setting.SMTP_Host);
            Port = settings.GetSettingValueL(ConfigurationItemManager.Setting.SMTP_Port);
            EnableTLS = settings.GetSettingValueL(ConfigurationItemManager.Setting.SMTP_EnableTLS) == 1;
            EnableSsl = settings.GetSettingValueL(ConfigurationItemManager.Setting.SMTP_EnableSSL) == 1;
            Username = settings.GetSettingValue(ConfigurationItemManager.Setting.SMTP_Username);
            Password = settings.GetSettingValue(ConfigurationItemManager.Setting.SMTP_Password);
            int oauth2Record = settings.GetSettingValueL(ConfigurationItemManager.Setting.SMTP_OAuth2ConfigurationItem);
            Oauth2 = oauth2Record > 0 ? new Oauth2(oauth2Record, session).GetToken() : "";
        }

        public string Host { get; }
        public int Port { get; }
        public bool EnableTLS { get; }
        public bool EnableSsl { get; }
        public string Username { get; }
        public string Password { get; }
        public string Oauth2 { get; }

        public static bool IsGoogleEmail(string host) => EndsWithAny(host, "gmail.com", "googlemail.com", "google.com");

        public static bool IsMicrosoftEmail(string host) => EndsWithAny(host, "office365.com", "outlook.com", "hotmail.com", "live.com");

        private static bool EndsWithAny(string host, params string[] domains) => domains.Any(d => (host ?? "").TrimEnd('.').EndsWith(d, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// A mail of the outgoing queue. MessageID is its queue row when the row is about a mail of
    /// the project (then sending updates that mail), else 0.
    /// </summary>
    public class MqBaseMail
    {
        public int ID { get; set; }
        public int MessageID { get; set; }
        public string From { get; set; } = "";
        /// <summary>
        /// "Name &lt;address&gt;" entries separated by ";", as are CC, BCC and the attached files'
        /// paths.
        /// </summary>
        public string Recipients { get; set; } = "";
        public string CC { get; set; } = "";
        public string BCC { get; set; } = "";
        public string Attachments { get; set; } = "";
        public string Subject { get; set; } = "";
        public string BodyText { get; set; } = "";
        public bool HTMLBody { get; set; }
        public string ReplyTo { get; set; } = "";
        public bool RequireReceipt { get; set; }
    }

    /// <summary>
    /// A project's mail waiting to be sent: the unsent rows of the queue table of the mail store.
    /// </summary>
    public class OutgoingMailQueue
    {
        private readonly VNProject _project;

        public OutgoingMailQueue(VNProject project)
        {
            _project = project;
        }

        private VNDataStore Store => _project.DataStore(VNDataStore.DataStoreType.Mail);

        public List<MqBaseMail> GetAll()
        {
            SQLStatementBuilder sql = new SQLStatementBuilder();
            sql.Select("*", MailTables.QUEUE);
            sql.AddEqualCondition("nProjectID", _project.ID);
            sql.AddEqualCondition("bSent", 0);
            DataSet ds = Store.ExecuteQuery(sql);
            return (ds?.Tables[0].Rows.Cast<DataRow>() ?? Enumerable.Empty<DataRow>()).OrderBy(r => VNDataRow.GetL(r, "nId")).Select(r => new MqBaseMail
            {
                ID = VNDataRow.GetL(r, "nId"),
                MessageID = VNDataRow.GetL(r, "nEMailID") > 0 ? VNDataRow.GetL(r, "nId") : 0,
                From = VNDataRow.Get(r, "tFrom"),
                Recipients = VNDataRow.Get(r, "tRecipients"),
                CC = VNDataRow.Get(r, "tCC"),
                BCC = VNDataRow.Get(r, "tBCC"),
                Attachments = VNDataRow.Get(r, "tAttachments"),
                Subject = VNDataRow.Get(r, "tSubject"),
                BodyText = VNDataRow.Get(r, "tBody"),
                HTMLBody = VNDataRow.GetL(r, "nHTMLBody") == 1,
                ReplyTo = VNDataRow.Get(r, "tReplyTo"),
                RequireReceipt = VNDataRow.GetL(r, "nRequireReceipt") == 1
            }).ToList();
        }

        public void Delete(int id)
        {
            SQLStatementBuilder sql = new SQLStatementBuilder();
            sql.Start_Delete(MailTables.QUEUE);
            sql.AddEqualCondition("nId", id);
            Store.ExecuteNonQuery(sql);
        }

        /// <summary>
        /// Counts one more failed try; the mail stays queued.
        /// </summary>
        public void UpdateRetry(MqBaseMail mail)
        {
            SQLStatementBuilder retries = new SQLStatementBuilder();
            retries.Select("nRetries", MailTables.QUEUE);
            retries.AddEqualCondition("nId", mail.ID);
            SQLStatementBuilder sql = new SQLStatementBuilder();
            sql.Start_Update(MailTables.QUEUE);
            sql.AddUpdateSet("nRetries", Store.ExecuteScalar(retries).IfNullL() + 1);
            sql.AddEqualCondition("nId", mail.ID);
            Store.ExecuteNonQuery(sql);
        }
    }

    /// <summary>
    /// Records on a project's mail that a mail queued about it was sent.
    /// </summary>
    public class MqMailUpdate
    {
        /// <summary>
        /// Sets the sent date of the mail that the queue row is about, in a session of its own.
        /// </summary>
        public void UpdateEMail(int messageID)
        {
            MqCensusSessionCore session = null;
            try
            {
                session = MqCensusSessionCore.OpenServiceSession();
                if (session != null)
                {
                    SQLStatementBuilder sql = new SQLStatementBuilder();
                    sql.Select("nProjectID, nEMailID", MailTables.QUEUE);
                    sql.AddEqualCondition("nId", messageID);
                    DataSet ds = session.DataStore(VNDataStore.DataStoreType.Mail).ExecuteQuery(sql);
                    DataRow row = ds?.Tables[0].Rows.Cast<DataRow>().FirstOrDefault();
                    DtsRecord mail = row == null ? null : session.Projects.Get(VNDataRow.GetL(row, "nProjectID"))?.Records.GetRecord(VNDataRow.GetL(row, "nEMailID"));
                    mail?.UpdateField(EMailMessage.DtsFields.Date_Sent, DateTime.Now);
                }
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
            }
            session?.CloseSession();
        }
    }

    public static class ProjectSetup
    {
        /// <summary>
        /// A mail that failed this many times is taken out of the queue.
        /// </summary>
        public const int MAX_MAIL_RETRIES = 10;

        /// <summary>
        /// Removes the project's mails that failed too often, logging each.
        /// </summary>
        public static void Maintenance_MailQueue(VNProject project)
        {
            VNDataStore store = project.DataStore(VNDataStore.DataStoreType.Mail);
            SQLStatementBuilder sql = new SQLStatementBuilder();
            sql.Select("nId, tRecipients, tSubject, nRetries", MailTables.QUEUE);
            sql.AddEqualCondition("nProjectID", project.ID);
            DataSet ds = store.ExecuteQuery(sql);
            foreach (DataRow row in (ds?.Tables[0].Rows.Cast<DataRow>() ?? Enumerable.Empty<DataRow>()).Where(r => VNDataRow.GetL(r, "nRetries") >= MAX_MAIL_RETRIES))
            {
                MqEventLog.LogWarning("The mail '" + VNDataRow.Get(row, "tSubject") + "' to " + VNDataRow.Get(row, "tRecipients") + " failed " + MAX_MAIL_RETRIES + " times and is taken out of the queue");
                new OutgoingMailQueue(project).Delete(VNDataRow.GetL(row, "nId"));
            }
        }
    }
}
