/*
 * Sends the queued outgoing mails of each project over SMTP, using the Chilkat MailMan and Email
 * classes. The constructor reads SMTP settings and builds one MailMan, or none when the host is
 * empty or a Google or Microsoft host has no OAuth2 token. SendAllProjects walks the projects to
 * service and calls SendMails for each. SendMails sends each queued mail through SendOneMail,
 * which builds a Chilkat Email with CreateMail and its Set helpers. A sent mail is marked sent and
 * deleted from the queue; a failed one has its retry updated. KeepSending, checked before every
 * project and every mail, stops the run after the first failure or when setup failed.
 */
using Chilkat;
using MqCenCore;
using MqRulesNET;
using MqUtilsNET;
using System;
using System.Collections.Generic;
using System.Linq;
using CyneZo;
using Email = Chilkat.Email;

namespace MqMailCheck
{
    public class SendMail
    {
        /// <summary>
        /// Passed to MailMan.ConnectTimeout in CreateMailManager.
        /// </summary>
        const int SECONDSTOTIMEOUT = 10;
        const string SUCCESS = "Success";
        const string LOCALHOST = "localhost";
        /// <summary>
        /// Any From address containing this text is replaced by the SMTP username, and any To
        /// address containing it is dropped.
        /// </summary>
        const string ADMINMAIL = "@yourcompany";

        public SMTPSettings Settings { get; private set; }
        /// <summary>
        /// Null when no usable host or credentials were found; every public entry point checks this
        /// before sending.
        /// </summary>
        private readonly MailMan _mailman;
        /// <summary>
        /// Set by the first failed send, so only one SMTP error is logged per instance.
        /// </summary>
        private bool _registeredError;
        /// <summary>
        /// Set by SendMails; ErrorCatching and UpdateSentInformation read it, so they work only
        /// after SendMails has run.
        /// </summary>
        private VNProject _vnproject;
        private readonly MqCensusSessionCore _session;
        /// <summary>
        /// Recipients whose send failed during this instance's lifetime; any later mail to one of
        /// them is only retried, not sent.
        /// </summary>
        private List<string> _wrongRecipients;
        private MqMailUpdate _mailUpdate;
        /// <summary>
        /// Starts from the Chilkat unlock result and is cleared by CreateMailManager when setup
        /// fails; KeepSending returns it once its other checks pass.
        /// </summary>
        private bool _keepSending;
        /// <summary>
        /// Any exception here is logged and swallowed. If SMTPSettings throws, Settings and
        /// _mailman stay null, so SendMails and SendAllProjects do nothing.
        /// </summary>
        public SendMail(MqCensusSessionCore session)
        {
            try
            {
                _session = session;
                Settings = new SMTPSettings(session);
                MqEventLog.LogInformation($"STMP settings : \n host:{Settings.Host} port:{Settings.Port} tls:{Settings.EnableTLS} user:{Settings.Username}", MqEventLog.EventLogLevel.VerboseDebug);
                _mailUpdate = new MqMailUpdate();
                _mailman = CreateMailManager(Settings);
                // Seeded with "0" so that any mail whose recipient list has a "0" entry is held
                // back. For example, "a@x;0" splits to ["a@x","0"], "0" matches, and the mail is
                // only retried.
                _wrongRecipients = new List<string> { "0" };
                if (_mailman != null)
                {
                    // The access token is masked so it never reaches the log.
                    MqEventLog.LogInformation($"Email settings: \n host:{_mailman.SmtpHost} port:{_mailman.SmtpPort} tls:{_mailman.StartTLS} user:{_mailman.SmtpUsername} AccessToken:***", MqEventLog.EventLogLevel.VerboseDebug);
                }
            }
            catch (Exception ex)
            {
                MqEventLog.LogError($"Mailman exception {ex} stack:{ex.StackTrace}", MqEventLog.EventLogLevel.VerboseDebug);
            }
        }

