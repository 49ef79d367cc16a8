/*
 * Runs one pass of the service's background work. ExecuteAll opens a trusted session from the
 * service logon info file, calls each import, sync and maintenance step in a fixed order on that
 * session, then closes it. A static _isRunning flag makes a call that arrives while a pass is
 * still running log a message and return. Steps that catch their own exceptions let the pass
 * continue after a failure; an uncaught one ends the pass in ExecuteAll's catch. Steps timed by
 * configuration check a ScheduledTask and call FinishRun, and the two Excel imports run on
 * background tasks with their own sessions.
 */
using MqCenCore;
using MqHRITActionExec;
using MqUtilsNET;
using CyneZo;
using RecordImporter;
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Data;
using System.Threading.Tasks;
using System.Configuration.Install;
using System.ServiceProcess;

namespace VNIntegrations
{
    public class ServiceTasksExecuter
    {
        /// <summary>
        /// Static, so shared by every ServiceTasksExecuter instance. It is set before a pass starts
        /// and cleared at its end or in the catch, so a pass that fails does not block later calls.
        /// </summary>
        private static bool _isRunning = false;
        private static DateTime _lastRun_HealthMonitor;

        public void ExecuteAll()
        {
            //Main loop for the service.
            //All background tasks must be called from here

            MqCensusSessionCore session = null;
            try
            {
                // A call that finds a pass in progress only logs a message and leaves the flag as
                // it is.
                if (!_isRunning)
                {
                    _isRunning = true;


                    MqEventLog.LogInformation("Start ExecuteAll. Running Application Setup Tasks");
                    // Runs before any session is opened. It catches its own errors, so a setup
                    // failure still lets the pass continue.
                    RunApplicationSetupTasks();

                    session = new MqCensusSessionCore();
                    VNLogonInfoFile liFile = new VNLogonInfoFile(VNLogonInfoFile.GetServiceLogonInfoFile());
                    // If the trusted session cannot be opened, every step below is skipped, but
                    // the session is still closed and the flag cleared.
                    if (session.OpenTrustedSession(liFile.User, liFile.CenSessionFile, VNLogonInfoFile.CenSessionKey))
                    {
                        MqEventLog.LogInformation("Removing Expired Logon Tokens");
                        RemoveExpiredLogonTokens(session);

                        MqEventLog.LogInformation("Importing from JAMF");
                        ImportJAMF(session);

                        MqEventLog.LogInformation("Importing from PowerSchool");
                        ImportPowerSchoolUsers(session);

                        MqEventLog.LogInformation("Importing from OneRoster");
                        ImportOneRosterUsers(session);

                        MqEventLog.LogInformation("Importing users from Excel");
                        // The two Excel imports return once their tasks are queued. Each opens its
                        // own session, so they may still be running after this pass closes its
                        // session.
                        ImportExcelUsers();

                        MqEventLog.LogInformation("Importing assets from Excel");
                        ImportExcelAssets();

                        MqEventLog.LogInformation("Running the SCCM Imports");
                        // Each connector is created, checked and run independently. A disabled
                        // connector, or one that throws, does not stop the next, because
                        // ExecuteImportTasks logs its own errors.
                        BaseExtConnectorManager.ExecuteImportTasks<SCCMConnectorManager>(session);

                        MqEventLog.LogInformation("Running the Northwind Discovery Imports");
                        BaseExtConnectorManager.ExecuteImportTasks<VecDiscoveryConnectorManager>(session);

                        MqEventLog.LogInformation("Running the SolarWinds Imports");
                        BaseExtConnectorManager.ExecuteImportTasks<SolarWindsConnectorManager>(session);

                        MqEventLog.LogInformation("Running the Asset Maintenance Tasks");
                        // AssetsMaintenance, RefreshOauth2Token, RemoveSampleData and
                        // UserMaintenanceTasks do not catch all of their errors. An exception in
                        // them ends the pass in the catch below and skips the steps after it.
                        AssetsMaintenance(session);

                        MqEventLog.LogInformation("Running Cross Project Tasks");
                        CrossProjectTasks(session);

                        MqEventLog.LogInformation("Refreshing Oauth2 Tokens");
                        RefreshOauth2Token(session);

                        MqEventLog.LogInformation("Running the Azure Sync");
                        SyncAzure(session);

                        MqEventLog.LogInformation("Importing Locations");
                        session.Locations.Import();

                        MqEventLog.LogInformation("Removing Sample Data");
                        RemoveSampleData(session);

                        VNProject projConfig = session.Projects.Get(VNProject.ProjTemplate.EmailsMgmnt);

                        // These two schedules are built straight from their configuration records
                        // and enabled from their interval, the same way BaseExtConnectorManager's
                        // constructor builds its task. The methods passed in take the session and
                        // return bool.
                        ScheduledTask swDiscTask = new ScheduledTask(projConfig, ConfigurationItem.RecordIDs.SWDisc);
                        swDiscTask.SetEnabledFromInterval();
                        swDiscTask.ExecuteIfTimeToRun(new ScheduledTask.ExecuteTask(ExecuteSWDisc));

                        ScheduledTask actionsTask = new ScheduledTask(projConfig, ConfigurationItem.RecordIDs.AssetLifeCycleActions);
                        actionsTask.SetEnabledFromInterval();
                        actionsTask.ExecuteIfTimeToRun(new ScheduledTask.ExecuteTask(ExecuteAssetLifeCycleActions));

                        MqEventLog.LogInformation("Auto Generating Web Views");
                        new WebViewGenerator(session).GeneratePending();

                        MqEventLog.LogInformation("Running the User Maintenance Tasks");
                        UserMaintenanceTasks(session);
                    }
                    // Reached whether or not the session opened.
                    session.CloseSession();

                    _isRunning = false;

                    MqEventLog.LogInformation("End VNIntegrations.ExecuteAll", MqEventLog.EventLogLevel.Msg_Console);
                }
                else
                {
                    MqEventLog.LogInformation("VNIntegrations - Not running this time since it's already running", MqEventLog.EventLogLevel.Msg_Console);
                }


            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
                // session is null only if the exception came before it was created. Clearing the
                // flag here lets the next call start a new pass.
                session?.CloseSession();
                _isRunning = false;
            }
        }

