/*
 * Runs one pass of incoming mail processing for the service. It opens a trusted session from the
 * service logon file, reads global mail parameters, and walks the projects, handing each enabled
 * mail integration of an ECDM project to a MailboxProcessor. ParentThread, when set, is polled
 * between projects and between integrations so a stopping service ends the pass early. The session
 * is closed and a full garbage collection is forced at the end of the pass. QueryEmails is a
 * separate entry point for inspecting a UID range of one mailbox.
 */
using System;
using MqCenCore;
using MqRulesNET;
using MqUtilsNET;
using VNMSOffice;

namespace MqMailCheck
{
    public class IncomingMailMonitor
    {
        private TimeSpan serviceFrequency;






        public IncomingMailMonitor()
        {
            serviceFrequency = new TimeSpan(0, 2, 0);
        }

        ~IncomingMailMonitor()
        {
        }



        /// <summary>
        /// Optional; when it is null, the loops never stop early.
        /// </summary>
        public IMqServiceThread ParentThread { get; set; }

        /// <summary>
        /// Runs a single pass and logs private memory before and after it. cycleCount stays 1, so
        /// both memory lines carry the same cycle number.
        /// </summary>
        public void Start()
        {
            try
            {
                int cycleCount = 1;
                System.Diagnostics.Process proc = System.Diagnostics.Process.GetCurrentProcess();
                long mem = proc.PrivateMemorySize64;
                MqEventLog.LogInformation("Memory-" + cycleCount + ":" + mem + "," + proc.Id);

                ProcessMailForAllProjects();
                mem = proc.PrivateMemorySize64;
                MqEventLog.LogInformation("Memory-" + cycleCount + " after all projects :" + mem + "," + proc.Id);

            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
            }
        }