        public void SendMails(VNProject project)
        {
            MqEventLog.LogInformation($"starting send mail for {project.Name}", MqEventLog.EventLogLevel.VerboseDebug);
            _vnproject = project;
            try
            {
                if (_mailman != null)
                {
                    MqEventLog.LogInformation($"Starting Maintenance_MailQueue", MqEventLog.EventLogLevel.VerboseDebug);
                    // Queue maintenance runs before the queue is read, so GetAll sees the
                    // maintained state.
                    ProjectSetup.Maintenance_MailQueue(project);
                    OutgoingMailQueue mailToSendQueue = new OutgoingMailQueue(project);

                    List<MqBaseMail> mails = mailToSendQueue.GetAll();
                    if (mails.Count > 0)
                    {
                        MqEventLog.LogInformation($"Found mails to send,Number of mails:{mails.Count} Project {project.Name}", MqEventLog.EventLogLevel.Information);

                        foreach (MqBaseMail mail in mails)
                        {
                            // Checked before each mail. After a send leaves a fail reason other
                            // than Success, the remaining mails stay in the queue for a later run.
                            if (KeepSending()==false)
                                break;
                            SendOneMail(mail, mailToSendQueue);
                        }
                    }
                    else
                    {
                        // An empty queue is logged only at verbose level.
                        MqEventLog.LogInformation($"Found mails to send,Number of mails:{mails.Count} Project {project.Name}", MqEventLog.EventLogLevel.VerboseDebug);
                    }
                   
                }
            }
            catch (Exception ex)
            {
                MqEventLog.LogError($"Mailman exception {ex} stack:{ex.StackTrace}", MqEventLog.EventLogLevel.VerboseDebug);
            }
        }

        /// <summary>
        /// Order on success: update the UI record, mark the integration row sent, then delete from
        /// the queue. Each update swallows its own errors, so the delete still runs if one fails.
        /// On failure the recipients are blacklisted, the retry is updated and the error is logged
        /// once.
        /// </summary>
        private void SendOneMail(MqBaseMail mail, OutgoingMailQueue queue)
        {
             try
            {
                MqEventLog.LogInformation($"Mail id:{mail.ID}-{mail.MessageID} To:{mail.Recipients} subject:{mail.Subject}", MqEventLog.EventLogLevel.Information);
                if(IsValidRecipient(mail))
                {
                    var emailToSend = CreateMail(mail);
                    if (_mailman.SendEmail(emailToSend))
                    {
                        MqEventLog.LogInformation($"Mail id:{mail.ID} was sent, removing from mail queue,and updating the UI", MqEventLog.EventLogLevel.VerboseDebug);
                        // A MessageID of zero or less has no UI record to update.
                        if (_mailUpdate != null && mail.MessageID>0)
                            _mailUpdate.UpdateEMail(mail.MessageID);
                        UpdateSentInformation(mail);
                        queue.Delete(mail.ID);
                    }
                    else
                    {
                        // Blacklisting comes first, so later mails to the same addresses in this
                        // run skip the send attempt.
                        AddWrongMailRecipient(mail);
                        queue.UpdateRetry(mail);
                        ErrorCatching(_mailman.LastErrorText);
                    }
                }
                else
                {
                    queue.UpdateRetry(mail);
                }
            }
            catch (Exception ex)
            {
                MqEventLog.LogError($"Mailman exception {ex} stack:{ex.StackTrace}", MqEventLog.EventLogLevel.VerboseDebug);
            }
        }

        /// <summary>
        /// Adds each raw ';'-separated entry as it stands; entries are neither parsed nor trimmed,
        /// and duplicates are kept.
        /// </summary>
        private void AddWrongMailRecipient(MqBaseMail mail)
        {
            string[] recipients = mail.Recipients.Split(';');
            foreach (var recipient in recipients)
            {
                _wrongRecipients.Add(recipient);
            }
        }

