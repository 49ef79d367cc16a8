/*
 * Connects to an IMAP server for one mail integration, logs in with either an OAuth2 access token
 * or the stored password, and lists the UIDs of Inbox messages still to be processed.
 * ProcessIncomingEmails drives one pass, starting with GetMessages. GetMessages calls Initialize
 * to create and connect the shared _imap object, works out the first UID from the integration's
 * last processed UID or a timestamp, searches from there and caps the result at the bundle size.
 * The same connected _imap is then handed to ChilkatHelper to fetch and load each message before
 * the batch goes to the MailboxProcessor, and the connection is closed at the end. QueryEmails is
 * a separate pass over a given UID range that logs in with the password only.
 */
using System;
using System.Collections.Generic;
using MqCenCore;
using MqRulesNET;
using MqUtilsNET;

namespace MqMailCheck
{
    class IMAPClient
    {
        private readonly MailIntegrationParameters _integrParams;
        private readonly MqMailIntegration _integration;
        private readonly MqCensusSessionCore _session;
        /// <summary>
        /// Created afresh by each Initialize call and reused by every later step of the same pass.
        /// It stays null when Initialize returns early for a null project or integration.
        /// </summary>
        private Chilkat.Imap _imap;

        public const int DEFAULT_PORT = 993;
        public const int UNSECURE_PORT = 143;
        public const string AUTH_METHOD = "XOAUTH2";
        /// <summary>
        /// Mailbox selected after login by both GetMessages and QueryEmails.
        /// </summary>
        public readonly string MAILBOX = "Inbox";


        public IMAPClient(MqMailIntegration integration, MailIntegrationParameters integrParams)
        {
            _integration = integration;
            _integrParams = integrParams;
            _session = _integration.Project.Session;
        }

        /// <summary>
        /// Any exception is logged and swallowed. The finally block disconnects whenever _imap
        /// exists, including after a failed login. An empty UID list still reaches ProcessEmails as
        /// an empty email list.
        /// </summary>
        internal void ProcessIncomingEmails(MailboxProcessor mailboxProcessor)
        {
            try
            {
                List<string> messages = GetMessages();
                ChilkatHelper chilkatHelper = new ChilkatHelper(_integration);
                List<MqEMail> emails = chilkatHelper.GetEmailsFromUIDs(messages, false, true, _imap, _integrParams);

                if (emails != null)
                {
                    mailboxProcessor.ProcessEmails(emails, false, true);
                }
            }
            catch(Exception ex)
            {
                MqEventLog.LogError(ex);
            }
            finally
            {
                if (_imap != null)
                {
                    _imap.Disconnect();
                }
            }
        }

