/*
 * Builds a Microsoft Graph client for one import rule from its tenant ID, client ID and secret,
 * then issues blocking Graph queries for Entra devices, Intune managed devices and groups. The
 * constructor builds the client once and stores it, and each query method reads that stored
 * client. Each query starts an async request, blocks on it through Connector.WaitForTask, and uses
 * the result only when the task reached RanToCompletion. Query failures are logged to the event
 * log and, in most methods, to the rule's logger instead of being thrown, so callers see null or
 * no result.
 */
using Azure.Core;
using Azure.Identity;
using Microsoft.Graph;
using MqCenCore;
using MqUtilsNET;
using RestSharp;
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace RecordImporter
{
    public class AzureConnector
    {
        /// <summary>
        /// Same limit as Connector.Max_Waiting; every wait in this class goes through
        /// Connector.WaitForTask, which reads that field and not this one.
        /// </summary>
        public static readonly int Max_Waiting = 7200000;

        /// <summary>
        /// Credential kept after it is first created, so a later rebuild of the client reuses it
        /// instead of creating another.
        /// </summary>
        private ClientSecretCredential _csc;
        /// <summary>
        /// Graph client shared by all query methods; stays null if GetGraphClient could not build
        /// it.
        /// </summary>
        private GraphServiceClient _graphSvcClient;
        private readonly ImportRule _rule;
        /// <summary>
        /// Set only by GetIntuneRequest when its request throws, so a caller that gets a null page
        /// can inspect the cause.
        /// </summary>
        public Exception Exception;

        public AzureConnector(ImportRule rule)
        {
            // Get Microsoft Graph using client ID, tenant ID, and client secret
            _rule = rule;
            // The field is always null at this point in the constructor, so the client is built
            // here once per connector.
            if (_graphSvcClient == null)
            {
                _graphSvcClient = GetGraphClient();
            }

            MqEventLog.LogInformation("Connector Created with import rule:" + rule.ID);
        }

        /// <summary>
        /// Returns only the first page of Entra devices; the caller walks further pages through
        /// that page's NextPageRequest. Returns null when the wait ends without RanToCompletion or
        /// when the request throws.
        /// </summary>
        public IGraphServiceDevicesCollectionPage GetDevicesRequest()
        {
            IGraphServiceDevicesCollectionPage devices = null;
            try
            {
                Task<IGraphServiceDevicesCollectionPage> devsPageReq;
                devsPageReq = _graphSvcClient.Devices.Request().GetAsync();
                Connector.WaitForTask(devsPageReq);
                if (devsPageReq.Status == TaskStatus.RanToCompletion)
                {
                    _rule.Logger.LogInformation("Azure/Entra devices #:" + devsPageReq.Result.Count);
                    var dsPage = devsPageReq.Result;
                    if (dsPage != null)
                    {
                        devices = dsPage;
                    }
                }
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex, MqEventLog.EventLogLevel.Critical);
            }

            return devices;
        }

        /// <summary>
        /// Builds the client lazily and returns the cached one on later calls, so the debug flag
        /// only has an effect on the call that actually builds it. When a credential already
        /// exists, the client is rebuilt from it without scopes. Exceptions are logged, and the
        /// method returns whatever _graphSvcClient holds, which can be null.
        /// </summary>
        public GraphServiceClient GetGraphClient(bool debug = false)
        {
            if (_graphSvcClient == null)
            {
                try
                {
                    if (_csc == null)
                    {
                        MqEventLog.LogInformation("Starting with the Tennant:" + _rule.TenantID + " clientID:" + _rule.ClientID);

                        ClientSecretCredential credential = null;

                        // The authority host comes from Oauth2.AuthorityHost for the rule's
                        // session, so the token endpoint can differ per session instead of using
                        // the library default.
                        var options = new TokenCredentialOptions
                        {
                            AuthorityHost = new Uri(Oauth2.AuthorityHost(_rule.Session))
                        };

                        // https://learn.microsoft.com/dotnet/api/azure.identity.clientsecretcredential
                        credential = new ClientSecretCredential(_rule.TenantID, _rule.ClientID, _rule.SecretKey, options);

                        MqEventLog.LogInformation("Client Secret Created token credentials, public Cloud", MqEventLog.EventLogLevel.Information);
                        if (credential != null)
                        {
                            // The .default scope requests all application permissions already
                            // granted to this client ID rather than naming individual ones.
                            var scopes = new[] { "https://graph.microsoft.com/.default" };
                            // The credential is stored before the client is constructed, so if the
                            // GraphServiceClient constructor throws, the next call takes the else
                            // branch and reuses it.
                            _csc = credential;
                            MqEventLog.LogInformation("client Secret Created");

                            // A null base URL from GraphURL leaves the Graph library on its
                            // default endpoint.
                            _graphSvcClient = new GraphServiceClient(credential, scopes, GraphURL());

                            if (debug)
                            {
                                // Blocks on a permission-grants query and logs its result; reading
                                // Result on a task that faulted throws into the catch below.
                                var me = _graphSvcClient.Me.Oauth2PermissionGrants.Request().GetAsync();
                                Connector.WaitForTask(me);
                                MqEventLog.LogWarning(me.Result.ToString());
                            }

                            _rule.Logger.LogInformation(
                                "GraphServiceClient was created. Interval in minutes: " + _rule.ScheduledTask.IntervalInMinutes +
                                "\nLastRun: " + _rule.ScheduledTask.LastRun +
                                "\nGroups to synchronize: " + _rule.MappedGroups.List.Count +
                                "\nImport Rule: " + _rule.ID + "\n");
                        }
                        else
                        {
                            _rule.Logger.LogInformation("Couldnt establish a Connection with Azure.");
                            MqEventLog.LogError("Couldn't establish a Connection with Azure.");
                        }
                    }
                    else
                        _graphSvcClient = new GraphServiceClient(_csc, null, GraphURL());
                }
                catch (Exception ex)
                {
                    _rule.Logger.LogInformation(ex.ToString());
                    MqEventLog.LogError(ex, MqEventLog.EventLogLevel.Critical);
                }
            }

            return _graphSvcClient;
        }

        /// <summary>
        /// Graph's address from the setting; null for Microsoft's own.
        /// </summary>
        private string GraphURL()
        {
            return new ConfigurationItemManager(_rule.Session).GetSettingValue(ConfigurationItemManager.Setting.MicrosoftGraphURL, null);
        }

        /// <summary>
        /// Looks up groups whose displayName equals the mapped group's external name. Returns the
        /// first result page, or null on timeout, fault or exception.
        /// </summary>
        internal IGraphServiceGroupsCollectionPage GetGroupRequest(UserImportRule userImportRule, MappedEntity mappedUserGroup)
        {
            IGraphServiceGroupsCollectionPage groups = null;
            try
            {
                // Single quotes are doubled to escape them inside the OData string literal: an
                // external name of Sales's Team gives displayName eq 'Sales''s Team'. A null
                // external name yields displayName eq ''.
                var filter = "displayName eq '" + (mappedUserGroup.ExternalName ?? String.Empty).Replace("'", "''") + "'";
                Task<IGraphServiceGroupsCollectionPage> reqOnGroups = _graphSvcClient.Groups.Request().Filter(filter).GetAsync();
                Connector.WaitForTask(reqOnGroups);
                if (reqOnGroups.Status == TaskStatus.RanToCompletion)
                {
                    userImportRule.ImpRuleDefinition.Logger.LogInformation("Azure/Entra devices #:" + reqOnGroups.Result.Count);
                    var grpsPage = reqOnGroups.Result;
                    if (grpsPage != null)
                    {
                        groups = grpsPage;
                    }
                }
            }
            catch (Exception ex)
            {
                _rule.Logger.LogInformation(ex.ToString());
                MqEventLog.LogError(ex, MqEventLog.EventLogLevel.Critical);
            }

            return groups;
        }

        /// <summary>
        /// Diagnostic pass that walks every page of groups and, for each group, the pages of its
        /// members, logging a member count per group. It asks GetGraphClient for debug output, but
        /// because the constructor already built the client, that debug query runs only if the
        /// earlier build left the client null.
        /// </summary>
        public void LogAllGroups(ImportRule rule)
        {
            try
            {
                int userCount = 0;
                GraphServiceClient graphClient = null;
                graphClient = GetGraphClient(true);

                TaskStatus status = TaskStatus.Created;
                Task<IGraphServiceGroupsCollectionPage> reqOnGroups;
                IGraphServiceGroupsCollectionPage groups;

                try
                {
                    reqOnGroups = graphClient.Groups.Request().GetAsync();
                    Connector.WaitForTask(reqOnGroups);
                    status = reqOnGroups.Status;
                    if (status == TaskStatus.RanToCompletion)
                    {
                        groups = reqOnGroups.Result;
                        IGroupMembersCollectionWithReferencesPage usrs = null;
                        TaskStatus usrStat = TaskStatus.Created;
                        Task<IGroupMembersCollectionWithReferencesPage> reqOnUsers;
                        while (groups != null)
                        {
                            if (groups.CurrentPage.Count > 0)
                            {
                                // iterate over groups
                                foreach (var group in groups)
                                {
                                    rule.Logger.LogInformation("Starting getting Users from group " + group.DisplayName + " at: " + DateTime.Now.ToString());
                                    reqOnUsers = graphClient.Groups[group.Id].Members.Request().GetAsync();
                                    Connector.WaitForTask(reqOnUsers);
                                    if (reqOnUsers.Status == TaskStatus.RanToCompletion)
                                    {
                                        usrs = reqOnUsers.Result;
                                        // The count restarts at each group's first page size, so
                                        // it covers one group at a time.
                                        userCount = usrs.CurrentPage.Count;
                                        // Further member pages are fetched only when the first
                                        // page holds exactly 100 entries. With pages of 100, 100
                                        // and then 37 members, the count becomes 237. A first page
                                        // of 99 is counted as 99 with no further requests.
                                        if (usrs.CurrentPage.Count == 100)
                                        {
                                            // Each page that arrives is added to the count; a
                                            // next page request that times out or faults ends the
                                            // count.
                                            while (usrs.NextPageRequest != null)
                                            {
                                                Task<IGroupMembersCollectionWithReferencesPage> nextusrPage = usrs.NextPageRequest.GetAsync();
                                                Connector.WaitForTask(nextusrPage);
                                                usrStat = nextusrPage.Status;
                                                if (usrStat == TaskStatus.RanToCompletion)
                                                {
                                                    usrs = nextusrPage.Result;
                                                    userCount += usrs.CurrentPage.Count;
                                                }
                                                else
                                                {
                                                    break;
                                                }
                                            }
                                        }

                                        rule.Logger.LogInformation("'" + group.DisplayName + "'" + " has: " + userCount + " users to import from group: '", MqEventLog.EventLogLevel.Critical);
                                    }
                                    else
                                    {
                                        rule.Logger.LogInformation("MSGraphImporter.GetUsers: Timeout exceeded getting Users from group " + group.DisplayName, MqEventLog.EventLogLevel.Critical);
                                    }
                                }
                            }

                            // The outer loop ends when no further page of groups exists, after the
                            // last page's groups have been handled.
                            if (groups.NextPageRequest == null)
                            {
                                break;
                            }

                            Task<IGraphServiceGroupsCollectionPage> nextPage = groups.NextPageRequest.GetAsync();
                            Connector.WaitForTask(nextPage);
                            status = nextPage.Status;
                            // On timeout or fault the listing of groups ends.
                            if (status == TaskStatus.RanToCompletion)
                            {
                                groups = nextPage.Result;
                            }
                            else
                            {
                                break;
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    _rule.Logger.LogInformation(ex.ToString());
                    MqEventLog.LogError(ex, MqEventLog.EventLogLevel.Verbose);
                }

                // userCount here holds the member count of the last group processed, or 0 when no
                // group was counted.
                rule.Logger.LogInformation("All groups found (" + userCount + "):\n", MqEventLog.EventLogLevel.Critical);
            }
            catch (Exception ex)
            {
                _rule.Logger.LogInformation(ex.ToString());
                MqEventLog.LogError(ex);
            }
        }

        /// <summary>
        /// Returns the first page of Intune managed devices, requesting up to 100 per page with
        /// Top(100). On an exception it returns null and records the exception in the Exception
        /// field.
        /// </summary>
        internal IDeviceManagementManagedDevicesCollectionPage GetIntuneRequest()
        {
            IDeviceManagementManagedDevicesCollectionPage devices = null;
            try
            {
                Task<IDeviceManagementManagedDevicesCollectionPage> devsPageReq;
                devsPageReq = _graphSvcClient.DeviceManagement.ManagedDevices.Request().Top(100).GetAsync();
                Connector.WaitForTask(devsPageReq);
                if (devsPageReq.Status == TaskStatus.RanToCompletion)
                {
                    _rule.Logger.LogInformation("Intune devices #:" + devsPageReq.Result.Count);
                    var dsPage = devsPageReq.Result;
                    if (dsPage != null)
                    {
                        devices = dsPage;
                    }
                }
            }
            catch (Exception ex)
            {
                _rule.Logger.LogInformation(ex.ToString());
                MqEventLog.LogError(ex, MqEventLog.EventLogLevel.Critical);
                Exception = ex;
            }

            return devices;
        }
    }
}