        /// <summary>
        /// Selects the IDs of configuration records that hold a refresh token; a null or empty
        /// result does nothing. There is no try here, so an error refreshing one record ends the
        /// loop and reaches ExecuteAll.
        /// </summary>
        private void RefreshOauth2Token(MqCensusSessionCore session)
        {
            SQLStatementBuilder sql = new SQLStatementBuilder();
            sql.AddCondition_IsNotNull(ConfigurationItem.DtsFields.RefreshToken);
            int[] ids = session.Projects.Get(VNProject.ProjTemplate.EmailsMgmnt).Records.GetIDs( sql);

            if (ids != null && ids.Length > 0)
            {
                foreach (int id in ids)
                {
                    // Each configuration record with a non-null RefreshToken is refreshed by
                    // constructing Oauth2.
                    new Oauth2(id, session);// gets refreshed in the constructor
                }
            }
        }

        private void RunApplicationSetupTasks()
        {
            // A service can call an app-specific setup procedure the first time it starts.
            // This is something that it has to do before running the other tasks

            try
            {
                ApplicationSetup app = new ApplicationSetup();
                SetupParams aSetup = new SetupParams();
                aSetup.ExecutedFromDailyTask = true;
                app.Setup(aSetup);
            }
            catch(Exception ex)
            {
                // Logged only; ExecuteAll goes on to open the session.
                MqEventLog.LogError(ex);
            }
        }

        /// <summary>
        /// Errors are logged, so the pass continues with ImportOneRosterUsers.
        /// </summary>
        private void ImportPowerSchoolUsers(MqCensusSessionCore session)
        {
            try
            {
                PowerSchoolConnector connector = new PowerSchoolConnector();
                connector.ImportUsers(session);
            }
            catch(Exception ex)
            {
                MqEventLog.LogError(ex);
            }
        }

        /// <summary>
        /// Errors are logged, so the pass continues with the Excel imports.
        /// </summary>
        private void ImportOneRosterUsers(MqCensusSessionCore session)
        {
            try
            {
                OneRosterConnector connector = new OneRosterConnector();
                connector.ImportUsers(session);
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
            }
        }