        /// <summary>
        /// Errors are logged rather than thrown, so any failure yields the UIDs gathered so far,
        /// usually an empty list.
        /// </summary>
        private List<string> GetMessages()
        {
            List<string> messageSet = new List<string>();
            int mqTemplateID = _integration.ConfigurationItemID;

            try
            {
                bool success = Initialize(_integration, _integration.Project);

                if (!success)
                {
                    MqEventLog.LogError("Error on Initialize:" + _imap.LastErrorText, MqEventLog.EventLogLevel.IntegrationLoadEmail);
                }
                else
                {
                    // The OAuth2 template record is found by the integration's configuration item
                    // ID. Whether it exists alone decides between token and password login.
                    DtsRecord templateRecord = _session.Projects.Get(VNProject.ProjTemplate.EMailIntegrOAuth2)
                                                                    .Records.GetRecord(mqTemplateID, true);
                    if (templateRecord == null)
                    {
                        //Password
                        MqEventLog.LogInformation("NO OAUTH For this Account:" + _integration.Name);
                        success = _imap.Login(_integration.Mailbox, _integration.Password);
                    }
                    else
                    {
                        // Verbose logging is switched on only for the OAuth2 login.
                        _imap.VerboseLogging = true;
                        //OAuth2
                        MqEventLog.LogInformation("Using OAuth2 access token for account:" + _integration.Name);
                        _imap.AuthMethod = AUTH_METHOD;
                        // XOAUTH2 sends the access token in place of a password. The token is read
                        // from the template record as it is stored at this point.
                        success = _imap.Login(_integration.Mailbox, templateRecord.GetFieldValueS(ConfigurationItem.DtsFields.AccessToken));
                    }

                    MqEventLog.LogInformation("Trying to log in to :" + _imap.ConnectedToHost);
                    
                    if (!success)
                    {
                        MqEventLog.LogError("IMAPClient.GetMessages Error from imap:" + _imap.LastErrorText);
                    }
                    else
                    {
                        MqEventLog.LogInformation("IMAPClient.GetMessages, logged in to mailbox: " + _integration.Mailbox + ", now opening Inbox.");

                        success = _imap.SelectMailbox(MAILBOX);
                        if (!success)
                        {
                            MqEventLog.LogError(_imap.LastErrorText);
                        }
                    }
                    Chilkat.MessageSet msgSet = null;

                    // Starting UID is one past the last processed UID, or on a first run the first
                    // message at or after the integration's timestamp.
                    int msgUID = GetUIDToProcess(_integration, _imap);

                    // When TimestampFirstEmailToProcess is set, it replaces the stored position on
                    // every run.
                    if (_integrParams.TimestampFirstEmailToProcess != DateTime.MinValue)
                        msgUID = GetUIDOfTimestamp(_imap, _integrParams.TimestampFirstEmailToProcess);

                    // In IMAP, "UID n:*" runs from n up to the highest UID in the mailbox. The
                    // true argument asks for UIDs rather than sequence numbers in the result.
                    msgSet = _imap.Search("UID " + msgUID + ":*", true);
                    
                    if (_imap.LastMethodSuccess != true)
                    {
                        // A failed search is logged unless its error text contains the unlock
                        // notice.
                        if (!_imap.LastErrorText.Contains("Component successfully unlocked using purchased unlock code."))
                        {
                            MqEventLog.LogError(_imap.LastErrorText);
                        }
                    }
                    else if(msgSet != null)
                    {
                        int count = msgSet.Count;
                        MqEventLog.LogInformation("IMAPClient.GetMessages, Found " + count + " new emails to process for mailbox " + _integration.Mailbox + " but will process a max of " + _integrParams.BundleSize, MqEventLog.EventLogLevel.IntegrationFullInfo);

                        // Caps the batch at BundleSize. With 120 matches and a bundle size of 50,
                        // only the first 50 results are read and the rest are not listed in this
                        // pass.
                        if(count>_integrParams.BundleSize)
                        {
                            count = _integrParams.BundleSize;
                        }
                        for (int i = 0; i < count; i++)
                        {
                            // When no message is newer than the start, IMAP still matches the
                            // highest UID for "n:*". For example, a last processed UID of 41 gives
                            // "UID 42:*", which returns 41 if that is the highest, and this check
                            // drops it. The dropped entry still counts toward the bundle cap.
                            if(msgSet.GetId(i) != msgUID - 1)
                                messageSet.Add(msgSet.GetId(i).ToString());
                        }
                    }

                }


            }
            catch(Exception ex)
            {
                MqEventLog.LogError(ex);
            }

            return messageSet;
        }

        


