/*
 * Connects one import rule to one Google tenant through the Admin SDK Directory service. It reads
 * ChromeOS devices, org units, users and customer data, and pushes local asset changes back to
 * Google. Requests are built by GetDevicesRequest, GetAllDevicesRequest or GetUsersRequest from
 * the rule's tenant ID and filters, then paged by copying NextPageToken into the same request.
 * Pages are fetched either directly or through ExecuteRequest, which retries quota and server
 * errors and reports an expired token through doNotTryAgain. The OU push, lost-device and
 * field-update paths read the AdvancedAssetsManagement project and act only on records matching
 * the ASSETS_ALLOWED_TO_UPDATE_GOOGLE query. Nearly every method catches and logs its own
 * exceptions, so callers get false, null, zero or an empty string instead of an exception.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using MqCenCore;
using Google.Apis.Admin.Directory.directory_v1;
using Google.Apis.Admin.Directory.directory_v1.Data;
using Google.Apis.Requests;
using static Google.Apis.Admin.Directory.directory_v1.ChromeosdevicesResource.ListRequest;
using Newtonsoft.Json;
using ExcelDataReader;

using MqUtilsNET;
using CyneZo;

namespace RecordImporter
{
    /// <summary>
    /// Holds one import rule, its Directory service and the rule's session for its whole lifetime.
    /// Every Google call passes _importRule.TenantID as the customer, so one instance serves
    /// exactly one tenant.
    /// </summary>
    public class GoogleConnector
    {
        /// <summary>
        /// Retry budget for the short ExecuteRequest overload. The wait grows linearly, so with
        /// these defaults the failed attempts sleep 2, 4, and so on up to 40 seconds, which adds up
        /// to 420 seconds before it gives up.
        /// </summary>
        public const int DEFAULT_MAX_RETRIES = 20;
        /// <summary>
        /// Base of the linear back-off: ExecuteRequest multiplies it by the number of failed
        /// attempts so far.
        /// </summary>
        public const int DEFAULT_INITIAL_WAIT = 2000; //2 sec
        public const string DEFAULT_URL_PAGE_TO_AUTHORIZE = "gsuite/SyncWhatever";
        private ImportRule _importRule;
        private DirectoryService _directoryService;
        /// <summary>
        /// Read from the rule once in the constructor. It is used for every local project,
        /// organization, user and location lookup.
        /// </summary>
        private MqCensusSessionCore _session;
        /// <summary>
        /// Built on the first read of ActionExecuter and reused after that. OnLostDevices creates
        /// its own executer instead of using this one.
        /// </summary>
        private GoogleActionExecuter _gActionExec = null;

        /// <summary>
        /// Also sets the cutoff, midnight today minus this many days, that the health check and the
        /// not-synced verification use to decide that an asset's last import is old.
        /// </summary>
        public const int MAX_INACTIVITY_DAYS = 5;  // In Google, if a device has been inactive for these many days, we can consider that it might be not deployed anymore.

        /// <summary>
        /// The session is read from importRule here, so importRule must not be null. Later methods
        /// still test _importRule before using it.
        /// </summary>
        public GoogleConnector(ImportRule importRule, DirectoryService directoryService)
        {
            _importRule = importRule;
            _directoryService = directoryService;
            _session = _importRule.Session;
        }

        public ImportRule ImportRule
        {
            get { return _importRule; }
        }

        public DirectoryService DirectoryService
        {
            get { return _directoryService; }
        }

        public GoogleActionExecuter ActionExecuter
        {
            get
            {
                if (_gActionExec == null)
                {
                    _gActionExec = new GoogleActionExecuter(this, _session);
                }
                return _gActionExec;
            }
        }

        /// <summary>
        /// Convenience overload that uses fresh ImportProcessParameters and includes child OUs. An
        /// empty forOrgUnit queries the whole tenant from the root.
        /// </summary>
        public ChromeosdevicesResource.ListRequest GetDevicesRequest(string forOrgUnit = "", ProjectionEnum projection = ProjectionEnum.FULL)
        {
            var parameters = new ImportProcessParameters();
            return GetDevicesRequest(forOrgUnit, projection, parameters, true);
        }

        /// <summary>
        /// Builds a paged ChromeOS device list request but does not execute it. Pages hold 100
        /// devices, sorted by serial number ascending, and can be limited to one OU. The query
        /// starts from the rule's Source_Filter_2 and adds at most one term: a register range, an
        /// id match or a sync range, tried in that order. On failure the error is logged and the
        /// partly built request, or null, is returned, so a caller that executes it directly must
        /// expect a null.
        /// </summary>
        public ChromeosdevicesResource.ListRequest GetDevicesRequest(string forOrgUnit, ProjectionEnum projection, ImportProcessParameters parameters, bool includeChildrenOUs)
        {
            ChromeosdevicesResource.ListRequest request = null;
            try
            {
                string registerOrSyncTSFormat = "yyyy-MM-dd'T'HH:mm:ss"; // see: https://support.google.com/chrome/a/answer/3338605#search_operators
                request = _directoryService.Chromeosdevices.List(_importRule.TenantID);
                request.MaxResults = 100;
                if (!string.IsNullOrWhiteSpace(forOrgUnit)){
                    // Leading and trailing slashes are removed, so '/Schools/North/' becomes
                    // 'Schools/North'. A value made only of slashes, such as '/', becomes empty,
                    // and the request then stays on the root with no OU limit.
                    forOrgUnit = forOrgUnit.Trim(new char[] { '/' });
                    if (!string.IsNullOrWhiteSpace(forOrgUnit))
                    {
                        request.OrgUnitPath = forOrgUnit;
                        request.IncludeChildOrgunits = includeChildrenOUs;
                    }
                }
                request.OrderBy = OrderByEnum.SerialNumber;
                request.Projection = projection;
                request.SortOrder = SortOrderEnum.ASCENDING;
                // MaxValue means "no start time" and is rewritten to MinValue on the caller's own
                // parameters object. MinValue then fails the 1900 test below, so no sync range is
                // added.
                if (parameters.ImportFromTS == DateTime.MaxValue)
                {
                    parameters.ImportFromTS = DateTime.MinValue;
                }
                string query = _importRule.Source_Filter_2;
                // Padding keeps the rule filter apart from the term added next. With an empty
                // filter, the query simply starts with the space in front of that term.
                if (!string.IsNullOrEmpty(query))
                {
                    query += "  ";
                }
                // New-entity mode takes priority over the other two. The register range has a
                // start but no end, so it matches devices registered at or after ImportFromTS,
                // written in UTC in the yyyy-MM-dd'T'HH:mm:ss form.
                if (parameters.QueryNewEntitiesOnly)
                {
                    query += " register:" + parameters.ImportFromTS.ToUniversalTime().ToString(registerOrSyncTSFormat) + "..";
                }
                else if (!string.IsNullOrEmpty(parameters.ImportItemOnly))
                {
                    // SyncDevice uses this to sync one device. An id: term can also match part of
                    // a serial number, so more than one device may come back.
                    query += " id:" + parameters.ImportItemOnly;
                }
                else if(parameters.ImportFromTS > new DateTime(1900, 1, 1))
                {
                    query += " sync:" + parameters.ImportFromTS.ToUniversalTime().ToString(registerOrSyncTSFormat) + "..";
                    if (parameters.ImportUntilTS != DateTime.MaxValue)
                    {
                        query += parameters.ImportUntilTS.ToUniversalTime().ToString(registerOrSyncTSFormat);
                    }
                }
                request.Query = query;
                // The log text records the OU scope and the query. A single OU without its
                // children is logged at verbose level; root or child-including queries are logged
                // as very important, with a note that more filtering may happen locally.
                var log = "\n" + DateTime.Now + ": Querying devices from Google";
                if (!string.IsNullOrEmpty(forOrgUnit))
                {
                    if (includeChildrenOUs)
                    {
                        log += ", inside the OU:'" + forOrgUnit + "' and all its children OUs,";
                    }
                    else
                    {
                        log = "\tOU:'" + forOrgUnit + "' (not including children OUs)";
                    }
                }
                else
                {
                    log += " from the root / and all children OUs,";
                }
                if (!string.IsNullOrEmpty(query))
                {
                    log += "\t\t[filter: '" + query + "'  (Times are UTC) ]";
                }
                else
                {
                    log += " with NO additional filter/query for Google (all devices)";
                }
                if (!string.IsNullOrEmpty(forOrgUnit) && !includeChildrenOUs)
                {                  
                    _importRule.Logger.LogInformation(log, MqEventLog.EventLogLevel.VerboseDiagnosticLogging);
                }
                else
                {
                    log += ". Other filters might be applied after on the VIZOR side.";
                    _importRule.Logger.LogInformation(log, MqEventLog.EventLogLevel.VeryImportant);
                }                
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
            }
            return request;
        }

        /// <summary>
        /// Variant for full listings: 300 devices per page and no time or item term. When
        /// onlyActive is true, status:managed is appended after the rule filter, using the same
        /// space padding. OU trimming, sorting, logging and the failure result work as in
        /// GetDevicesRequest.
        /// </summary>
        public ChromeosdevicesResource.ListRequest GetAllDevicesRequest(string forOrgUnit, ProjectionEnum projection, bool includeChildrenOUs, bool onlyActive)
        {
            ChromeosdevicesResource.ListRequest request = null;
            try
            {
                request = _directoryService.Chromeosdevices.List(_importRule.TenantID);
                request.MaxResults = 300;
                if (!string.IsNullOrWhiteSpace(forOrgUnit))
                {
                    forOrgUnit = forOrgUnit.Trim(new char[] { '/' });
                    if (!string.IsNullOrWhiteSpace(forOrgUnit))
                    {
                        request.OrgUnitPath = forOrgUnit;
                        request.IncludeChildOrgunits = includeChildrenOUs;
                    }
                }
                request.OrderBy = OrderByEnum.SerialNumber;
                request.Projection = projection;
                request.SortOrder = SortOrderEnum.ASCENDING;
                string query = _importRule.Source_Filter_2;
                if (onlyActive)
                {
                    if (!string.IsNullOrEmpty(query))
                    {
                        query += "  ";
                    }
                    query += " status:managed ";
                }
                request.Query = query;

                var log = "\n" + DateTime.Now + ": Querying devices from Google";
                if (!string.IsNullOrEmpty(forOrgUnit))
                {
                    if (includeChildrenOUs)
                    {
                        log += ", inside the OU:'" + forOrgUnit + "' and all its children OUs,";
                    }
                    else
                    {
                        log = "\tOU:'" + forOrgUnit + "' (not including children OUs)";
                    }
                }
                else
                {
                    log += " from the root / and all children OUs,";
                }
                if (!string.IsNullOrEmpty(query))
                {
                    log += "\t\t[filter: '" + query + "'  (Times are UTC) ]";
                }
                else
                {
                    log += " with NO additional filter/query for Google (all devices)";
                }
                if (!string.IsNullOrEmpty(forOrgUnit) && !includeChildrenOUs)
                {                   
                    _importRule.Logger.LogInformation(log, MqEventLog.EventLogLevel.VerboseDiagnosticLogging);
                }
                else
                {
                    log += ". Other filters might be applied after on the VIZOR side.";
                    _importRule.Logger.LogInformation(log, MqEventLog.EventLogLevel.VeryImportant);
                }                
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
            }
            return request;
        }

        /// <summary>
        /// Counts devices in each OU listed in Source_Filter_1 by adding them into
        /// _importRule.TotalProcessed. That total is reset to zero first, so the result covers only
        /// this run. The rule's running total is read back as the return value; any exception is
        /// logged and zero is returned.
        /// </summary>
        public int CountDevices()
        {
            int totalDevices = 0;
            try
            {
                if(_importRule != null && _directoryService != null)
                {
                    var orgUnitsToExportAssets = new MultiChoiceValues(_importRule.Source_Filter_1);
                    _importRule.Logger.LogInformation("Counting the number of devices per Org Unit for tenant:" + _importRule.TenantID
                        + ". Number of OUs: " + orgUnitsToExportAssets.Values.Count, MqEventLog.EventLogLevel.VeryImportant);
                    // The log is committed as InProgress before counting and again after the total
                    // is read. CountDevicesInOU also commits after each OU.
                    _importRule.CommitLog(LogStatus.InProgress);
                    _importRule.TotalProcessed = 0;
                    foreach (var orgUnit in orgUnitsToExportAssets.Values)
                    {
                        CountDevicesInOU(_importRule, orgUnit, _directoryService);
                    }
                    _importRule.Logger.LogInformation("Finished counting devices per Org Unit", MqEventLog.EventLogLevel.VeryImportant);
                }
                else
                {
                    MqEventLog.LogInformation("The Google Directory Service is null", MqEventLog.EventLogLevel.VeryImportant);
                }
                totalDevices = _importRule.TotalProcessed;
                _importRule.CommitLog(LogStatus.InProgress);
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
            }
            return totalDevices;
        }

        /// <summary>
        /// Pages through a BASIC-projection list of the OU and its child OUs and adds up each
        /// page's device count; the devices themselves are not kept. Pages are fetched with Execute
        /// directly, so nothing is retried. A failure on any page skips the addition to
        /// importRule.TotalProcessed, so that OU adds nothing to the total.
        /// </summary>
        private void CountDevicesInOU(ImportRule importRule, string orgUnit, DirectoryService directoryService)
        {
            try
            {
                if (directoryService != null)
                {
                    var processProgress = new ProgressOfItemsProcessed();
                    processProgress.CurrentPage = 0;
                    processProgress.LastItemProcessed = "";
                    processProgress.PageSize = 100;
                    processProgress.TotalProcessed = 0;
                     var devicesListRequest = GetDevicesRequest(orgUnit, ProjectionEnum.BASIC);
                    ChromeOsDevices clientDevices = devicesListRequest.Execute();
                    IList<ChromeOsDevice> cDevices = clientDevices.Chromeosdevices;

                    // The loop ends when a response has no device list or no NextPageToken. The
                    // token is written into the same request object, so every page uses the same
                    // OU, projection and query.
                    while (cDevices != null)
                    {
                        processProgress.TotalProcessed += cDevices.Count;
                        if (!string.IsNullOrEmpty(clientDevices.NextPageToken))
                        {
                            devicesListRequest.PageToken = clientDevices.NextPageToken;
                            clientDevices = devicesListRequest.Execute();
                            cDevices = clientDevices.Chromeosdevices;
                        }
                        else
                        {
                            cDevices = null;
                        }
                    }
                    importRule.TotalProcessed += processProgress.TotalProcessed;
                    var log = "The number of devices in Org Unit :" + orgUnit + " is: " + processProgress.TotalProcessed;
                    importRule.Logger.LogInformation(log, MqEventLog.EventLogLevel.VeryImportant);
                    importRule.CommitLog(LogStatus.InProgress);

                }
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
            }
        }

        /// <summary>
        /// The retry decision rests on the message text alone: the lower-cased exception message
        /// must contain one of these phrases for server errors, rate limits or quota. Any error
        /// worded otherwise is not retried.
        /// </summary>
        private static bool ShouldRetryOnException(Exception e)
        {
            bool retry = false;
            var message = e.Message.ToLower();
            if (message.Contains("internalservererror") || message.Contains("userratelimitexceeded") || message.Contains("ratelimitexceeded") || message.Contains("request rate higher") || message.Contains("quotaexceeded"))
            {
                retry = true;
            }
            return retry;
        }

        /// <summary>
        /// Uses the default 20 attempts and the 2000 ms base wait.
        /// </summary>
        public static TResponse ExecuteRequest<TResponse>(DirectoryBaseServiceRequest<TResponse> request, ImportRule importRule, out bool doNotTryAgain)
        {
            return ExecuteRequest(request, DEFAULT_MAX_RETRIES, DEFAULT_INITIAL_WAIT, importRule, out doNotTryAgain);
        }

        /// <summary>
        /// Executes the request and retries only the errors that ShouldRetryOnException accepts,
        /// sleeping initialWaitBeforeRetry times the failure count between tries. It returns the
        /// response, or default (null for these response types) when an error is not retried or all
        /// maxRetries attempts fail. doNotTryAgain is set only for an expired or revoked token, so
        /// callers can tell that case from an ordinary failure. A maxRetries of zero or less sends
        /// nothing and returns default.
        /// </summary>
        public static TResponse ExecuteRequest<TResponse>(DirectoryBaseServiceRequest<TResponse> request, int maxRetries, int initialWaitBeforeRetry, ImportRule importRule, out bool doNotTryAgain)
        {
            int tryCount = 0;
            doNotTryAgain = false;
            TResponse response = default(TResponse);
            while (tryCount < maxRetries)
            {
                try
                {
                    // Every attempt, retries included, logs the method name and REST path at
                    // verbose level.
                    MqEventLog.LogInformation("Sending request to Google method:" + request.MethodName + ", Int ID:" + importRule.ID + ", " + VNString.JSON_Serialize(request.RestPath), MqEventLog.EventLogLevel.VerboseDiagnosticLogging);

                    response = request.Execute();
                    
                    break;
                }
                catch (Exception ex)
                {
                    if (ShouldRetryOnException(ex))
                    {
                        tryCount++;
                        // Blocks the calling thread. With a 2000 ms base the first retry waits 2
                        // seconds and the third waits 6 seconds. The sleep also happens after the
                        // last failed attempt, just before the loop ends.
                        Thread.Sleep(initialWaitBeforeRetry * tryCount);
                    }
                    else
                    {
                        MqEventLog.LogError(ex);
                        // An expired or revoked token does not recover by retrying. An
                        // administrator notification is sent, and the flag lets loops such as
                        // UpdateOUOfDevicesInGoogle_ModifiedSince stop sending more requests.
                        if (ex.Message.Contains("Token has been expired or revoked"))
                        {
                            SystemNotificationSender sysNotif = new SystemNotificationSender(importRule.Session);
                            sysNotif.Send("Google Token Expired", "Google Token Expired in the system:\n<Local Computer Info>\nPlease attend.");
                            doNotTryAgain = true;
                        }
                        break;
                    }
                }
            }
            return response;
        }

        /// <summary>
        /// Runs AssetSyncIsHealthy and sends a system notification containing its log when any
        /// enabled Google integration fails a check. The log is returned either way, including
        /// whatever was written before an exception.
        /// </summary>
        public static string CheckAssetSyncIsHealthy(MqCenCore.MqCensusSessionCore session)
        {
            var log = "";
            try
            {
                SystemNotificationSender sysNotif = new SystemNotificationSender(session);

                if (!AssetSyncIsHealthy(session, ref log))
                {
                    sysNotif.Send("Google Sync may need to be verified", "Please verify the synchronization of Google assets is functioning correctly in the computer:\n<Local Computer Info>" + log + "\nPlease attend.");
                }
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
            }
            return log;
        }

        // Checks that each enabled Google integration has run within the last MAX_INACTIVITY_DAYS days
        // and that at least 90% of its active assets were imported recently.
        private static bool AssetSyncIsHealthy(MqCenCore.MqCensusSessionCore session, ref string log)
        {
            // Results start as healthy and turn unhealthy on the first failed check. Later
            // integrations are still examined, so the log covers all of them.
            var isNotHealthy = false;
            log = "\nAnalyzing the Google integrations...\n";
            try
            {
                var assetsProj = session.Projects.Get(VNProject.ProjTemplate.AdvancedAssetsManagement);
                // Query accessibility context is switched off for the counts below and restored
                // after the loop.
                var oldValueAccessibilityContext = assetsProj.Records.QueryEngine.AddAccessibilityContext;
                assetsProj.Records.QueryEngine.AddAccessibilityContext = false;
                int[] importIDs = session.ConfigurationItems.GetGoogleIntegrationIDs();
                foreach(var googleImportID in importIDs)
                {
                    var impRule = ImportRuleCollection.Get(googleImportID, session);
                    if(impRule != null && impRule.Enabled)
                    {  
                        log += "\nIntegration ID: " + googleImportID + ".\nThe last time it ran was on " + impRule.ScheduledTask.LastRun;
                        // TimeSpan.Days counts whole days, so a last run 5 days and 23 hours ago
                        // still passes; only 6 full days or more fail. Only integrations that pass
                        // go on to the asset checks.
                        if ((DateTime.Now - impRule.ScheduledTask.LastRun).Days > MAX_INACTIVITY_DAYS)
                        {
                            log += "... NOT OK";
                            isNotHealthy = true;
                        }
                        else
                        {
                            log += "...OK";

                            // These totals come from the rule's record of its last run. They are
                            // logged, and the processed total feeds only the zero note below;
                            // neither changes the result.
                            int totalProcLastTime = impRule.DtsRecord.GetFieldValueL(ConfigurationItem.DtsFields.Total_Processed2);
                            log += "\nTotal processed last time (Configuration Item):" + totalProcLastTime;

                            int totalAddOrSync = impRule.DtsRecord.GetFieldValueL(ConfigurationItem.DtsFields.Total_Added2) + impRule.DtsRecord.GetFieldValueL(ConfigurationItem.DtsFields.Total_Synchronized2);
                            log += "\nTotal added or synchronized last time (Configuration Item):" + totalAddOrSync;

                            // The window starts at midnight today minus MAX_INACTIVITY_DAYS, so
                            // depending on the time of day it covers between five and almost six
                            // days.
                            var startingDate = DateTime.Today.AddDays(-MAX_INACTIVITY_DAYS);
                            int totalImported = impRule.CountImportedSince_Assets(assetsProj, startingDate);
                            log += "\nTotal imported in the assets project since " + MAX_INACTIVITY_DAYS + " days ago (" + DateTime.Today.AddDays(-MAX_INACTIVITY_DAYS) + "): " + totalImported;
                            
                            // The baseline for the ratio is the count of active assets owned by
                            // this integration.
                            var cond = new ConditionExpressionCollection();
                            cond.AndEquals(assetsProj.Fields.GetField(Asset.DtsFields.IntegrationSource), impRule.ID);
                            cond.AndEquals(assetsProj.Fields.GetField(Asset.DtsFields.State), (int)Asset.State.Active);
                            int totalActive = assetsProj.Records.GetCount(cond);
                            log += "\nTotal active in the assets project from this Google source:" + totalActive;
                            if (totalActive > 0)
                            {
                                // The division is done on integers before the double is formed.
                                // For example, 45 imported of 50 active gives 4500 / 50 = 90,
                                // which passes; 44 of 50 gives 88, which marks the sync unhealthy.
                                // More imported than active gives over 100 and passes. With no
                                // active assets the ratio is skipped entirely.
                                double percentage = Math.Abs(totalImported * 100 / totalActive);
                                if (percentage >= 90)
                                {
                                    log += "\nThe % of assets synchronized recently vs the total active is good (" + percentage + "%) ...OK";
                                }
                                else
                                {
                                    log += "\nThe % of assets synchronized recently vs the total active is NOT great (" + percentage + "%). Maybe this is Not OK unless these assets are retired in Google but not in VIZOR.";
                                    isNotHealthy = true;
                                }
                                // A zero in the last-run total is only noted; it never changes the
                                // result.
                                if (totalProcLastTime == 0)
                                {
                                    log += "\nTotal processed last time: 0 ??? ... Not necessarily a problem if they have not been updated.";
                                }
                            }
                        }
                    }
                    else if (impRule != null)
                    {
                        // Disabled integrations are listed in the log but never make the result
                        // unhealthy. An ID with no rule is skipped without any log entry.
                        log += "\nThe integration ID: " + googleImportID + " is not enabled and was last run on:" + impRule.ScheduledTask.LastRun;
                    }
                }
                MqEventLog.LogInformation(log, MqEventLog.EventLogLevel.VerboseDiagnosticLogging);
                assetsProj.Records.QueryEngine.AddAccessibilityContext = oldValueAccessibilityContext;
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
            }
            return !isNotHealthy;
        }

        /// <summary>
        /// Sends an update whose User body sets only Suspended, using the account's ExternalID as
        /// the Google user key. Returns true only when that call returns without throwing. An
        /// account with a blank ExternalID is left alone and false is returned.
        /// </summary>
        public bool SuspendUser(UserAccount user)
        {
            bool updated = false;
            try
            {
                if (!string.IsNullOrWhiteSpace(user.ExternalID))
                {
                    var userToUpload = new User();
                    userToUpload.Suspended = true;
                    _directoryService.Users.Update(userToUpload, user.ExternalID).Execute();
                    updated = true;
                    MqEventLog.LogInformation("Google user with ID=" + user.ExternalID + " was suspended, VZ user: " + user.ID);
                }
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
            }
            return updated;
        }

        /// <summary>
        /// Points _importRule.Organization at the local organization whose external ID equals the
        /// tenant ID. When none exists, LinkToOrganization creates or links one. Nothing happens
        /// without a service or a tenant ID.
        /// </summary>
        public void LoadOrganization()
        {
            try
            {
                if (_directoryService != null && !string.IsNullOrEmpty(_importRule.TenantID))
                {
                    // LinkToOrganization stores the tenant ID as the organization's external ID,
                    // so later calls find it here directly.
                    var org = _session.Organizations.FindWithExternalID(_importRule.TenantID);
                    if (org == null)
                    {
                        LinkToOrganization(_directoryService, _importRule);
                    }
                    else if(_importRule.Organization == null || _importRule.Organization.ID != org.ID)
                    {
                        _importRule.Organization = org;
                    }
                    MqEventLog.LogInformation("Using organization:" + _importRule.Organization.ID + " for Google tenant " + _importRule.TenantID, MqEventLog.EventLogLevel.VerboseDiagnosticLogging);

                }
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
            }
        }

        /// <summary>
        /// Builds organization data from the Google customer, falling back to the first listed
        /// domain when the customer has none. It then either adds the tenant ID to an existing
        /// organization that owns that domain or creates a new organization. Either way the result
        /// goes into importRule.Organization. If no domain can be found, nothing is linked.
        /// </summary>
        private void LinkToOrganization(DirectoryService directoryService, ImportRule importRule)
        {
            try
            {
                var org = GetOrganizationFromGoogleCustomer(directoryService, importRule.TenantID);
                if (string.IsNullOrWhiteSpace(org.Email))
                {
                    SetOrganizationDomainFromGoogleDomains(directoryService, org, importRule.TenantID);
                }
                if (!string.IsNullOrEmpty(org.Email))
                {
                    // A bare domain is turned into a mailbox so it can be matched as a member
                    // email: a domain d becomes info@d.
                    if (!org.Email.Contains("@"))
                    {
                        org.Email = "info@" + org.Email;
                    }
                    // Looking the organization up by domain reuses one that already owns the
                    // domain rather than creating a second one.
                    var orgFromDomain = _session.Organizations.FindFromMemberEmail(org.Email);

                    if (orgFromDomain != null)
                    {
                        //Update Org
                        MqEventLog.LogWarning("The organization :" + orgFromDomain.Name + " is already using the email domain " + org.Email
                            + " but not using the external customer id (Tenant): " + importRule.TenantID + "\nUpdating the organization to have the external id for faster lookup.", MqEventLog.EventLogLevel.VeryImportant);
                        // Only the ExternalID value is added to the save set, so that later
                        // LoadOrganization calls find this organization directly by tenant ID.
                        var updValues = orgFromDomain.DtsRec.FieldValuesToSave();
                        updValues.Add(UserAccount.DtsFields.ExternalID, importRule.TenantID, "");
                        orgFromDomain.DtsRec.Update(updValues);
                        importRule.Organization = orgFromDomain;
                    }
                    else
                    {
                        //Create Org
                        MqEventLog.LogInformation("Creating a new org, since none found using the domain:" + org.Email, MqEventLog.EventLogLevel.VerboseDiagnosticLogging);
                        // The new organization gets the collected name, domain email, external ID
                        // and optional country location, and its ID is wrapped in an
                        // OrganizationAccount.
                        var orgID = _session.Organizations.Create(org);
                        importRule.Organization = new OrganizationAccount(_session, orgID);
                    }
                }
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
            }
        }

        /// <summary>
        /// Reads the Google customer record. The customer domain becomes Email; the postal
        /// organization name becomes Name, with 'Organization: ' plus the domain as a fallback. The
        /// country code is mapped to a local location through its country name. Any exception, such
        /// as one from a customer with no postal address, is logged and the partly filled object is
        /// still returned, which is why the caller checks Email.
        /// </summary>
        private UserAccountBase GetOrganizationFromGoogleCustomer(DirectoryService directoryService, string customerID)
        {
            var org = new UserAccountBase();
            try
            {
                Customer customer = directoryService.Customers.Get(customerID).Execute();
                org.Email = customer.CustomerDomain;
                org.ExternalID = customerID;
                org.Name = customer.PostalAddress.OrganizationName;
                if (string.IsNullOrEmpty(org.Name))
                {
                    org.Name = "Organization: " + org.Email;
                }

                var countryName = VNLocationCollection.GetCountryName(customer.PostalAddress.CountryCode);
                if (!string.IsNullOrEmpty(countryName))
                {
                    var locCountry = _session.Locations.GetByShortName(countryName);
                    if (locCountry != null)
                    {
                        org.LocationID = locCountry.ID;
                    }
                }

                MqEventLog.LogInformation("Customer domain from customers is:" + org.Email + "\nExternal ID: " + org.ExternalID
                    + "\nOrg name: " + org.Name + "\nCountry:" + countryName, MqEventLog.EventLogLevel.VeryImportant);
            }
            catch (Exception ex)
            {
                MqEventLog.LogError("Error using Google customer entity. Error:" + ex);
            }
            return org;
        }

        /// <summary>
        /// Takes the first domain listed for the customer. An empty list or a failed call is logged
        /// and leaves org.Email as it was.
        /// </summary>
        private void SetOrganizationDomainFromGoogleDomains(DirectoryService directoryService, UserAccountBase org, string customerID)
        {
            try
            {
                Domains2 domains = directoryService.Domains.List(customerID).Execute();
                org.Email = domains.Domains[0].DomainName;
                MqEventLog.LogInformation("Customer domain from domains:" + org.Email, MqEventLog.EventLogLevel.VeryImportant);
            }
            catch (Exception ex)
            {
                MqEventLog.LogError("Error using Google domains:" + ex);
            }
        }

        /// <summary>
        /// Looks up an org unit by its path with the slashes trimmed and returns Google's
        /// OrgUnitId. On failure the trimmed path itself is returned instead of an ID.
        /// </summary>
        public string GetOUID(string ouName)
        {
            try
            {
                ouName = ouName.Trim(new char[] { '/' });
                var ou = _directoryService.Orgunits.Get(_importRule.TenantID, ouName).Execute();
                _importRule.Logger.LogInformation("OrgUnit details:" + VNString.JSON_Serialize(ou), MqEventLog.EventLogLevel.VeryImportant);
                return ou.OrgUnitId;
            }
            catch(Exception ex)
            {
                MqEventLog.LogError(ex);
            }
            return ouName;
        }

        /// <summary>
        /// Lists the org units under the path with type All and returns their paths. Returns null
        /// when Google returns no units or the call fails. The result is a deferred Select over the
        /// list already fetched, so enumerating it makes no further Google calls.
        /// </summary>
        public IEnumerable<string> GetAllOUChildren(string ouName)
        {
            IEnumerable<string> ouPaths = null;
            try
            {
                ouName = ouName.Trim(new char[] { '/' });
                var childrenRequest = _directoryService.Orgunits.List(_importRule.TenantID);
                childrenRequest.Type = OrgunitsResource.ListRequest.TypeEnum.All;
                childrenRequest.OrgUnitPath = ouName;
                IList<OrgUnit> children = childrenRequest.Execute().OrganizationUnits;
                int countAll = 0;
                if (children != null)
                {
                    ouPaths = children.Select(x => x.OrgUnitPath);
                    countAll = ouPaths.Count();
                }
                _importRule.Logger.LogInformation("OrgUnit [" + ouName + "] has a total of " + countAll + " child OUs.",
                    MqEventLog.EventLogLevel.VerboseDiagnosticLogging);
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
            }
            return ouPaths;
        }

        /// <summary>
        /// Finds one device by exact serial number. The call goes through ExecuteRequest, so quota
        /// and server errors are retried. Returns null for an empty serial, no exact match, a
        /// failed call or an expired token; only the token case sets doNotTryAgain.
        /// </summary>
        public ChromeOsDevice GetDeviceDetailsFromGoogle(string sn, out bool doNotTryAgain)
        {
            ChromeOsDevice device = null;
            doNotTryAgain = false;
            try
            {
                if (!string.IsNullOrEmpty(sn))
                {
                    // https://developers.google.com/admin-sdk/directory/v1/guides/search-chrome-devices#search-by-multi-valued-property-sn
                    ChromeosdevicesResource.ListRequest request = _directoryService.Chromeosdevices.List(_importRule.TenantID) ;
                    request.OrderBy = OrderByEnum.SerialNumber;
                    request.Projection = ProjectionEnum.FULL;
                    request.SortOrder = SortOrderEnum.ASCENDING;
                    request.Query = "id:" + sn; //'2' matches 12345678 and 12345679  https://support.google.com/chrome/a/answer/1698333#DeviceDirectorySearch
                    ChromeOsDevices clientDevices = ExecuteRequest(request, _importRule, out doNotTryAgain);
                    int count = 0;
                    if (clientDevices != null && clientDevices.Chromeosdevices != null && !doNotTryAgain)
                    {
                        count = clientDevices.Chromeosdevices.Count;
                    }
                    if (count > 0)
                    {
                        // The search matches a part of the serial number; only the device with the
                        // whole serial number is the one asked for.
                        device = clientDevices.Chromeosdevices.FirstOrDefault(d => string.Equals(d.SerialNumber, sn, StringComparison.OrdinalIgnoreCase));
                    }
                }
            }
            catch(Exception ex)
            {
                MqEventLog.LogError(ex);
            }
            return device;
        }

        /// <summary>
        /// Walks every device in the tenant, 100 per page. For each device that has a matching
        /// local asset, it moves the Google device to the asset's OU when the two differ and the
        /// asset is allowed to update Google. Pages are fetched without retry.
        /// </summary>
        public void UpdateOUOfDevicesInGoogle()
        {
            try
            {
                if (_directoryService != null)
                {
                    MqEventLog.LogInformation("Getting list for Directory Name:" + _directoryService.Name, MqEventLog.EventLogLevel.VerboseDiagnosticLogging);
                    var processProgress = new ProgressOfItemsProcessed();
                    processProgress.CurrentPage = 0;
                    processProgress.LastItemProcessed = "";
                    processProgress.PageSize = 100;
                    processProgress.TotalProcessed = 0;

                    // Default request: the whole tenant, FULL projection, child OUs included and
                    // fresh parameters.
                    var chromeDevicesListRequest = GetDevicesRequest();
                    ChromeOsDevices clientDevices = chromeDevicesListRequest.Execute();
                    if (clientDevices != null)
                    {
                        while (clientDevices != null && clientDevices.Chromeosdevices != null)
                        {
                            processProgress.CurrentPage++;

                            UpdateOUOfDevicesInGoogle(clientDevices.Chromeosdevices, processProgress);
                            processProgress.OnPageComplete("Update OU Of Devices In Google", _importRule);

                            if (!string.IsNullOrEmpty(clientDevices.NextPageToken))
                            {
                                // MaxToProcess is checked only between pages, so a run can go over
                                // it by up to one page. With a limit of 150, page one brings the
                                // total to 100, page two is still fetched, and the run stops at
                                // 200. A limit of zero means no limit.
                                if (processProgress.TotalProcessed < _importRule.MaxToProcess
                                    || _importRule.MaxToProcess == 0)
                                {
                                    chromeDevicesListRequest.PageToken = clientDevices.NextPageToken;
                                    clientDevices = chromeDevicesListRequest.Execute();
                                    continue;
                                }
                            }
                            // Reached both when the limit stops the walk and when there are no
                            // more pages. Either way, setting clientDevices to null ends the loop.
                            MqEventLog.LogInformation("Limit of " + _importRule.MaxToProcess + " items to process. 0 means no limit.", MqEventLog.EventLogLevel.VeryImportant);
                            clientDevices = null;
                        }
                    }
                    MqEventLog.LogInformation("Finished for Tenant:" + _importRule.TenantID + ", total items processed: " + processProgress.TotalProcessed, MqEventLog.EventLogLevel.VerboseDiagnosticLogging);
                }
                else
                {
                    MqEventLog.LogInformation("The Google Directory Service is null", MqEventLog.EventLogLevel.VeryImportant);
                }
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
            }
        }

        /// <summary>
        /// Matches each device to an asset by the Google DeviceId stored as the asset's external
        /// ID, not by serial number. Devices with no asset are still counted in the progress. A
        /// failure on one device is caught inside UpdateOUDeviceInGoogle, so the rest of the page
        /// continues.
        /// </summary>
        private void UpdateOUOfDevicesInGoogle(IList<ChromeOsDevice> chromeDevicesPage, ProgressOfItemsProcessed processProgress)
        {
            try
            {
                var assetProject = _session.Projects.Get(VNProject.ProjTemplate.AdvancedAssetsManagement);
                foreach (ChromeOsDevice device in chromeDevicesPage)
                {
                    var deviceUniqueID = device.SerialNumber;
                    var assetRec = assetProject.Records.GetRecordWithExternalID(device.DeviceId);
                    
                    UpdateOUDeviceInGoogle(device, assetRec);

                    processProgress.LastItemProcessed = deviceUniqueID;
                    processProgress.TotalProcessed += 1;
                }
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
            }
        }

        /// <summary>
        /// Compares the Google OU with the asset's Organizational_Unit using DtsField_Text.Equal.
        /// When they differ, the local value is pushed to Google, so for devices the local record
        /// decides the OU. Nothing happens when assetRec is null. ExternalID is set from
        /// device.DeviceId so the move uses the ID of the device just read from Google, however the
        /// record was found.
        /// </summary>
        private void UpdateOUDeviceInGoogle(ChromeOsDevice device, DtsRecord assetRec)
        {
            try
            {
                var deviceOU = device.OrgUnitPath;
                if (assetRec != null)
                {
                    var vzOU = assetRec.GetFieldValueS(Asset.DtsFields.Organizational_Unit);
                    if (!DtsField_Text.Equal(deviceOU, vzOU))
                    {
                        MqEventLog.LogInformation("Asset ID:" + assetRec.ID + " has an OU in VZ:\n" + vzOU + " but the OU in Google is:\n" + deviceOU,
                            MqEventLog.EventLogLevel.VerboseDiagnosticPackageLevel);
                        var asset = new Asset(assetRec);
                        asset.ExternalID = device.DeviceId;
                        UpdateOUOfDeviceInGoogleIfAllowed(asset, vzOU);
                    }
                    else
                    {
                        MqEventLog.LogInformation("Asset ID:" + assetRec.ID + " has an OU in VZ:\n" + vzOU + " and it is in sync with the OU in Google.",
                            MqEventLog.EventLogLevel.VerboseDiagnosticLogging);
                    }
                }
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
            }
        }

        /// <summary>
        /// Moves the device only when the asset record is inside the
        /// ASSETS_ALLOWED_TO_UPDATE_GOOGLE query; otherwise it returns false without calling
        /// Google.
        /// </summary>
        public bool UpdateOUOfDeviceInGoogleIfAllowed(Asset asset, string newOU)
        {
            bool updated = false;
            var assetQuery = asset.DtsRecAsset.Project.Queries.Get(Query.ASSETS_ALLOWED_TO_UPDATE_GOOGLE);
            if (asset.DtsRecAsset.InQuery(assetQuery))
            {
                var deviceID = asset.ExternalID;
                updated = UpdateOUOfDeviceInGoogle(deviceID, newOU);
            }
            return updated;
        }

        /// <summary>
        /// Sends a move request for this single device to newOU in the tenant, with no retry. The
        /// Execute result is a string: empty means success, and any other text is logged as the
        /// error and false is returned. Nothing is sent when there is no import rule.
        /// </summary>
        public bool UpdateOUOfDeviceInGoogle(string deviceID, string newOU)
        {
            bool updated = false;
            MqEventLog.LogInformation("Moving Google device:" + deviceID + " to OU:" + newOU, MqEventLog.EventLogLevel.VeryImportant);
            try
            {
                if (_importRule != null)
                {
                    ChromeOsMoveDevicesToOu moveReq = new ChromeOsMoveDevicesToOu();
                    moveReq.DeviceIds = new String[] { deviceID };
                    var result = _directoryService.Chromeosdevices.MoveDevicesToOu(moveReq, _importRule.TenantID, newOU).Execute();
                    if (string.IsNullOrEmpty(result))
                    {
                        updated = true;
                    }
                    else
                    {
                        MqEventLog.LogError("Error: " + result);
                    }
                }
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
            }
            return updated;
        }

        /// <summary>
        /// Selects this integration's assets updated at or after modifiedSinceTS that also match
        /// the allowed-to-update query. Each asset's device is found in Google by serial number,
        /// and its OU is pushed when it differs. An expired token ends the loop.
        /// </summary>
        public void UpdateOUOfDevicesInGoogle_ModifiedSince(DateTime modifiedSinceTS)
        {
            try
            {
                var assetProject = _session.Projects.Get(VNProject.ProjTemplate.AdvancedAssetsManagement);
                var cond = new ConditionExpressionCollection();
                cond.AndEquals(assetProject.Fields.GetField(Asset.DtsFields.IntegrationSource), _importRule.ID);
                cond.AndGTE(assetProject.Fields.GetField(Asset.DtsFields.UpdatedDate), modifiedSinceTS);
                // The stored query's conditions are cloned before they are appended in
                // parentheses, so the saved query object is not changed and its conditions stay
                // grouped apart from the two added above.
                var condAllowUpdateOU = assetProject.Queries.Get(Query.ASSETS_ALLOWED_TO_UPDATE_GOOGLE).ConditionExpressions.Clone();
                cond.AppendWithParentheses(condAllowUpdateOU);
                int recsModified = 0;
                var recsToModify = assetProject.Records.GetRecords(cond, 0, false);
                if(recsToModify != null && recsToModify.Count > 0)
                {
                    recsModified = recsToModify.Count;
                }
                MqEventLog.LogInformation("Starting to update the OU of devices in Google for assets modified since " + modifiedSinceTS + ". Number of assets to check:"
                    + recsModified, MqEventLog.EventLogLevel.VeryImportant);
                if (recsModified > 0)
                {
                    foreach (var assetRec in recsToModify)
                    {
                        // One Google search is made per asset. An asset with an empty serial
                        // number yields no device and is skipped.
                        var device = GetDeviceDetailsFromGoogle(assetRec.GetFieldValueS(Asset.DtsFields.SerialNumber), out bool doNotTryAgain);
                        if (device != null)
                        {
                            UpdateOUDeviceInGoogle(device, assetRec);
                        }
                        if (doNotTryAgain)
                        {
                            break;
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
        /// For each asset ID: when the rule has no LostOU, the Google device is disabled through a
        /// new GoogleActionExecuter. Otherwise only the local Organizational_Unit field is set to
        /// LostOU and no Google call is made. Returns true if at least one asset was handled.
        /// Missing records are skipped, and one failed disable does not stop the other IDs.
        /// </summary>
        public bool OnLostDevices(int[] assetIDs)
        {
            bool processed = false;
            try
            {
                MqEventLog.LogInformation("For assset id:" + string.Join(",", assetIDs), MqEventLog.EventLogLevel.VeryImportant);
                if (assetIDs != null && assetIDs.Count() > 0)
                {
                    var assetProject = _session.Projects.Get(VNProject.ProjTemplate.AdvancedAssetsManagement);
                    foreach (var id in assetIDs)
                    {
                        var assetRec = assetProject.Records.GetRecord(id, false);
                        if (assetRec != null)
                        {
                            var ou = _importRule.LostOU;
                            // Only the ExternalID field is loaded into the AssetBase passed to the
                            // executer.
                            AssetBase asset = new AssetBase(assetRec, Asset.DtsFields.ExternalID);
                            if (string.IsNullOrEmpty(ou))
                            {
                                MqEventLog.LogInformation("Disabling device:" + asset.ExternalID, MqEventLog.EventLogLevel.VeryImportant);
                                var gActionExec = new GoogleActionExecuter(this, _session);
                                var fieldValuesToSave = assetProject.FieldValuesToSave();
                                if (gActionExec.Execute(asset, Asset.Action.Disable, fieldValuesToSave))
                                {
                                    processed = true;
                                }
                            }
                            else
                            {
                                assetRec.UpdateField(Asset.DtsFields.Organizational_Unit, ou);
                                processed = true;
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
            }
            return processed;
        }


        /// <summary>
        /// Syncs one asset by running SyncDevices with ImportItemOnly set to its trimmed serial
        /// number. That value becomes an id: search in GetDevicesRequest and also makes SyncDevices
        /// skip the OU sync. A blank serial on the passed asset is first filled in from the stored
        /// asset record.
        /// </summary>
        public void SyncDevice(AssetBase asset)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(asset.SerialNumber.Trim()))
                {
                    var assetProj = _session.Projects.Get(VNProject.ProjTemplate.AdvancedAssetsManagement);
                    Asset assetTemp = new Asset(assetProj, asset.ID);
                    asset.SerialNumber = assetTemp.SerialNumber;
                }
                _importRule.Logger.LogInformation("Synchronizing with Google: asset " + asset.ID + " with SN:" + asset.SerialNumber);
                var param = new ImportProcessParameters();
                param.ImportFromTS = DateTime.MinValue;
                param.ImportItemOnly = asset.SerialNumber.Trim();
                SyncDevices(param);
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
            }
        }

        /// <summary>
        /// Full runs, meaning no ImportItemOnly, refresh the OU choice list before importing;
        /// single-item runs skip that step. Continuation is switched off on the caller's parameters
        /// before GoogleAssetImporter runs, and FinalizeImport follows the import. Nothing runs
        /// without an import rule.
        /// </summary>
        public void SyncDevices(ImportProcessParameters parameters)
        {
            try
            {
                MqEventLog.LogInformation("Starting to sync devices with Google.", MqEventLog.EventLogLevel.VerboseDiagnosticLogging);

                if (_importRule != null)
                {
                    if (parameters != null && string.IsNullOrEmpty(parameters.ImportItemOnly))
                    {
                        SyncOUs();
                    }

                    var importer = new GoogleAssetImporter(_directoryService, _session, _importRule);
                    parameters.UseImportContinuation = false;
                    importer.Import(parameters);
                    _importRule.FinalizeImport();
                }
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
            }
        }

        /// <summary>
        /// Collects the IDs of assets with status Lost that were updated at or after the given time
        /// and match the allowed query, then hands them to OnLostDevices. Unlike the other
        /// selections in this class, it has no condition on the integration source.
        /// </summary>
        public bool OnLostAllDevices(DateTime onlyIfModifiedSince)
        {
            bool processed = false;
            try
            {
                MqEventLog.LogInformation("Processing all the assets that are in status Lost, modified since:" + onlyIfModifiedSince, MqEventLog.EventLogLevel.VeryImportant);
                var assetProject = _session.Projects.Get(VNProject.ProjTemplate.AdvancedAssetsManagement);
                var cond = new ConditionExpressionCollection();
                cond.AndEquals(assetProject.Fields.GetField(Asset.DtsFields.Status), (int)Asset.AssetStatus.Lost);
                cond.AndGTE(assetProject.Fields.GetField(Asset.DtsFields.UpdatedDate), onlyIfModifiedSince);
                var condAllowUpdateOU = assetProject.Queries.Get(Query.ASSETS_ALLOWED_TO_UPDATE_GOOGLE).ConditionExpressions.Clone();
                cond.AppendWithParentheses(condAllowUpdateOU);
                var ids = assetProject.Records.GetIDs(cond, 0);
                processed = OnLostDevices(ids);
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
            }
            return processed;
        }

        /// <summary>
        /// Fetches all org units of the tenant in one call and makes each path a choice of the
        /// asset Organizational_Unit field. New paths are added to the database, and existing ones
        /// get their imported timestamp refreshed. Paths that no longer exist in Google stay in the
        /// list.
        /// </summary>
        public void SyncOUs()
        {
            try
            {
                _importRule.Logger.LogInformation("Starting to synchronize OUs for tenant ID:" + _importRule.TenantID + " at " + DateTime.Now, MqEventLog.EventLogLevel.VerboseDiagnosticLogging);
                var ousListRequest = _directoryService.Orgunits.List(_importRule.TenantID);
                ousListRequest.Type = OrgunitsResource.ListRequest.TypeEnum.All;
                var orgsUnitsRetrieved = ousListRequest.Execute();
                IList<OrgUnit> ous = orgsUnitsRetrieved.OrganizationUnits;
                var ouChoices = _session.Projects.Get(VNProject.ProjTemplate.AdvancedAssetsManagement).Fields.GetField(Asset.DtsFields.Organizational_Unit).ChoiceValues;
                foreach (OrgUnit ou in ous)
                {
                    var ouPath = ou.OrgUnitPath;
                    var choice = ouChoices.GetChoice(ouPath);
                    if (choice == null)
                    {
                        ouChoices.AddChoiceToDB(ouPath);
                    }
                    else
                    {
                        choice.SetImportedTS(ouChoices);
                    }
                }
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
            }
        }

        /// <summary>
        /// Runs GoogleAssetImporter reconciliation over existing assets, linking them with Google
        /// and adding any that are missing, without a detailed report.
        /// </summary>
        public void ReconcileGoogleDevicesWithVZAssets()
        {
            try
            {
                var reconciler = new GoogleAssetImporter(_directoryService, _session, _importRule);
                var reconciliationParams = new GoogleAssetImporter.ReconciliationParams();
                reconciliationParams.ReconcileExistingAssets = true;
                reconciliationParams.LinkAssetWithGoogle = true;
                reconciliationParams.ReportDetails = false;
                reconciler.ReconcileAndAddIfMissing(reconciliationParams);
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
            }
        }

        /// <summary>
        /// Pushes local asset fields (location, allocation, tag, notes, primary and console users,
        /// serial, external ID) to the Google device. When onlyUpdateIfGoogleValueEmpty is set, the
        /// current device is fetched first so GoogleDevice can compare with what Google holds;
        /// otherwise GoogleDevice starts with no device. The update is sent only when
        /// LoadFromAsset_ToUpdateInGoogle returns true, and the method returns true only when
        /// Google sends back the updated device.
        /// </summary>
        public bool UpdateDeviceInGoogle(DtsRecord assetRec, bool onlyUpdateIfGoogleValueEmpty, bool checkAssetIsInAllowedQuery)
        {
            bool updated = false;
            try
            {
                if (assetRec != null)
                {
                    var asset = new AssetBase(assetRec, Asset.DtsFields.Location, Asset.DtsFields.Allocated_To_Person, Asset.DtsFields.AssetTag, Asset.DtsFields.Notes,
                        Asset.DtsFields.Primary_User, Asset.DtsFields.Top_Console_User, Asset.DtsFields.SerialNumber, Asset.DtsFields.ExternalID);
                    MqEventLog.LogInformation("Device with Google id:" + asset.ExternalID, MqEventLog.EventLogLevel.VerboseDiagnosticLogging);
                    var okToUpdate = true;
                    if (checkAssetIsInAllowedQuery)
                    {
                        // The query test can be skipped by callers whose record selection already
                        // includes the allowed query.
                        var assetQueryAllowUpdates = assetRec.Project.Queries.Get(Query.ASSETS_ALLOWED_TO_UPDATE_GOOGLE);
                        okToUpdate = assetRec.InQuery(assetQueryAllowUpdates);
                    }
                    if (okToUpdate)
                    {
                        if (string.IsNullOrEmpty(asset.SerialNumber))
                        {
                            asset.SerialNumber = assetRec.GetFieldValueS(Asset.DtsFields.SerialNumber);
                        }
                        ChromeOsDevice device = null;
                        bool doNotTryAgain = false;
                        if (onlyUpdateIfGoogleValueEmpty)
                        {
                            device = GetDeviceDetailsFromGoogle(asset.SerialNumber, out doNotTryAgain);
                        }
                        // An expired token found during the fetch stops the method before any
                        // update is tried.
                        if (!doNotTryAgain)
                        { 
                            var googleDevice = new GoogleDevice(device, _importRule, _session);
                            if (googleDevice.LoadFromAsset_ToUpdateInGoogle(asset, true, onlyUpdateIfGoogleValueEmpty))
                            {
                                // The update is keyed by the device ID held in googleDevice.Device
                                // and is not retried. A null response is logged as an error rather
                                // than thrown.
                                device = _directoryService.Chromeosdevices.Update(googleDevice.Device, _importRule.TenantID, googleDevice.Device.DeviceId).Execute();
                                if (device != null)
                                {
                                    updated = true;
                                    MqEventLog.LogWarning("Updated Device with Google id:" + asset.ExternalID, MqEventLog.EventLogLevel.VerboseDiagnosticLogging);
                                }
                                else
                                {
                                    MqEventLog.LogError("Could not update Device with Google id:" + asset.ExternalID);
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
            }
            return updated;
        }

        /// <summary>
        /// Runs only when the rule's SyncCustomFields setting is ISYNC. The allowed query is
        /// already part of the condition, so each record is passed with checkAssetIsInAllowedQuery
        /// set to false, which avoids a second query test per record. UpdateDeviceInGoogle catches
        /// its own errors, so one failing record does not stop the others.
        /// </summary>
        public void UpdateDevicesInGoogle(bool onlyUpdateIfGoogleValueEmpty, DateTime onlyIfUpdateSince)
        {
            try
            {               
                var assetProject = _session.Projects.Get(VNProject.ProjTemplate.AdvancedAssetsManagement);
                if (MqCenUtils.IfNullL(_importRule.DtsRecord.GetFieldValue(ConfigurationItem.DtsFields.SyncCustomFields.ID)) == (int)ConfigurationItem.SyncCustomField.Mode.ISYNC)
                {
                    // Extra conditions are added to a clone, which leaves the stored allowed query
                    // unchanged.
                    var cond = assetProject.Queries.Get(Query.ASSETS_ALLOWED_TO_UPDATE_GOOGLE).ConditionExpressions.Clone();
                    cond.AndEquals(assetProject.Fields.GetField(Asset.DtsFields.IntegrationSource), _importRule.ID);
                    cond.AndGTE(assetProject.Fields.GetField(Asset.DtsFields.UpdatedDate), onlyIfUpdateSince);
                    var assetRecords = new DtsRecordEnumerator(assetProject, cond);
                    foreach (DtsRecord assetRec in assetRecords)
                    {
                        UpdateDeviceInGoogle(assetRec, onlyUpdateIfGoogleValueEmpty, false);
                    }
                }
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
            }
        }

        /// <summary>
        /// Returns display JSON for the users whose email matches, one block per user separated by
        /// a blank line. Only the first page is read, and any error leaves the string empty or
        /// partial.
        /// </summary>
        public string GetUserDetailsFromGoogle(string emailPartialMatch)
        {
            var log = "";
            try
            {
                //https://developers.google.com/admin-sdk/directory/v1/guides/search-users
                MqEventLog.LogInformation("Getting user with email: " + emailPartialMatch + " from the integrationID ID:" + _importRule.ID, MqEventLog.EventLogLevel.VerboseDiagnosticLogging);
                var parameters = new ImportProcessParameters();
                parameters.ImportItemOnly = emailPartialMatch;
                var request = GetUsersRequest("", parameters, UsersResource.ListRequest.ProjectionEnum.Full);
                bool hasErr = false;
                var users = ExecuteRequest(request, _importRule, out hasErr);
                if (users != null && !hasErr)
                {
                    foreach (Google.Apis.Admin.Directory.directory_v1.Data.User user in users.UsersValue)
                    {
                        log += VNString.JSON_Serialize_ForDisplay(user) + "\n\n";
                    }
                }
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
            }
            return log;
        }

        /// <summary>
        /// Builds a users list request for the tenant without executing it: admin view, 100 per
        /// page, ordered by email. The query is the rule's Filter, then isArchived=false, then an
        /// optional orgUnitPath term and an optional email term.
        /// </summary>
        private UsersResource.ListRequest GetUsersRequest(string forOrgUnit, ImportProcessParameters parameters, UsersResource.ListRequest.ProjectionEnum projection)
        {
            UsersResource.ListRequest request = null;
            string diagnosticLog = DateTime.Now + ": Querying users from the Google tenant:" + _importRule.TenantID;
            try
            {
                // https://developers.google.com/admin-sdk/directory/reference/rest/v1/users/list#UsersResource.ListRequest
                request = _directoryService.Users.List();
                request.ViewType = UsersResource.ListRequest.ViewTypeEnum.AdminView;
                request.Customer = _importRule.TenantID;
                request.MaxResults = 100;
                request.OrderBy = UsersResource.ListRequest.OrderByEnum.Email;
                request.Projection = projection;

                string query = _importRule.DtsRecord.GetFieldValueS(ConfigurationItem.DtsFields.Filter);
                if (!string.IsNullOrEmpty(query))
                {
                    query += " ";
                }
                // isArchived=false is always present, so every query built here leaves out
                // archived users.
                query += "isArchived=false"; // https://developers.google.com/admin-sdk/directory/v1/guides/search-users#all-users-list
                if (!string.IsNullOrWhiteSpace(forOrgUnit))
                {
                    // Only trailing slashes are removed, so the leading slash stays: '/Staff/'
                    // becomes '/Staff' before SurroundSingleQuote is applied.
                    forOrgUnit = forOrgUnit.TrimEnd(new char[] { '/' });
                    query += " orgUnitPath=" + VNString.SurroundSingleQuote(forOrgUnit);
                }
                if (!string.IsNullOrEmpty(parameters.ImportItemOnly))
                {
                    // The email term is appended without quoting, using the value exactly as the
                    // caller passed it.
                    query += " email=" + parameters.ImportItemOnly;
                }                
                request.Query = query;
                diagnosticLog += ", With the query for Google: '" + query + "'  (Times are UTC). Other filters might be applied after on the VIZOR side.";
                _importRule.Logger.LogInformation(diagnosticLog, MqEventLog.EventLogLevel.VeryImportant);
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
            }
            return request;
        }

        /// <summary>
        /// Pages through the users of the OU and returns one 'email,OU path' line per user, such as
        /// 'user@domain,/Staff'. When reconcileUpdateVZ is true, each user is also reconciled with
        /// the local accounts as it is read. Pages go through ExecuteRequest, so quota errors are
        /// retried. A failed page ends the loop and keeps the lines gathered so far.
        /// </summary>
        public string GetUsersInOUandChildOUs(string ou, bool reconcileUpdateVZ, bool full = false)
        {
            var users = "";
            try
            {
                MqEventLog.LogInformation("Getting users in OU: " + ou + " from the integrationID ID:" + _importRule.ID, MqEventLog.EventLogLevel.VerboseDiagnosticLogging);
                var parameters = new ImportProcessParameters();
                var projection = UsersResource.ListRequest.ProjectionEnum.Basic;
                if (full)
                {
                    projection = UsersResource.ListRequest.ProjectionEnum.Full;
                }
                var request = GetUsersRequest(ou, parameters, projection);
                bool hasErr = false;
                var gUsers = ExecuteRequest(request, _importRule, out hasErr);
                int page = 1;
                while (gUsers != null && !hasErr)
                { 
                    foreach (Google.Apis.Admin.Directory.directory_v1.Data.User user in gUsers.UsersValue)
                    {
                        users += user.PrimaryEmail + "," + user.OrgUnitPath + Environment.NewLine;

                        if (reconcileUpdateVZ)
                        {
                            ReconcileUser_AddIfMissing(user);
                        }
                    }
                    
                    if (!string.IsNullOrEmpty(gUsers.NextPageToken))
                    {
                        _importRule.Logger.LogInformation(DateTime.Now + ": Finish synchronizing page " + page + ". There are more users to sync.");
                        // The same request object is reused with the new token, so the query and
                        // projection stay the same on every page.
                        request.PageToken = gUsers.NextPageToken;
                        gUsers = ExecuteRequest(request, _importRule, out hasErr);
                    }
                    else
                    {
                        _importRule.Logger.LogInformation(DateTime.Now + ": Finish synchronizing page " + page + ". No more users");
                        gUsers = null;
                        break;
                    }
                    page++;
                }
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
            }
            return users;
        }

        /// <summary>
        /// Matches the Google user to a local account by primary email. If the account exists and
        /// its Organizational_Unit differs from Google's path by a plain string comparison, it is
        /// overwritten with Google's path, so for users Google decides the OU. A missing account is
        /// created through GoogleUserImporter.SyncOneUser.
        /// </summary>
        private void ReconcileUser_AddIfMissing(Google.Apis.Admin.Directory.directory_v1.Data.User gUser)
        {
            try
            {
                var log = "";
                // The routine "exists" text is written only with extra logging turned on. Mismatch
                // and missing-user messages are always written.
                if (_importRule.Logger.ExtraLogging)
                {
                    log += "Verifying if Google user " + gUser.PrimaryEmail + " exists in VZ ";
                }
                var vzUser = _session.UserAccounts.FirstWithEmail(gUser.PrimaryEmail);
                if (vzUser != null)
                {
                    var vzOU = vzUser.DtsRecUser.GetFieldValueS(UserAccount.DtsFields.Organizational_Unit);
                    if (gUser.OrgUnitPath == vzOU)
                    {
                        if (_importRule.Logger.ExtraLogging)
                        {
                            log += "...user exists and has the same OU";
                        }
                    }
                    else
                    {
                        log += "...user exists but the OU in Google is " + gUser.OrgUnitPath + " and in VZ is " + vzOU;
                        vzUser.DtsRecUser.UpdateField(UserAccount.DtsFields.Organizational_Unit, gUser.OrgUnitPath);
                    }
                }
                else
                {
                    log += "...user does not exist and will add it to VZ.";
                    var userImp = new GoogleUserImporter(_directoryService, _session, _importRule);
                    userImp.SyncOneUser(gUser);
                }
                _importRule.Logger.LogInformation(log);
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
            }
        }

        /// <summary>
        /// Reconciles every external OU from the rule's mapped groups and commits the log after
        /// each one, so progress is saved as each OU finishes.
        /// </summary>
        public void ReconcileUsersFromOUsAndChildren()
        {
            try
            {
                var orgUnitsToReconcile = _importRule.MappedGroups.GetExternalOUs();
                if (orgUnitsToReconcile != null)
                {
                    foreach (var orgUnit in orgUnitsToReconcile)
                    {
                        _importRule.Logger.LogInformation(DateTime.Now + ": Reconciling all users from the OU and children OUs: " + orgUnit);
                        GetUsersInOUandChildOUs(orgUnit, true);
                        _importRule.CommitLog(LogStatus.Started);
                    }
                }                
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
            }
        }

        /// <summary>
        /// The public entry point uses the BASIC projection, so callbacks get devices listed with
        /// Google's basic set of fields.
        /// </summary>
        public void ExecuteForEachDeviceInOU(string orgUnit, Action<GoogleDevice, string[]> callBack, params string[] parameter)
        {
            ExecuteForEachDeviceInOU(orgUnit, ProjectionEnum.BASIC, callBack, parameter);
        }

        /// <summary>
        /// Pages through the OU and its child OUs, wraps each device in a GoogleDevice and passes
        /// it, with the extra parameters, to the callback. Pages are fetched without retry. An
        /// exception from a page or from the callback ends the whole walk and is logged here.
        /// </summary>
        private void ExecuteForEachDeviceInOU(string orgUnit, ProjectionEnum projection, Action<GoogleDevice, string[]> callBack, params string[] parameter)
        {
            try
            {
                if (_directoryService != null)
                {                    
                    var devicesListRequest = GetDevicesRequest(orgUnit, projection);
                    ChromeOsDevices clientDevices = devicesListRequest.Execute();
                    IList<ChromeOsDevice> cDevices = clientDevices.Chromeosdevices;
                    while (cDevices != null)
                    {
                        foreach (ChromeOsDevice device in cDevices)
                        {
                            var googleDevice = new GoogleDevice(device, ImportRule, _session);
                            callBack(googleDevice, parameter);
                        }
                        if (!string.IsNullOrEmpty(clientDevices.NextPageToken))
                        {
                            devicesListRequest.PageToken = clientDevices.NextPageToken;
                            clientDevices = devicesListRequest.Execute();
                            cDevices = clientDevices.Chromeosdevices;
                        }
                        else
                        {
                            cDevices = null;
                        }
                    }
                }
            }
            catch(Exception ex)
            {
                MqEventLog.LogError(ex);
            }
        }

        /// <summary>
        /// Checks active assets of this integration whose last import date is at or before the
        /// cutoff, in batches of up to 100. Assets found in Google get a fresh import date and drop
        /// out of the set. Assets missing from Google are flagged Not_Seen_Recently but keep their
        /// old date, so they come back in the next fetch; the stop tests below exist because of
        /// that.
        /// </summary>
        public void VerifyIfNotSyncedAssetsExistInGoogle()
        {
            try
            {
                var startingDate = DateTime.Today.AddDays(-MAX_INACTIVITY_DAYS);
                var assetsProj = _session.Projects.Get(VNProject.ProjTemplate.AdvancedAssetsManagement);
                var oldValueAccessibilityContext = assetsProj.Records.QueryEngine.AddAccessibilityContext;
                // Accessibility context is switched off while assets are counted and fetched, and
                // the previous value is put back after the loop.
                assetsProj.Records.QueryEngine.AddAccessibilityContext = false;

                var assetIDs = GetNotSyncedRecentlyAssets(100);
                int cycles = 0;
                bool doNotTryAgain = false;  
                while (assetIDs != null && assetIDs.Count() > 0)
                {
                    var countAssets = assetIDs.Count();
                    cycles++;
                    // Recounted on every cycle, but used only in the log line.
                    var totalImported = _importRule.CountImportedSince_Assets(assetsProj, startingDate);
                    var log = "Verifying if " + assetIDs.Count() + " assets that have not synced with Google still exist." +
                                        " The total assets imported recently is: " + totalImported + " . Cycles so far: " + cycles;
                    foreach (var id in assetIDs)
                    {
                        VerifyIfOneNotSyncedAssetsExistInGoogle(id, ref log, out doNotTryAgain);
                        if (doNotTryAgain)
                        {
                            MqEventLog.LogWarning(log + ". Leaving the verification for now. Will not try again to avoid multiple errors in the logs.", MqEventLog.EventLogLevel.VeryImportant);
                            // This break leaves only the inner loop; the flag is tested again
                            // below to end the outer loop.
                            break;
                        }
                    }
                    // The batch just checked is kept so the next fetch can be compared with it.
                    // For example, in a batch of 100, 30 are missing from Google; if only those 30
                    // still qualify, the next fetch returns exactly them, all already verified,
                    // and the loop stops. The count test catches a short batch that comes back at
                    // the same size, and the cycle cap bounds the loop.
                    var verifiedIDs = assetIDs;
                    assetIDs = GetNotSyncedRecentlyAssets(100);
                    var countAssetsFetched = 0;
                    if(assetIDs != null)
                    {
                        countAssetsFetched = assetIDs.Count();
                    }
                    MqEventLog.LogInformation(log, MqEventLog.EventLogLevel.VeryImportant);
                    // Assets missing in Google keep their date, so a fetch of only assets verified in
                    // this cycle ends the verification.
                    if (doNotTryAgain || cycles > 100000 || (countAssetsFetched < 100 && countAssetsFetched == countAssets)
                        || (assetIDs != null && !assetIDs.Except(verifiedIDs).Any()))
                    {
                        break;
                    }
                }
                // Puts back the accessibility setting that was switched off above.
                assetsProj.Records.QueryEngine.AddAccessibilityContext = oldValueAccessibilityContext;
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
            }
        }

        /// <summary>
        /// Returns up to topN IDs of this integration's active assets whose Last_Imported_Date is
        /// on or before midnight today minus MAX_INACTIVITY_DAYS. Returns null when the query
        /// fails.
        /// </summary>
        private int[] GetNotSyncedRecentlyAssets(int topN)
        {
            int[] recIDs = null;
            try
            {
                var assetProject = _session.Projects.Get(VNProject.ProjTemplate.AdvancedAssetsManagement);
                var startingDate = DateTime.Today.AddDays(-MAX_INACTIVITY_DAYS);
                var cond = new ConditionExpressionCollection();
                cond.AndEquals(assetProject.Fields.GetField(Asset.DtsFields.IntegrationSource), _importRule.ID);
                cond.AndEquals(assetProject.Fields.GetField(Asset.DtsFields.State), (int)Asset.State.Active);
                cond.AndLTE(assetProject.Fields.GetField(Asset.DtsFields.Last_Imported_Date), startingDate);
                recIDs = assetProject.Records.GetIDs(cond, topN);
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
            }
            return recIDs;
        }

        /// <summary>
        /// Looks up one asset's device by serial number. When it is found, Last_Imported_Date is
        /// set to now whatever the comparison shows, so the asset leaves the not-synced set; the
        /// comparison only picks the log message. When no exact match comes back, the asset is
        /// flagged Not_Seen_Recently and its date is kept.
        /// </summary>
        private void VerifyIfOneNotSyncedAssetsExistInGoogle(int assetID, ref string log, out bool doNotTryAgain)
        {
            doNotTryAgain = false;
            try
            {
                var assetProject = _session.Projects.Get(VNProject.ProjTemplate.AdvancedAssetsManagement);
                var rec = assetProject.Records.GetRecord(assetID, false);
                var device = GetDeviceDetailsFromGoogle(rec.GetFieldValueS(Asset.DtsFields.SerialNumber), out doNotTryAgain);
                if (device != null)
                {
                    log += "\nAsset [" + device.SerialNumber + "] (ID in VIZOR: " + assetID + ") ";
                    // A device with no last sync time counts as MinValue, which is never later
                    // than the local date, so it is logged as unchanged. The local date is
                    // converted to UTC so both sides compare the same instant.
                    var lastSyncInGoogle = device.LastSyncDateTimeOffset ?? DateTimeOffset.MinValue;
                    var lastSyncInVZ = rec.GetFieldValueD(Asset.DtsFields.Last_Imported_Date).ToUniversalTime();
                    if (lastSyncInGoogle <= lastSyncInVZ)
                    { 
                        log += " Last Sync'ed with Google: " + lastSyncInGoogle + "; Last Sync'ed with VZ: " + lastSyncInVZ + ". It is correct that it has not sync'ed with VZ since it has not changed. Will reset the Last Imported Date in VZ to know it's active";
                    }
                    else
                    {
                        log += " Last Sync'ed with Google: " + lastSyncInGoogle + "; Last Sync'ed with VZ: " + lastSyncInVZ + ". ??? check further.";
                    }
                    rec.UpdateField(Asset.DtsFields.Last_Imported_Date, DateTime.Now);
                }
                else
                {
                    log += " does not exist in Google. Setting to Not seen recently.";
                    rec.UpdateField(Asset.DtsFields.NeedsAttention_NotSeenRecently, (int)Util.ChoiceValues.NeedsAttention_NotSeenRecently.Not_Seen_Recently);
                }
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
            }
        }
    }
}