        private void ImportExcelUsers()
        {
            try
            {
                // Exceptions inside the task are logged and its session closed there; only a
                // failure to start the task reaches this catch.
                Task.Run(()=>
                {

                    // for implementing we are using Task asynchronously
                    MqCensusSessionCore session = new MqCensusSessionCore();
                    try
                    {
                        VNLogonInfoFile liFile = new VNLogonInfoFile(VNLogonInfoFile.GetServiceLogonInfoFile());
                        // If the session does not open, no users are imported, and the finally
                        // block still closes it.
                        if (session.OpenTrustedSession(liFile.User, liFile.CenSessionFile, VNLogonInfoFile.CenSessionKey)) // open connection
                        {
                            ExcelImporter excImporter = new ExcelImporter(session);
                            excImporter.ImportUsers();
                        }
                    }
                    catch (Exception ex)
                    {
                        MqEventLog.LogError(ex);
                    }
                    finally
                    {
                        session.CloseSession();
                    }

                });
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
            }
        }

        private void ImportExcelAssets()
        {
            try
            {
                // Same pattern as ImportExcelUsers, with its own session. The users and assets
                // imports may therefore run at the same time as each other and as the rest of the
                // pass.
                Task.Run(()=> {

                    // for implementing we are using Task asynchronously
                    MqCensusSessionCore session = new MqCensusSessionCore();
                    try
                    {
                        VNLogonInfoFile liFile = new VNLogonInfoFile(VNLogonInfoFile.GetServiceLogonInfoFile());
                        if (session.OpenTrustedSession(liFile.User, liFile.CenSessionFile, VNLogonInfoFile.CenSessionKey)) // open connection
                        {
                            ExcelImporter excImporter = new ExcelImporter(session);
                            excImporter.ImportAssets();
                        }
                    }
                    catch (Exception ex)
                    {
                        MqEventLog.LogError(ex);
                    }
                    finally
                    {
                        session.CloseSession();
                    }
                });

            }
            catch(Exception ex)
            {
                MqEventLog.LogError(ex);
            }
        }

        private void ImportJAMF(MqCensusSessionCore session)
        {
            try
            {
                JAMFImporter importer = new JAMFImporter(session);
                // SyncAll is only called when the importer reports it is enabled. Its errors are
                // logged and the pass goes on.
                if (importer.IsEnabled)
                {
                    importer.SyncAll(false);
                }
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
            }
        }

        /// <summary>
        /// Runs the Google sync on the calling thread, which starts the export executable when due.
        /// It then queues a task that runs the pending Google Workspace actions on a separate
        /// session.
        /// </summary>
        private void SyncGoogle(MqCensusSessionCore session)
        {
            //This MUST be executed before retrieving the pending actions
            try
            {
                if (session != null)
                {
                    GoogleConnectorManager gConManager = new GoogleConnectorManager(session);
                    if (gConManager.IsEnabled)
                    {
                        gConManager.Sync();

                        // Exceptions raised inside this task are outside this method's try, which
                        // covers only the part run on the calling thread.
                        Task.Run(()=>
                        {

                            // for implementing we are using Task asynchronously
                            MqCensusSessionCore  taskSession = new MqCensusSessionCore();
                            VNLogonInfoFile liFile = new VNLogonInfoFile(VNLogonInfoFile.GetServiceLogonInfoFile());
                            if (taskSession.OpenTrustedSession(liFile.User, liFile.CenSessionFile, VNLogonInfoFile.CenSessionKey)) // open connection
                            {
                                //Rerun the actions from Google, supressing the webPortalClient webActions generated as a result of the previous sync
                                VIZORWebAPIClient webPortalClient = new VIZORWebAPIClient(taskSession, "");
                                webPortalClient.ExecutePendingActions(VIZORWebAPIClient.Service.GWorkspace);
                            }
                            taskSession.CloseSession();

                        });

                    }
                }
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
            }
        }


        private void SyncAzure(MqCensusSessionCore session)
        {
            try
            {
                // With a null session nothing runs; errors from the sync are logged.
                if(session!= null)
                {
                    AzureImporter importer = new AzureImporter(session);
                    importer.Sync();
                }

            }catch(Exception ex)
            {
                MqEventLog.LogError(ex);
            }
        }


        private void CrossProjectTasks(MqCensusSessionCore session)
        {
            // CreateMoneyTransactions catches and logs its own errors.
            CreateMoneyTransactions(session);
        }

        private void CreateMoneyTransactions(MqCensusSessionCore session)
        {
            try
            {
                if (session != null)
                {
                    MoneyTransactionMonitor monitor = new MoneyTransactionMonitor();
                    monitor.Process(session);
                }
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
            }
        }

        private void UpdateAssetsFromTickets(MqCensusSessionCore session)
        {
            try
            {
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
            }
        }