        /// <summary>
        /// A mail counts as invalid if any raw entry matches a failed or seeded entry exactly. A
        /// null Recipients throws, is caught, and counts as invalid.
        /// </summary>
        private bool IsValidRecipient(MqBaseMail mail)
        {
            bool valid = true;
            try
            {
                string[] recipients = mail.Recipients.Split(';');
                foreach (var recipient in recipients)
                {
                    if(_wrongRecipients.Contains(recipient))
                    {
                        valid = false;
                        break;
                    }
                }
            }
            catch (Exception ex)
            {
                MqEventLog.LogError($"Mailman exception {ex} stack: {ex.StackTrace}",MqEventLog.EventLogLevel.VerboseDebug);
                valid = false;
            }
            return valid;
        }

        /// <summary>
        /// Marks the tblMailIntegrationQueue row whose nId equals MessageID as sent, stamped with
        /// local time. It runs even when MessageID is zero or less, in which case it matches no row
        /// unless one has that id.
        /// </summary>
        private void UpdateSentInformation(MqBaseMail mail)
        {
            try
            {
                MqEventLog.LogInformation($"Updating integrationqueue:{mail.MessageID} subject:{mail.Subject}", MqEventLog.EventLogLevel.VerboseDebug);
                CyneZo.SQLStatementBuilder sbuilder = new SQLStatementBuilder();
                sbuilder.Start_Update("tblMailIntegrationQueue");
                sbuilder.AddEqualCondition("nId", mail.MessageID);
                sbuilder.AddUpdateSet("bSent", 1);
                sbuilder.AddUpdateSet("dTimeStampProcessed", DateTime.Now);

                _vnproject.DataStore(VNDataStore.DataStoreType.Mail).ExecuteNonQuery(sbuilder);
            }
            catch (Exception ex)
            {
                MqEventLog.LogError($"Mailman exception {ex} stack:{ex.StackTrace}", MqEventLog.EventLogLevel.VerboseDebug);
            }
        }

        /// <summary>
        /// Logs only the first SMTP error of this instance; later failures are silent.
        /// </summary>
        private void ErrorCatching(string lastErrorText)
        {
            if (!_registeredError)
            {
                MqEventLog.LogError($"Mailman error {lastErrorText} Project:{_vnproject.Name}", MqEventLog.EventLogLevel.Information);
                _registeredError = true;
            }
        }


        /// <summary>
        /// The OAuth2 token is used when present. A Google or Microsoft host with no token gets no
        /// MailMan, because no password fallback is tried for those hosts. Other hosts use the
        /// password. An empty host also yields null.
        /// </summary>
        private MailMan CreateMailManager(SMTPSettings settings)
        {
            Global global = new Global();
            // The bundle is unlocked when it is not already; sending goes on only once it is.
            _keepSending = global.UnlockStatus == 2 || global.UnlockBundle(MqChilkat.UNLOCK_CODE);
            MailMan mailman = new MailMan();
            try
            {
                if (!string.IsNullOrEmpty(settings.Host))
                {
                    mailman.ConnectTimeout = SECONDSTOTIMEOUT;
                    mailman.SmtpHost = settings.Host;
                    mailman.SmtpUsername = settings.Username;                   
                    mailman.SmtpPort = settings.Port;
                    mailman.StartTLS = settings.EnableTLS;
                    mailman.SmtpSsl = settings.EnableSsl;                  
                    if (!string.IsNullOrEmpty(settings.Oauth2))
                    {
                        mailman.OAuth2AccessToken = settings.Oauth2;
                        MqEventLog.LogInformation($"Using Oauth2 for mail, for {mailman.SmtpUsername}", MqEventLog.EventLogLevel.VerboseDebug);
                        MqEventLog.LogInformation($"Settings oauth2:***", MqEventLog.EventLogLevel.VerboseDebug);
                    }
                    else if(SMTPSettings.IsGoogleEmail(settings.Host) || SMTPSettings.IsMicrosoftEmail(settings.Host))
                    {
                        MqEventLog.LogInformation($"InValid token for Gmail or Microsoft", MqEventLog.EventLogLevel.VerboseDebug);
                        _keepSending = false;
                        // Returning null here makes SendMails and SendAllProjects skip all work.
                        mailman = null;
                    }
                    else
                    {
                        mailman.SmtpPassword = settings.Password;
                        MqEventLog.LogInformation($"Using basic auth for mail, for {mailman.SmtpUsername}", MqEventLog.EventLogLevel.VerboseDebug);
                    }
                }
                else
                {
                    _keepSending = false;
                    mailman = null;
                }               
            }
            catch (Exception ex)
            {
                MqEventLog.LogError($"Mailman exception {ex} stack:{ex.StackTrace}", MqEventLog.EventLogLevel.VerboseDebug);
                // After an exception the partly configured MailMan is still returned, but
                // _keepSending is false, so KeepSending stops every send.
                _keepSending = false;
            }
            return mailman;
        }