        /// <summary>
        /// Builds a new Chilkat.Imap and applies peek mode, timeouts and an optional HTTP proxy,
        /// then connects to the integration's host and port. Login and mailbox selection are left
        /// to the caller. A null project or integration is logged and returns false, leaving _imap
        /// unchanged.
        /// </summary>
        private bool Initialize(MqMailIntegration integration, VNProject project)
        {

            MqEventLog.LogInformation("Starting Initialize");
            bool success = false;
            if (project != null && integration != null)
            {
                try
                {
                    _imap = new Chilkat.Imap();
                    _imap.KeepSessionLog = true;
                    // The first attempt uses implicit TLS on the integration's port; the STARTTLS
                    // retry below changes this.
                    _imap.Ssl = true;
                    _imap.Port = integration.Port;
                    _imap.AutoFix = false;
                    _imap.UnlockComponent(MqChilkat.UNLOCK_CODE);

                    // Peek mode fetches messages without setting their Seen flag. It is on in
                    // debug runs or when the service setting is Y, and off otherwise.
                    if (_integrParams.Debug || _session.Settings.GetSettingValueYN(
                        ConfigurationItemManager.Setting.EMailIntegrationDoNotSetPeekOnTheMailbox)
                        == YesNo.Values.Y)
                    {
                        _imap.PeekMode = true;
                    }
                    else
                    {
                        _imap.PeekMode = false;
                    }

                    int mqTemplateID = integration.ConfigurationItemID;
                    //Here it checks if the user has any OAuth2 Configurations and uses that if possible
                    if (mqTemplateID > 0)
                    {
                        DtsRecord templateRecord = _session.Projects.Get(VNProject.ProjTemplate.EMailIntegrOAuth2)
                                                                    .Records.GetRecord(mqTemplateID, false);

                        if (templateRecord != null)
                        {
                            // The new Oauth2 instance is not kept, so only the work done by its
                            // constructor counts here.
                            new Oauth2(mqTemplateID, _session);
                        }
                    }

                    // A setting that yields 0 falls back to 15 seconds; the read timeout below
                    // follows the same rule.
                    int iConnectTimeoutSec = MqCenUtils.IfNullL(_session.Settings.GetPropertyValue(ConfigurationItemManager.Property.EMailIntegrationMailConnectTimeout, project));
                    if (iConnectTimeoutSec == 0)
                    {
                        iConnectTimeoutSec = 15;
                    }
                    _imap.ConnectTimeout = iConnectTimeoutSec; //in S

                    int iReadTimeoutSec = MqCenUtils.IfNullL(_session.Settings.GetPropertyValue(ConfigurationItemManager.Property.EMailIntegrationMailReadTimeout, project));
                    if (iReadTimeoutSec == 0)
                    {
                        iReadTimeoutSec = 15;
                    }
                    _imap.ReadTimeout = iReadTimeoutSec; //in S


                    //set proxy settings for http protocol  
                    DtsRecord httpProxySettings = _session.Settings.GetRecord(ConfigurationItemManager.ConfigurationItemType.HttpProxySettings, (int)ConfigurationItemManager.Setting.EMailIntegrationSpecifyHttpProxySettingsTemplate);

                    // The proxy is applied only when the service has an HTTP proxy template
                    // record.
                    if (httpProxySettings != null)
                    {
                        SetProxySettings(httpProxySettings);
                    }

                    success = _imap.Connect(integration.Hostname);
                    MqEventLog.LogInformation("ImapConnected to :" + integration.Hostname);
                    //try again with different connect mode
                    
                    if (!success)
                    {
                        MqEventLog.LogInformation("Failed connecting, trying with StartTls = true ");
                        _imap.AutoFix = false;
                        // STARTTLS begins unencrypted and upgrades the connection, so Ssl is
                        // turned off. The port stays at the integration's setting.
                        _imap.StartTls = true;
                        _imap.Ssl = false;
                        success = _imap.Connect(integration.Hostname);
                    }
                    MqEventLog.LogInformation("IMAPClient.Initialize IMAP is using a Connect timeout of '" + iConnectTimeoutSec + "' as well as a Read timeout of '" + iReadTimeoutSec + "'.");
                    success = true;
                }
                catch (Exception ex)
                {
                    MqEventLog.LogError(ex);
                }
            }
            else
            {
                MqEventLog.LogError("Integration or Project is null, can't start the imap");
            }
            return success;
        }