        /// <summary>
        /// Steps run in this order: asset type cost, installation reconciliation, warranty update,
        /// depreciation when due, then organizational unit tasks. This method has no try, so an
        /// exception from any step except ReconcileInstallations, which catches its own, skips the
        /// later steps and reaches ExecuteAll.
        /// </summary>
        private void AssetsMaintenance(MqCensusSessionCore session)
        {
            AssetMaintenance assetMaintenance = new AssetMaintenance(session);
            assetMaintenance.SetAssetTypeCost();

            ReconcileInstallations(session);
            new WarrantyInfoUpdater(session.Projects.Get(VNProject.ProjTemplate.HardwareAssets)).Update();

            ScheduledTask depCalcScheduledTask = session.Settings.GetScheduledTask(ConfigurationItem.RecordIDs.DepreciationCalculator);
            // FinishRun comes after Calculate, so a run that throws is not marked finished.
            if (depCalcScheduledTask.IsTimeToRun())
            {
                DepreciationCalculator depCalculator = new DepreciationCalculator(session);
                depCalculator.Calculate();
                depCalcScheduledTask.FinishRun();
            }

            new OrganizationalUnitCollection(session).ExecuteAssetMaintenanceTasks();

        }

        private void UserMaintenanceTasks(MqCensusSessionCore session)
        {
            // Called on every pass; it checks its own schedule.
            Users_Change_Status_To(session); 
            // KPIs are updated only for the EconomyUsers edition or when the HardwareAssets or
            // SoftwareAssets option is present.
            if (session.Edition.Edition == VIZOREdition.EditionEnum.EconomyUsers || session.Edition.Options.Contains(VNPlugin.HardwareAssets) || session.Edition.Options.Contains(VNPlugin.SoftwareAssets))
            {
                session.Organizations.UpdateKPIs();
            }
        }

        /// <summary>
        /// Public and static, so it can be called without an instance. It only does the work when
        /// its scheduled task is due.
        /// </summary>
        public static void Users_Change_Status_To(MqCensusSessionCore session)
        {
            ScheduledTask st = session.Settings.GetScheduledTask(ConfigurationItem.RecordIDs.Users_Change_Status_To_after_Not_Seen_Recently);

            if (st.IsTimeToRun())
            {
                try
                {
                    MqEventLog.LogInformation("Checking User accounts not seen recently", MqEventLog.EventLogLevel.Msg_Low);

                    VNProject projUsers = session.OpenProject(VNProject.ProjTemplate.Users);
                    // duration is the number of days from the Not Seen Recently setting. statusTo
                    // is the state stored on the same configuration record as the schedule.
                    int duration = MqCenUtils.IfNullL( session.Settings.GetSettingValue(ConfigurationItemManager.Setting.Days_since_last_imported_or_updated_for_User_to_be_considered_Not_Seen_Recently));
                    UserAccount.State statusTo =  (UserAccount.State)session.Projects.Get(VNProject.ProjTemplate.EmailsMgmnt).Records.GetRecord((int)ConfigurationItem.RecordIDs.Users_Change_Status_To_after_Not_Seen_Recently, false).GetFieldValueL(ConfigurationItem.DtsFields.Change_the_Status_of_the_User_to);

                    // Nothing is changed when either value is zero or negative. For example,
                    // duration 30 with a positive statusTo goes on to the query.
                    if (duration > 0 && statusTo > 0)
                    {
                        // Selects users that were imported and have an ExternalID but no
                        // PowerSchool ExternalID. For each such row it loads only ID,
                        // Last_Imported_Date, Needs_Attention_Not_Seen_Recently and State, and the
                        // row is passed on below.
                        SQLStatementBuilder sql = new SQLStatementBuilder();
                        sql.AddCondition_IsNotNull(UserAccount.DtsFields.Last_Imported_Date);
                        sql.AddCondition_IsNotNull(UserAccount.DtsFields.ExternalID);
                        sql.AddCondition_IsNull(UserAccount.DtsFields.ExternalID_PowerSchool);

                        DataTable dt = session.Projects.Get(VNProject.ProjTemplate.Users).Records.Get(sql.Where, new string[] { UserAccount.DtsFields.ID.Name, UserAccount.DtsFields.Last_Imported_Date.Name, UserAccount.DtsFields.Needs_Attention_Not_Seen_Recently.Name, UserAccount.DtsFields.State.Name });
                        if (dt != null)
                        {
                            foreach (DataRow row in dt.Rows)
                            {
                                UsersSetupData.SetUserNotSeenRecently(projUsers, row, duration, statusTo);
                            }
                        }
                    }

                }
                catch (Exception ex)
                {
                    MqEventLog.LogError(ex);
                }

                // FinishRun is outside the try, so the schedule is marked finished even when the
                // check above failed and was logged.
                st.FinishRun();
            }
        }