        /// <summary>
        /// This function iterates through all projects, sees if they have the ECDM feature and runs
        /// ProcessIntegrationsForProject on each of them in a task.
        /// </summary>
        private void ProcessMailForAllProjects()
        {
            MqCensusSessionCore session = null;
            try
            {
                MqEventLog.LogInformation("IncomingMailMonitor.ProcessMailForAllProjects, Process all projects ");
                session = new MqCensusSessionCore();
                VNLogonInfoFile liFile = new VNLogonInfoFile(VNLogonInfoFile.GetServiceLogonInfoFile());

                if (session.OpenTrustedSession(liFile.User, liFile.CenSessionFile, "<TRUSTED_SESSION_PASSWORD>"))
                {
                    // Read once per pass and shared by every project and mailbox in it.
                    MailIntegrationParameters integrParams = GetGlobalMailIntegParams(session);

                    foreach (VNProject project in session.Projects)
                    {
                        // Checked before each project so a stopping service thread ends the loop
                        // early. The project already started runs to its end.
                        if (ParentThread != null && !ParentThread.Running)
                            break;

                        // Every project is opened, even one then skipped for lacking the ECDM
                        // feature.
                        session.OpenProject(project.ID, true);

                        if (project.SupportsFeature(VNProject.ProjectFeature.ECDM))
                        {
                            // Each project runs on its own task, awaited before the next: they all
                            // share this session, which is closed and disposed below, and the
                            // project's temp attachment directory is deleted once its task ends.
                            var projectTask = new System.Threading.Tasks.Task(() =>
                            {
                                ProcessIntegrationsForProject(project, session, integrParams);
                            });
                            projectTask.Start();
                            projectTask.Wait();
                            DeleteTempAttachDir(project);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
            }
            finally
            {
                if (session != null)
                {
                    session.CloseSession();
                    if (session is IDisposable)
                    {
                        ((IDisposable)session).Dispose();
                        session = null;
                    }
                }
                // Collect, wait for finalizers, then collect again: the second collection reclaims
                // objects whose finalizers ran after the first.
                System.GC.Collect();
                System.GC.WaitForPendingFinalizers();
                System.GC.Collect();
            }
        }

        /// <summary>
        /// For each project, iterates through all email integrations, creates a MailboxProcessor for
        /// each enabled mailbox and processes its incoming emails.
        /// </summary>
        /// <param name="project"></param>
        /// <param name="session"></param>
        /// <param name="integrParams"></param>
        public void ProcessIntegrationsForProject(VNProject project, MqCensusSessionCore session, MailIntegrationParameters integrParams)
        {
            try
            {
                MqMailIntegrationCollection mailSettings = null;
                MqEventLog.LogInformation("IncomingMailMonitor.ProcessIntegrationsForProject, Processing project: " + project.Name);

                mailSettings = (MqMailIntegrationCollection)new MqMailIntegrationManager(session, project).GetMailIntegrations();
                MqMailIntegration mailSetting;

                // Keys come back as an untyped array, and each is converted to an int to fetch its
                // integration.
                Array mailSettingKeys = mailSettings.Keys;
                MqEventLog.LogInformation("now at:integration starting:" + mailSettingKeys);

                for (int i = 0; i < mailSettingKeys.Length; i++)
                {
                    if (ParentThread != null && !ParentThread.Running)
                        break;

                    // A try for each integration lets one failing mailbox be logged without
                    // stopping the others in the project.
                    try
                    {
                        mailSetting = (MqMailIntegration)mailSettings.GetItem(Convert.ToInt32(mailSettingKeys.GetValue(i)));
                        if (mailSetting.Enabled)
                        {
                            // An empty OnlyProcessMailbox processes every enabled mailbox.
                            // Otherwise only the integration whose address matches it exactly,
                            // case included, is processed.
                            if (String.IsNullOrEmpty(integrParams.OnlyProcessMailbox) ||
                                 integrParams.OnlyProcessMailbox == mailSetting.EMailAddress
                                 )
                            {
                                //Instantiate a new mailbox processor for the specified mailbox
                                MailboxProcessor mailboxProcessor = new MailboxProcessor(mailSetting, project, integrParams);

                                MqEventLog.LogInformation("now at:mailbox starting");

                                mailboxProcessor.ProcessIncoming();
                            }
                        }
                        else
                        {
                            MqEventLog.LogInformation("Integration for email " + mailSetting.EMailAddress + " is not enabled");
                        }
                    }
                    catch (Exception ex)
                    {
                        MqEventLog.LogError(ex);
                    }
                }
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
            }
        }
        /// <summary>
        /// Deletes the directory and everything in it. A failure, such as a file still in use, is
        /// logged and the pass goes on.
        /// </summary>
        private void DeleteTempAttachDir(VNProject project)
        {
            try
            {
                string dirPath = project.DataFilesTempLocation;
                if (System.IO.Directory.Exists(dirPath))
                {
                    System.IO.Directory.Delete(dirPath, true);
                }
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
            }
        }

        /// <summary>
        /// Only UseTidyDLL is set here, true when the setting's value is 1; every other field keeps
        /// its default.
        /// </summary>
        private MailIntegrationParameters GetGlobalMailIntegParams(MqCensusSessionCore session)
        {
            MailIntegrationParameters integrParams = new MailIntegrationParameters();

            if (MqCenUtils.IfNullL(session.Settings.GetSettingValue(ConfigurationItemManager.Setting.UserResolutionUseTidyToPullTextFromHtmlEmailBodies)) == 1)
            {
                integrParams.UseTidyDLL = true;
            }
            else
            {
                integrParams.UseTidyDLL = false;
            }

            return integrParams;
        }

        //to query a large number of UIDs for a mailbox, edge case, investigation purposes.
        public void QueryEmails(VNProject project, MailIntegrationParameters integrParams, string fromUID, string toUID)
        {
            try
            {
                MqMailIntegration mailSetting = (MqMailIntegration)new MqMailIntegrationManager(project.Session, project).GetMailIntegration(integrParams.OnlyProcessMailbox);

                if (mailSetting != null)
                {
                    MailboxProcessor mailboxProcessor = new MailboxProcessor(mailSetting, project, integrParams);
                    mailboxProcessor.QueryEmails(fromUID, toUID);
                }
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
            }
        }
    }
}