        //HTTP Proxy Settings support
        private void SetProxySettings(DtsRecord httpProxySettings)
        {
            // Copies proxy fields onto _imap. The other fields are copied only when the Method
            // field is non-empty, and any error is logged without stopping Initialize.
            try
            {
                FieldValueCollection fieldVals = httpProxySettings.GetFieldValues(
                        new int[] 
                        {
                            ConfigurationItem.DtsFields.Method.ID,
                            ConfigurationItem.DtsFields.Domain.ID,
                            ConfigurationItem.DtsFields.HostName.ID,
                            ConfigurationItem.DtsFields.Port.ID,
                            ConfigurationItem.DtsFields.Username.ID,
                            ConfigurationItem.DtsFields.Password.ID
                        });

                _imap.HttpProxyAuthMethod = fieldVals.Get(ConfigurationItem.DtsFields.Method).ValueS;
                if (!string.IsNullOrEmpty(_imap.HttpProxyAuthMethod))
                {
                    _imap.HttpProxyDomain = fieldVals.Get(ConfigurationItem.DtsFields.Domain).ValueS;
                    _imap.HttpProxyHostname = fieldVals.Get(ConfigurationItem.DtsFields.HostName).ValueS;
                    _imap.HttpProxyPort = fieldVals.Get(ConfigurationItem.DtsFields.Port).ValueL;
                    _imap.HttpProxyUsername = fieldVals.Get(ConfigurationItem.DtsFields.Username).ValueS;
                    // The stored proxy password is decrypted before it is handed to Chilkat.
                    _imap.HttpProxyPassword = MqCenUtils.Decrypt(fieldVals.Get(ConfigurationItem.DtsFields.Password).ValueS);
                }
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
            }
        }

        /// <summary>
        /// A stored last UID of 41 returns 42. A stored 0 means nothing has been processed yet, so
        /// the UID is looked up from the integration's timestamp instead. It falls back to 1 when
        /// no message qualifies, so the search covers the whole mailbox.
        /// </summary>
        private int GetUIDToProcess(MqMailIntegration integration, Chilkat.Imap imap)
        {
            int msgUID = MqCenUtils.IfNullL(integration.LastProcessedEmailUID);

            MqEventLog.LogInformation("IMAPClient.GetUIDToProcess, From the integration in the db, the last message UID: " + msgUID + " for mailbox "+ integration.Mailbox, MqEventLog.EventLogLevel.IntegrationFullInfo);

            if (msgUID == 0)
            {
                //evaluate the integrations timestamp and get the UID from the IMAP that corresponds to the first
                //email received after that timestamp.
                MqEventLog.LogInformation("IMAPClient.GetUIDToProcess, No email defined. Since we will start processing emails for the first time, get the message UID of this timestamp (local date): " + integration.TimeStamp.ToLocalTime() + " for mailbox " + integration.Mailbox, MqEventLog.EventLogLevel.IntegrationFullInfo);

                msgUID = GetUIDOfTimestamp(imap, integration.TimeStamp);

                if (msgUID == 0)
                    msgUID = 1;

                MqEventLog.LogInformation("IMAPClient.GetMessages, We will start processing emails for the first time, the first message UID of this timestamp is: " + msgUID + " for mailbox "+ integration.Mailbox, MqEventLog.EventLogLevel.IntegrationFullInfo);
            }
            else
            {
                ++msgUID;
            }
            return msgUID;
        }