        /// <summary>
        /// Returns false only when an exception is caught. Both a completed run and a run skipped
        /// because it is not due return true.
        /// </summary>
        public bool ReconcileInstallations(MqCensusSessionCore session)
        {
            //Reconcile any differences between amount of allocated installations and Asset Instances.

            try
            {
                ScheduledTask scheduledTask = session.Settings.GetScheduledTask(ConfigurationItem.RecordIDs.frmAssetReconciliation);
                if (scheduledTask.IsTimeToRun())
                {

                    session.OpenProject(VNProject.ProjTemplate.SWInstallations);

                    // Builds a SQL condition of the form [column] IS NOT NULL from the field name,
                    // so only installations that have an asset type are reconciled.
                    string hasAssetType = " [" + MqCenCore.SWInstallation.DtsFields.Asset_Type.Name + "] IS NOT NULL ";
                    SWInstallationsCollection installColl = new SWInstallationsCollection(session, false);

                    installColl.ReconcileWithAssetInstances(hasAssetType);

                    MqEventLog.LogInformation(
                        "ReconcileInstallations, Finished reconciling installations vs software asset instance allocations.",
                        MqEventLog.EventLogLevel.Msg_Important);
                    scheduledTask.FinishRun();

                }
                else
                {
                    MqEventLog.LogInformation("ReconcileInstallations: it is not time to run.", MqEventLog.EventLogLevel.Msg_Important);
                }
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
                return false;
            }
            return true;
        }

        bool ExecuteSWDisc(MqCensusSessionCore session)
        {
            // Runs only when CPU usage is at most 60 percent: at 60 the executable starts, at 61
            // it is skipped with a warning. Either way it returns true.
            if (LocalComputer.GetCPUUsagePercentage() <= 60f)
            {
                MqEventLog.LogInformation("ServiceTasksExecuter.ExecuteSWDisc, Launching executeable.");
                VNProcess proc = new VNProcess();
                // MqSWDisc.exe is taken from this assembly's folder and started at BelowNormal
                // priority.
                proc.RunCommand(System.IO.Path.Combine(System.IO.Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), "MqSWDisc.exe"), "", false, true, 0, System.Diagnostics.ProcessPriorityClass.BelowNormal);
            }
            else
            {
                MqEventLog.LogWarning("Not running SWDisc now because CPU usage is >60%");
            }

            return true;
        }

        bool ExecuteAssetLifeCycleActions(MqCensusSessionCore session)
        {
            MqEventLog.LogInformation("ServiceTasksExecuter.ExecuteActions, Starting.");
            MqHRITActionExec.MqHRITActionExec mqHRITActionExec = new MqHRITActionExec.MqHRITActionExec();
            // Runs on the session it is given and returns true once ExecuteActions returns.
            mqHRITActionExec.ExecuteActions(session);

            return true;
        }

        void RemoveSampleData(MqCensusSessionCore session)
        {
            ScheduledTask scheduledTask = session.Settings.GetScheduledTask(ConfigurationItem.RecordIDs.DELETESAMPLEDATA);
            // Checks RunNow rather than IsTimeToRun and has no try. A failed Remove leaves the
            // task unfinished and ends the pass.
            if (scheduledTask.RunNow)
            {
                SampleData sampleData = new SampleData(session);
                sampleData.Remove();
                scheduledTask.FinishRun();
            }
        }

        void RemoveExpiredLogonTokens(MqCensusSessionCore session)
        {
            try
            {
                ViewSessionMgr viewSessionMgr = new ViewSessionMgr(session);

                SQLStatementBuilder sql = new SQLStatementBuilder();
                // Matches sessions whose dExpiration is set and earlier than the local time now.
                sql.AddLTCondition("dExpiration", DateTime.Now);
                sql.AddCondition_IsNotNull("dExpiration");

                //Delete expired web sessions
               var sessions = viewSessionMgr.Load(sql.WhereCondition);

                foreach (ViewSession vSession in sessions)
                {
                   // An exception while removing one logon stops the rest; it is logged and the
                   // pass continues.
                   vSession.Logon.Remove();
                }
            }
            catch(Exception ex)
            {
                MqEventLog.LogError(ex);
            }
        }


    }

}