        /// <summary>
        /// A null mail gives an empty Email. An exception part-way through returns the Email built
        /// up to that step; the Set helpers catch their own errors, so one bad field does not stop
        /// the rest.
        /// </summary>
        private Email CreateMail(MqBaseMail mail)
        {
           
            Chilkat.Email queueEmail = new Email();
            try
            {
                if (mail != null)
                {
                    SetFrom(queueEmail, mail);
                    SetRecipients(queueEmail, mail);
                    SetCC(queueEmail, mail);
                    queueEmail.Subject = mail.Subject;
                    if (mail.HTMLBody)
                    {
                        // SetHtmlBody is used for HTML bodies, so the content type is set as HTML
                        // rather than plain text.
                        queueEmail.SetHtmlBody(mail.BodyText);
                    }
                    else
                    {
                        queueEmail.Body = mail.BodyText;
                    }
                    SetAttachments(queueEmail, mail);
                    SetBCC(queueEmail, mail);
                    queueEmail.ReplyTo = mail.ReplyTo;
                    queueEmail.ReturnReceipt = mail.RequireReceipt;

                }
            }
            catch (Exception ex)
            {
                MqEventLog.LogError($"Mailman exception {ex} stack:{ex.StackTrace}", MqEventLog.EventLogLevel.VerboseDebug);
            }
            return queueEmail;
        }

        /// <summary>
        /// An empty From or one containing ADMINMAIL falls back to the SMTP username, so the sender
        /// matches the authenticated account.
        /// </summary>
        private void SetFrom(Email newEmail, MqBaseMail mail)
        {
            try
            {
                newEmail.From = mail.From;
                if (String.IsNullOrEmpty(newEmail.From) || mail.From.Contains(ADMINMAIL))
                    newEmail.From = _mailman.SmtpUsername;
                
            }
            catch(Exception ex)
            {
                MqEventLog.LogError(ex);
            }
        }

        /// <summary>
        /// Returns false if closing fails or throws; with a null _mailman the call throws, is
        /// caught and logged.
        /// </summary>
        public bool Close()
        {
            bool res = false;
            try
            {
                res=_mailman.CloseSmtpConnection();
            }
            catch (Exception ex)
            {
                MqEventLog.LogError($"Mailman exception {ex} stack:{ex.StackTrace}", MqEventLog.EventLogLevel.VerboseDebug);
            }
            return res;
        }

        /// <summary>
        /// Unlike SetRecipients, BCC entries are passed on without filtering empty, "0" or
        /// ADMINMAIL addresses.
        /// </summary>
        private void SetBCC(Email newEmail, MqBaseMail mail)
        {
            try
            {
                if (!String.IsNullOrEmpty(mail.BCC))
                {
                    string[] addresses = mail.BCC.Split(';');
                    foreach (string address in addresses)
                    {
                        string displayName = string.Empty;
                        string email = string.Empty;
                        MqUtilsNET.Email.Parse(address, out displayName, out email);
                        newEmail.AddBcc(displayName, email);
                    }
                }
            }
            catch (Exception ex)
            {
                MqEventLog.LogError($"Mailman exception {ex} stack:{ex.StackTrace}", MqEventLog.EventLogLevel.VerboseDebug);
            }
        }