        /// <summary>
        /// Returns the UID of the first message at or after emailTimestamp. It returns 0 when none
        /// qualifies, when the search fails or when an exception is thrown.
        /// </summary>
        private int GetUIDOfTimestamp(Chilkat.Imap imap, DateTime emailTimestamp)
        {
            uint uID = 0;
            try{
                //The IMAP protocol returns UIDs in ascending order.
                Chilkat.MessageSet messageSet = null;
                // IMAP SINCE compares whole dates only, so this search narrows to messages from
                // that local day on. The loop below then checks the exact time by fetching each
                // header in turn.
                messageSet = imap.Search("SINCE \"" + emailTimestamp.ToLocalTime().ToString("dd-MMM-yyyy") + "\"", true);

                if (imap.LastMethodSuccess == true)
                {
                    if (messageSet != null)
                    {
                        if (messageSet.Count > 0)
                        {
                            DateTime messageTimestamp;
                            for (int i = 0; i < messageSet.Count; i++)
                            {
                                uint messageUID = messageSet.GetId(i);

                                Chilkat.Email emailMessage = imap.FetchSingleHeader(messageUID, true);
                                // A header that cannot be fetched is passed over; the next message
                                // may still be the first one at or after the timestamp.
                                if (emailMessage == null)
                                    continue;
                                // EmailDate is the fallback. The value from GetDt replaces it when
                                // that call succeeded.
                                messageTimestamp = emailMessage.EmailDate;
                                Chilkat.CkDateTime ckDateTime = emailMessage.GetDt();
                                if (emailMessage.LastMethodSuccess == true)
                                {
                                    
                                    messageTimestamp = ckDateTime.GetAsDateTime(false);
                                }

                                if (messageTimestamp >= emailTimestamp)
                                {
                                    uID = messageUID;
                                    break;
                                }
                            }
                        }
                    }
                }
                else
                {
                    MqEventLog.LogError(imap.LastErrorText);
                }
            }
            catch(Exception ex)
            {
                MqEventLog.LogError(ex);
            }

                return (int)uID;
        }
        /// <summary>
        /// Logs in with the stored password, selects the Inbox and searches UIDs from fromUID to
        /// toUID inclusive; toUID is inserted as given. Each match is fetched in full and loaded,
        /// and a UID is listed only when its fetch returned a message. A non-numeric fromUID throws
        /// in int.Parse, and the exception is logged with the list still empty.
        /// </summary>
        public List<string> QueryEmails(string fromUID, string toUID)
        {
            List<string> messageSet = new List<string>();
            try
            {
                if (!Initialize(_integration, _integration.Project))
                {
                    MqEventLog.LogError(_imap.LastErrorText);
                    return messageSet;
                }

                    bool success = _imap.Login(_integration.Mailbox, _integration.Password);
                    if (!success)
                    {
                        MqEventLog.LogError(_imap.LastErrorText);
                    }
                else
                {
                    MqEventLog.LogInformation("IMAPClient.GetMessages, logged in to mailbox: " + _integration.Mailbox + ", now opening Inbox.");

                    success = _imap.SelectMailbox(MAILBOX);
                    if (!success)
                    {
                        MqEventLog.LogError(_imap.LastErrorText);
                    }
                    else
                    {
                        Chilkat.MessageSet msgSet = null;

                        int fromUIDInt = int.Parse(fromUID);
                        MqEventLog.LogInformation($"Searching for emails from UID {fromUIDInt} to {toUID}");

                        msgSet = _imap.Search("UID " + fromUIDInt + ":" + toUID, true);

                        if (_imap.LastMethodSuccess != true)
                        {
                            MqEventLog.LogError(_imap.LastErrorText);
                        }
                        else if (msgSet != null)
                        {
                            int count = msgSet.Count;
                            MqEventLog.LogInformation("IMAPClient.GetMessages, Found " + count + " emails in the range for the mailbox " + _integration.Mailbox, MqEventLog.EventLogLevel.IntegrationFullInfo);

                            for (int i = 0; i < count; i++)
                            {
                                uint uId = msgSet.GetId(i);
                                Chilkat.Email emailMessage = _imap.FetchSingle(uId, true);
                                if (_imap.LastMethodSuccess != true)
                                    MqEventLog.LogError(_imap.LastErrorText);

                                if (emailMessage != null)
                                {
                                    MqEMail email = new MqEMail();
                                    email.Load(emailMessage, _integration.Project, _imap != null, _integrParams.UseTidyDLL);
                                    messageSet.Add(msgSet.GetId(i).ToString());
                                }
                            }
                        }
                        else
                        {
                            MqEventLog.LogInformation("IMAPClient.GetMessages, The email message returned from the email server is null. Cannot process these emails. ", MqEventLog.EventLogLevel.IntegrationFullInfo);
                        }
                    }
                }
                if (_imap != null)
                {
                    _imap.Disconnect();
                }
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
            }

            return messageSet;
        }
    }
}
