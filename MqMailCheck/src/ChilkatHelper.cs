/*
 * Turns a list of message UIDs into loaded MqEMail objects. Each message is fetched over an
 * already connected and logged-in IMAP session, or through a Chilkat MailMan configured from the
 * integration when no IMAP object is given. GetEmailsFromUIDs first builds the MailMan, then hands
 * each UID to GetEmail, which fetches through FetchAEmail and loads the result. A message that
 * can't be fetched or loaded is left out rather than stopping the batch, and a load failure is
 * recorded against the integration unless debug mode is on.
 */
using MqCenCore;
using MqRulesNET;
using MqUtilsNET;
using System;
using System.Collections.Generic;

namespace MqMailCheck
{
    internal class ChilkatHelper
    {
        private MqRulesNET.MqMailIntegration _mailIntegration;
        /// <summary>
        /// Set by InitializeChilkatManager. FetchAEmail uses it only when no IMAP object is passed,
        /// so it must be built before fetching on that path.
        /// </summary>
        private Chilkat.MailMan _chilkatMailManager;

        public ChilkatHelper(MqRulesNET.MqMailIntegration mailIntegration)
        {
            _mailIntegration = mailIntegration;
        }

        
        /// <summary>
        /// The returned list is never null. It keeps the order of messageUIDList, minus the
        /// messages that failed. An exception escaping the loop stops the remaining UIDs, but the
        /// emails gathered so far are still returned.
        /// </summary>
        public List<MqEMail> GetEmailsFromUIDs(List<string> messageUIDList, bool blnEnableTimestampLogic, bool keepHistoryOfEachEmailProcessed, Chilkat.Imap imap, MqCenCore.MailIntegrationParameters integrParams)
        {
            List<MqEMail> emailList = new List<MqEMail>();
            try
            {
                if (messageUIDList != null)
                {
                    // Builds a new manager on every call, replacing any earlier one. GetEmail
                    // needs it when imap is null.
                    InitializeChilkatManager();

                    int count = 1;
                    foreach (string messageUID in messageUIDList)
                    {
                        MqEventLog.LogInformation("Processing message " + count + " of " + messageUIDList.Count + " with UID: " + messageUID, MqEventLog.EventLogLevel.IntegrationLoadEmail);

                        MqEMail email = GetEmail(messageUID, imap, integrParams);
                        if (email != null)
                        {
                            emailList.Add(email);
                        }
                        count++;
                    }
                }
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
            }

            return emailList;
        }

        /// <summary>
        /// Returns null when the fetch fails or the message fails to load.
        /// </summary>
        private MqEMail GetEmail(string messageUID, Chilkat.Imap imap, MqCenCore.MailIntegrationParameters integrParams)
        {
            MqEMail email = null;
            try
            {
                Chilkat.Email emailMessage = FetchAEmail(imap, messageUID);
                if (emailMessage != null)
                {
                    email = new MqEMail();
                    if (!email.Load(emailMessage, _mailIntegration.Project, imap != null, integrParams.UseTidyDLL))
                    {
                        MqEventLog.LogWarning("The MqEmail representation of the message was null.", MqEventLog.EventLogLevel.IntegrationLoadEmail);

                        // Debug runs leave the integration's record of this message untouched;
                        // otherwise the UID is marked failed.
                        if (_mailIntegration != null && !integrParams.Debug)
                        {
                            _mailIntegration.MarkRecentlySeenEmailAsFailed(messageUID);
                        }
                        email = null;
                    }
                }
            }
            catch (Exception ex)
            {
                MqEventLog.LogError("MailboxProcessor.PrepareEmailAndProcess, Failed to process message with UID " + messageUID + " in mailbox " + _mailIntegration.Mailbox + ". Error: " + ex.Message, MqEventLog.EventLogLevel.IntegrationLoadEmail);
            }
            return email;
        }

        private Chilkat.Email FetchAEmail(Chilkat.Imap imap, string messageUID)
        {
            Chilkat.Email emailMessage = null;
            if (imap != null)
            {
                uint uId;
                if (uint.TryParse(messageUID, out uId))
                {
                    // The true argument makes Chilkat treat the number as a UID rather than a
                    // sequence number. A non-numeric UID skips the fetch and returns null without
                    // logging.
                    emailMessage = imap.FetchSingle(uId, true);
                    if (imap.LastMethodSuccess != true)
                        MqEventLog.LogError(imap.LastErrorText);
                }
            }
            else
            {
                // On this path the UID string is passed unchanged, so it need not be numeric.
                emailMessage = _chilkatMailManager.FetchEmail(messageUID);
            }

            return emailMessage;
        }

        internal Chilkat.MailMan InitializeChilkatManager()
        {
            try
            {
                // If unlocking or configuring throws, the error is logged and the manager created
                // so far is still kept and returned, possibly unconfigured. If construction itself
                // throws, the earlier manager stays.
                _chilkatMailManager = new Chilkat.MailMan();
                _chilkatMailManager.UnlockComponent(MqRulesNET.MqChilkat.UNLOCK_CODE);
                new MqPop.MqMessageReader().ConfigureMailManager(ref _chilkatMailManager, _mailIntegration, _mailIntegration.Project, _mailIntegration.Project.Session);
            }
            catch (Exception ex)
            {
                MqEventLog.LogError("Problem creating & unlocking Chilkat Mailmanager component." + Environment.NewLine + "Additional Info: " + ex.Message);
            }
            return _chilkatMailManager;
        }
    }
}
