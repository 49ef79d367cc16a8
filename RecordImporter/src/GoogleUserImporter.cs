/*
 * Imports users from a Google directory tenant into the session's user records as set by an
 * ImportRule. Sync builds one UserImportRule with a GoogleUserDataConverter and adds the default
 * organization. It then runs two passes that share a ProgressOfItemsProcessed. The first pass
 * covers each mapped external OU with an orgUnitPath query that also takes in the OU's children.
 * The second covers each mapped external group, which GoogleGroup expands to addresses that are
 * fetched one user at a time by an email query. Both passes build their Users.List query in
 * GetUsersRequest and page through results in SyncUsersFromListRequest, which passes each page to
 * UserImportRule.SyncPage.
 */
using Google.Apis.Admin.Directory.directory_v1;
using Google.Apis.Admin.Directory.directory_v1.Data;
using MqUtilsNET;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using MqCenCore;
using System.Security.Policy;

namespace RecordImporter
{
    public partial class GoogleUserImporter
    {
        private MqCensusSessionCore _session;
        private DirectoryService _directoryService;
        private ImportRule _importRule;
        /// <summary>
        /// Number of the import log that CommitLog flushes after each page, OU and group; Sync also
        /// stores it on the parameters.
        /// </summary>
        public const int LOG_NUMBER = 1;

        public GoogleUserImporter(DirectoryService directoryService, MqCensusSessionCore session, ImportRule importRule)
        {
            this._directoryService = directoryService;
            this._session = session;
            this._importRule = importRule;
            this._usersProject = _session.OpenProject(VNProject.ProjTemplate.AL);
        }

        /// <summary>
        /// When SyncUsers is off only a log entry is written. The OU pass runs before the group
        /// pass, so a user who is in a mapped OU and also in a mapped group is sent to SyncPage
        /// twice.
        /// </summary>
        public void Sync(ImportProcessParameters parameters)
        {
            try
            {
                MqEventLog.LogInformation($"Getting users for integrationID ID:{_importRule.ID}", MqEventLog.EventLogLevel.ProcessFlow);
                if (_importRule != null && _importRule.SyncUsers)
                {
                    UserImportRule userImpRule = new UserImportRule(_session, _importRule);
                    userImpRule.CustomConverter = new GoogleUserDataConverter(_session, _importRule, this._directoryService);
                    //Add Default Organization if it exists.
                    AddDefaultValues();
                    ProgressOfItemsProcessed progress = new ProgressOfItemsProcessed();
                    parameters.LogNumber = LOG_NUMBER;
                    SyncUsersFromOUsAndChildren(userImpRule, progress, parameters);
                    //Sync the users from Google Groups mapped
                    SyncUsersFromGroups(userImpRule, progress, parameters);
                }
                else
                {
                    MqEventLog.LogInformation("Disabled in the configuration item. Skiped synchronizing users for the integration:" + this._importRule.ID, MqEventLog.EventLogLevel.Info);
                }
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
            }
        }

        private void SyncUsersFromOUsAndChildren(UserImportRule userImpRule, ProgressOfItemsProcessed progress, ImportProcessParameters parameters)
        {
            try
            {
                var ous = _importRule.MappedGroups.GetExternalOUs();
                if (ous != null)
                {
                    foreach (string ou in ous)
                    {
                        //This import only the users of this OU
                        _importRule.Logger.LogInformation($"{DateTime.Now}: Synchronizing all users from the OU and children OUs: {ou}", MqEventLog.EventLogLevel.Info);
                        // SyncUsersFromOUAndChildren catches its own exceptions, so a failure in
                        // one OU is logged and the next OU still runs.
                        SyncUsersFromOUAndChildren(userImpRule, ou, progress, parameters);
                        _importRule.CommitLog(LOG_NUMBER);
                    }
                }
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
            }
        }

        private void SyncUsersFromOUAndChildren(UserImportRule userImpRule, string ou, ProgressOfItemsProcessed progress, ImportProcessParameters parameters)
        {
            try
            {
                //If using the orgUnitPath, it imports all users in an OU including the children OUs.
                UsersResource.ListRequest request = GetUsersRequest(ou, parameters, UsersResource.ListRequest.ProjectionEnum.Full);
                // A maxToProcess of 0 means no limit, so every page for the OU is imported.
                SyncUsersFromListRequest(userImpRule, request, 0, progress);
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
            }
        }

        /// <summary>
        /// This method may be different. It gets the users of each group.
        /// Then for each user, it searches for him and imports it.
        /// </summary>
        private void SyncUsersFromGroups(UserImportRule userImpRule, ProgressOfItemsProcessed progress, ImportProcessParameters parameters)
        {
            try
            {
                var groups = _importRule.MappedGroups.GetExternalGroups();
                if (groups != null)
                {
                    foreach (string group in groups)
                    {
                        _importRule.Logger.LogInformation($"Starting to import users from group: " + group, MqEventLog.EventLogLevel.ProcessFlow);

                        // Each group is expanded and synced separately, with the import log
                        // committed between groups.
                        SyncUsersFromGroup(userImpRule, group, progress, parameters);
                        _importRule.CommitLog(LOG_NUMBER);
                    }
                }
                _importRule.Logger.LogInformation($"{DateTime.Now}: Finished importing users from Google groups.", MqEventLog.EventLogLevel.Info);
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
            }
        }

