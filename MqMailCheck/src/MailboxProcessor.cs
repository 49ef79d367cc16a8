using MqCenCore;
using MqRulesNET;
using MqUtilsNET;

using System;
using System.Collections.Generic;
using System.Linq;

namespace MqMailCheck
{
    /// <summary>
    /// Reads the new mail of one mailbox into its project: each message becomes a mail record of
    /// the project, is kept as seen, and moves the integration's last processed UID on.
    /// </summary>
    public class MailboxProcessor
    {
        private readonly MqMailIntegration _integration;
        private readonly VNProject _project;
        private readonly MailIntegrationParameters _integrParams;

        public MailboxProcessor(MqMailIntegration integration, VNProject project, MailIntegrationParameters integrParams)
        {
            _integration = integration;
            _project = project;
            _integrParams = integrParams;
        }

        /// <summary>
        /// Reads the next bundle of the mailbox, over IMAP or POP3 as the integration says.
        /// </summary>
        public void ProcessIncoming()
        {
            try
            {
                if (_integration.Protocol == MqMailIntegration.MailProtocol.POP3)
                {
                    Chilkat.MailMan mailMan = new Chilkat.MailMan();
                    mailMan.UnlockComponent(MqChilkat.UNLOCK_CODE);
                    List<string> uidls = new MqPop.MqMessageReader().GetMessages(mailMan, _integration, _project, _project.Session);
                    List<MqEMail> emails = new ChilkatHelper(_integration).GetEmailsFromUIDs(uidls, true, true, null, _integrParams);
                    ProcessEmails(emails, true, true);
                }
                else
                {
                    new IMAPClient(_integration, _integrParams).ProcessIncomingEmails(this);
                }
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
            }
        }

        /// <summary>
        /// Adds a mail record for each message that was not seen before. With timestamp logic
        /// (POP3), the integration's timestamp moves to the newest message's received time; with
        /// history, each message is kept as seen. A message that cannot be saved is marked failed.
        /// A saved message's attachments are copied to its record's folder of the Attachments field.
        /// </summary>
        public void ProcessEmails(List<MqEMail> emails, bool blnEnableTimestampLogic, bool keepHistoryOfEachEmailProcessed)
        {
            string lastUID = null;
            DateTime lastReceived = DateTime.MinValue;
            foreach (MqEMail email in emails)
            {
                if (_integration.EmailHasBeenRecentlySeen(email.UID, email.ReceivedDateUTC, email.HeaderDate))
                    continue;
                FieldValueCollection values = _project.FieldValuesToSave();
                values.Add(EMailMessage.DtsFields.From, email.From);
                values.Add(EMailMessage.DtsFields.To, email.To);
                values.Add(EMailMessage.DtsFields.CC, email.CC);
                values.Add(EMailMessage.DtsFields.Subject, email.Subject);
                values.Add(EMailMessage.DtsFields.Body, email.Body);
                values.Add(EMailMessage.DtsFields.Received_Date, email.ReceivedDateUTC);
                values.Add(EMailMessage.DtsFields.MessageUID, email.UID);
                values.Add(EMailMessage.DtsFields.Mailbox, _integration.EMailAddress);
                values.Add(EMailMessage.DtsFields.Attachments, string.Join(";", email.Attachments.Select(System.IO.Path.GetFileName)));
                int recordID = _project.Records.Create(values);
                if (recordID <= 0)
                {
                    MqEventLog.LogWarning("MailboxProcessor.ProcessEmails, the mail with UID " + email.UID + " of " + _integration.EMailAddress + " could not be saved");
                    if (!_integrParams.Debug) _integration.MarkRecentlySeenEmailAsFailed(email.UID);
                    continue;
                }
                // The attachments are saved in the project's temp folder, which is deleted after
                // the project's task: the record keeps them in its folder of the Attachments field.
                string attachmentsFolder = new VNAttachment(_project) { ID = recordID }.BasePath(EMailMessage.DtsFields.Attachments.GID);
                foreach (string file in email.Attachments)
                {
                    System.IO.Directory.CreateDirectory(attachmentsFolder);
                    System.IO.File.Copy(file, System.IO.Path.Combine(attachmentsFolder, System.IO.Path.GetFileName(file)), true);
                }
                if (keepHistoryOfEachEmailProcessed) _integration.MarkRecentlySeenEmail(email.UID, email.ReceivedDateUTC);
                lastUID = email.UID;
                if (email.ReceivedDateUTC > lastReceived) lastReceived = email.ReceivedDateUTC;
            }
            if (lastUID != null)
                _integration.SetLastProcessed(lastUID, blnEnableTimestampLogic ? lastReceived : DateTime.MinValue);
            MqEventLog.LogInformation("MailboxProcessor.ProcessEmails, " + emails.Count + " mails read from " + _integration.EMailAddress, MqEventLog.EventLogLevel.IntegrationFullInfo);
        }

        /// <summary>
        /// Reads the messages of a UID range without processing them.
        /// </summary>
        public void QueryEmails(string fromUID, string toUID)
        {
            List<string> uids = new IMAPClient(_integration, _integrParams).QueryEmails(fromUID, toUID);
            MqEventLog.LogInformation("MailboxProcessor.QueryEmails, read the UIDs " + string.Join(", ", uids) + " of " + _integration.EMailAddress);
        }
    }
}