        private void SetRecipients(Email newEmail, MqBaseMail mail)
        {
            try
            {
                if (!String.IsNullOrEmpty(mail.Recipients))
                {
                    string[] addresses =mail.Recipients.Split(';');
                    foreach (string address in addresses)
                    {
                        string displayName, email;
                        MqUtilsNET.Email.Parse(address, out displayName, out email);
                        // Entries that parse to no address, such as the empty entry after a
                        // trailing ';', are skipped.
                        if (!string.IsNullOrEmpty(email))
                        {
                            if (email != "0" && !email.Contains(ADMINMAIL))// not valid email ,very bad any try to send an email will get disconnected or blacklisted , listed in login emails settings
                                newEmail.AddTo(displayName, email);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                MqEventLog.LogError($"Mailman exception {ex} stack:{ex.StackTrace}", MqEventLog.EventLogLevel.VerboseDebug);
            }
        }

        /// <summary>
        /// Like SetBCC, CC entries are added without the filtering used for To.
        /// </summary>
        private void SetCC(Email newEmail, MqBaseMail mail)
        {
            try
            {
                if (!String.IsNullOrEmpty(mail.CC))
                {
                    string[] addresses = mail.CC.Split(';');
                    foreach (string address in addresses)
                    {
                        string displayName = string.Empty;
                        string email = string.Empty;
                        MqUtilsNET.Email.Parse(address, out displayName, out email);
                        newEmail.AddCC(displayName, email);
                    }
                }
            }
            catch (Exception ex)
            {
                MqEventLog.LogError($"Mailman exception {ex} stack:{ex.StackTrace}", MqEventLog.EventLogLevel.VerboseDebug);
            }
        }

        private void SetAttachments(Email newEmail, MqBaseMail mail)
        {
            try
            {
                // Split always returns at least one element, so an empty Attachments string gives
                // [""], which the empty check skips. A null Attachments throws and is logged, so
                // no attachments are added.
                List<string> attach = mail.Attachments.Split(';').ToList();
                if (attach.Count > 0)
                {
                    foreach (string a in attach)
                    {
                        if(!string.IsNullOrEmpty(a))
                            newEmail.AddFileAttachment(a);
                    }
                }
            }
            catch (Exception ex)
            {
                MqEventLog.LogError($"Mailman exception {ex} stack:{ex.StackTrace}", MqEventLog.EventLogLevel.VerboseDebug);
            }
        }

        /// <summary>
        /// Only projects with a positive id that GetProjectsToService returns for "Notifications"
        /// are processed. The first time KeepSending is false, or an id is not positive, the SMTP
        /// fail reason is logged and the loop ends. The connection is closed once after the loop.
        /// </summary>
        public void SendAllProjects()
        {
            try
            {
                if (_session != null && _mailman!=null)
                {
                    var projectIds = _session.Projects.GetProjectsToService("Notifications");
                    foreach (var projectId in projectIds)
                    {
                        if (KeepSending() && projectId > 0)
                        {
                            VNProject project = _session.Projects.Get(projectId);
                            SendMails(project);
                        }
                        else
                        {
                            MqEventLog.LogError("STMP Fail=" + _mailman.SmtpFailReason, MqEventLog.EventLogLevel.ErrorsOnly);
                            break;
                        }

                    }
                    Close();
                }
            }
            catch (Exception ex)
            {
                MqEventLog.LogError($"Mailman exception {ex} stack:{ex.StackTrace}", MqEventLog.EventLogLevel.VerboseDebug);
            }
        }
        
        /// <summary>
        /// Sending continues only while a mailman exists, no send has failed yet (the last SMTP
        /// result is "Success", or empty before the first send), and the mail host is not
        /// localhost. After that it follows _keepSending. Any exception counts as a reason to stop.
        /// </summary>
        private bool KeepSending()
        {
            bool res = true;
            try
            {
                if (_mailman == null || (_mailman.SmtpFailReason != SUCCESS && _mailman.SmtpFailReason != "") || _mailman.MailHost ==LOCALHOST)
                {
                    res = false;
                }
                else
                {
                    // Reached only when the mailman exists, no failure is recorded and the host is
                    // not localhost.
                    res=_keepSending;
                }
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
                res= false;
            }
          return res;
        }
    }
}