        private void SyncUsersFromGroup(UserImportRule userImpRule, string group, ProgressOfItemsProcessed progress, ImportProcessParameters parameters)
        {
            try
            {
                //It might synchronize different emails for the same user (alias emails).
                List<string> emailsProcessed = new List<string>();

                GoogleGroup googleGroup = new GoogleGroup(group, _directoryService, _importRule);
                List<string> memberUsers = googleGroup.GetAllMemberUsers();
                if (memberUsers != null)
                {
                    //Iterate all users and get the information for each one
                    foreach (string email in memberUsers)
                    {
                        // emailsProcessed only removes repeats within this group's expansion, such
                        // as a user reached through two nested groups; a user in two mapped groups
                        // is synced once per group.
                        if (!emailsProcessed.Contains(email))
                        {
                            // Each address becomes its own Users.List call filtered by email, so a
                            // group of N users costs at least N requests.
                            SyncOneUser(userImpRule, email, progress, parameters);
                            emailsProcessed.Add(email);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
            }
        }

        /// <summary>
        /// Syncs ONE user from Google to BRAVOVIO using the email.
        /// This method cannot gets users of the secondary/alias email addresses.
        /// </summary>
        /// <param name="userImpRule"></param>
        /// <param name="userEmail"></param>
        /// <param name="progress"></param>
        public void SyncOneUser(UserImportRule userImpRule, string userEmail, ProgressOfItemsProcessed progress, ImportProcessParameters parameters)
        {
            try
            {
                if (this._importRule != null && this._importRule.SyncUsers)
                {
                    MqEventLog.LogInformation($"Getting user {userEmail} from the integrationID ID:{_importRule.ID}", MqEventLog.EventLogLevel.ProcessFlow);
                    // ImportItemOnly is replaced with the address so that GetUsersRequest adds the
                    // email term, and the caller's value is put back after the sync. The empty org
                    // unit leaves out the orgUnitPath term.
                    String backupUser = parameters.ImportItemOnly;
                    parameters.ImportItemOnly = userEmail;
                    UsersResource.ListRequest request = GetUsersRequest("", parameters);
                    SyncUsersFromListRequest(userImpRule, request, 0, progress);
                    parameters.ImportItemOnly = backupUser;
                }
                else
                {
                    MqEventLog.LogInformation("Disabled in the configuration item. Skiped synchronizing users for the integration:" + this._importRule.ID, MqEventLog.EventLogLevel.Info);
                }
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
            }
        }

        /// <summary>
        /// Executes the request and walks its pages, reusing the same request object with each
        /// NextPageToken. It stops when a fetch fails, when no next token remains, or when
        /// SyncUsersList_OnePage reports that the limit was reached. The log is committed after
        /// each page that has a page after it.
        /// </summary>
        private void SyncUsersFromListRequest(UserImportRule userImpRule, UsersResource.ListRequest request,  int maxToProcess, ProgressOfItemsProcessed progress)
        {
            try
            {
                Users users = GoogleConnector.ExecuteRequest(request, this._importRule, out bool error);
                while (users != null && !error)
                {
                    IList<User> usersList = users.UsersValue;
                    // Matches the MaxResults of 100 set in GetUsersRequest.
                    progress.PageSize = 100;

                    if (!SyncUsersList_OnePage(userImpRule, usersList, maxToProcess, progress))
                    {
                        // Here we exit from the sync loop if the condition was met
                        break;
                    }
                    if (!String.IsNullOrEmpty(users.NextPageToken)&& !error)
                    {
                        _importRule.Logger.LogInformation($"{DateTime.Now}: Finish synchronizing page " + progress.CurrentPage + ". There are more users to sync.", MqEventLog.EventLogLevel.Info);
                        request.PageToken = users.NextPageToken;
                        users = GoogleConnector.ExecuteRequest(request, this._importRule, out error);
                    }
                    else
                    {
                        if(error)
                            _importRule.Logger.LogInformation("Error Found ending import");
                        _importRule.Logger.LogInformation($"{DateTime.Now}: Finish synchronizing page " + progress.CurrentPage + ". No more users", MqEventLog.EventLogLevel.Info);
                        users = null;
                        break;
                    }
                    this._importRule.CommitLog(LOG_NUMBER);
                }
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
            }
        }

        /// <summary>
        /// Sends one page to SyncPage and advances the shared progress counters. Returns false only
        /// when maxToProcess is positive and the rule's TotalProcessed has reached it; with a limit
        /// of 250, totals of 100 and 200 continue and 300 stops the caller. A null user list is
        /// logged and returns true.
        /// </summary>
        private bool SyncUsersList_OnePage(UserImportRule userImpRule, IList<User> usersList, int maxToProcess, ProgressOfItemsProcessed progress)
        {
            bool result = true;
            try
            {
                if (usersList != null)
                {
                    // Flushes pending log entries before this page is processed.
                    this._importRule.CommitLog(LOG_NUMBER);
                    //Import and then search for deactivation
                    userImpRule.SyncPage(usersList, null);
                    progress.CurrentPage++;
                    progress.TotalProcessed = _importRule.TotalProcessed;
                    if (this._importRule.TotalProcessed >= maxToProcess && maxToProcess > 0)
                    {
                        _importRule.Logger.LogInformation("Exiting the import because there's a limit of " + maxToProcess, MqEventLog.EventLogLevel.Info);
                        result = false;
                    }
                }
                else
                {
                    MqEventLog.LogInformation("No users list to sync.", MqEventLog.EventLogLevel.ProcessFlow);
                }
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
            }
            return result;
        }

        /// <summary>
        /// Syncs a single already-fetched Google User with a new UserImportRule and converter.
        /// Unlike Sync, it neither checks SyncUsers nor adds default values. It returns true when
        /// SyncPage ran without throwing and false when an exception was caught and logged.
        /// </summary>
        public bool SyncOneUser(User gUser)
        {
            bool result = false;
            try
            {
                UserImportRule userImpRule = new UserImportRule(_session, _importRule);
                userImpRule.CustomConverter = new GoogleUserDataConverter(_session, _importRule, this._directoryService);
                IList<User> list= new List<User>();
                list.Add(gUser);
                userImpRule.SyncPage(list, null);
                result = true;
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
            }
            return result;
        }

        public void AddDefaultValues()
        {
            // Nothing is added when Organization is null; otherwise its ID, as a string, becomes
            // the default for the Organization field.
            if (this._importRule.Organization != null)
            {
                this._importRule.AddDefaultValue(UserAccount.DtsFields.Organization, this._importRule.Organization.ID.ToString());
                MqEventLog.LogInformation("The default Organization for the import " + this._importRule.ID + " is:" + this._importRule.Organization.ID, MqEventLog.EventLogLevel.ProcessFlow);
            }
        }

        /// <summary>
        /// Gets the parameters for an Users.List request for Google
        /// </summary>
        /// <param name="forOrgUnit"></param>
        /// <param name="projection">Specifies which User fields are included in the response. It can be the full user information (all fields) or the basic (all except custom fields).</param>
        /// <returns></returns>
        private UsersResource.ListRequest GetUsersRequest(string forOrgUnit, ImportProcessParameters parameters, UsersResource.ListRequest.ProjectionEnum projection = UsersResource.ListRequest.ProjectionEnum.Full)
        {
            // Builds a Users.List request for the admin view of the tenant given by TenantID, 100
            // per page, ordered by email, with the given projection. The query joins with spaces
            // the rule's configured Filter, then isArchived=false, then an orgUnitPath term when
            // forOrgUnit is not blank, then an email term when ImportItemOnly is set. For an empty
            // Filter, forOrgUnit /Sales/ and no item, it gives isArchived=false orgUnitPath=
            // followed by /Sales passed through SurroundSingleQuote. On an exception, the request
            // is returned as far as it was built, or null if Users.List itself threw.
            UsersResource.ListRequest request = null;
            string customQuery = "";
            string logTxt = $"{DateTime.Now}: Querying users from the Google tenant:{_importRule.TenantID}";
            try
            {
                request = this._directoryService.Users.List();
                //Returns users for the account. If you use an account parameter, don't use the customer parameter.
                request.ViewType = UsersResource.ListRequest.ViewTypeEnum.AdminView;
                //Customer ID of the Google account. Cannot be used with an account parameter.
                request.Customer = this._importRule.TenantID;
                request.MaxResults = 100;
                request.OrderBy = UsersResource.ListRequest.OrderByEnum.Email;
                request.Projection = projection;

                customQuery = this._importRule.DtsRecord.GetFieldValueS(ConfigurationItem.DtsFields.Filter);
                if (!String.IsNullOrEmpty(customQuery))
                {
                    // The space separates the configured filter from the terms added below.
                    customQuery += " ";
                }

                customQuery += "isArchived=false";
                if (!String.IsNullOrWhiteSpace(forOrgUnit))
                {
                    // A trailing slash is removed, so /Sales/ and /Sales give the same query.
                    forOrgUnit = forOrgUnit.TrimEnd('/');
                    customQuery += " orgUnitPath=" + VNString.SurroundSingleQuote(forOrgUnit) + "";
                }

                if(!String.IsNullOrEmpty(parameters.ImportItemOnly))
                {
                    // The address is appended without quoting.
                    customQuery += " email=" + parameters.ImportItemOnly ;
                }

                request.Query = customQuery;

                logTxt += $", With the query for Google: '{customQuery}'  (Times are UTC). Other filters might be applied after on the BRAVOVIO side.";
                _importRule.Logger.LogInformation(logTxt, MqEventLog.EventLogLevel.Info);
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
            }
            return request;
        }
    }
}
