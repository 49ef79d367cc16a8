/*
 * Imports the members of one Microsoft Graph group, page by page, through a user import rule. Each
 * page is requested twice: once with the default member properties and once with an explicit field
 * selection. Both requests are waited on, and the selected-fields page is merged into the default
 * page by user id, filling empty fields. Each member is logged, and the page goes to SyncPage with
 * the internal group name. Both lists then move on to their next page together. The rule's
 * CustomConverter is set before the first page is synced. Exceptions are logged and never
 * rethrown.
 */
using Microsoft.Graph;
using MqCenCore;
using MqUtilsNET;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading.Tasks;

namespace RecordImporter
{
    internal class AzureGroupImporter
    {
        private readonly MqCensusSessionCore _session;
        /// <summary>
        /// Shared with the caller and changed by ImportUsers, which replaces its CustomConverter;
        /// it also supplies the logger and the SyncPage call.
        /// </summary>
        private readonly UserImportRule _importUserRule;
        private readonly Microsoft.Graph.GraphServiceClient _graphSvcClient;
        private readonly AzureConnector _connector;

        public AzureGroupImporter(UserImportRule importUserRule, MqCensusSessionCore session, Microsoft.Graph.GraphServiceClient graphServiceClient, AzureConnector connector)
        {
            _session = session;
            _importUserRule = importUserRule;
            _graphSvcClient = graphServiceClient;
            _connector = connector;
        }

        /// <summary>
        /// No await appears in the body; the Graph tasks go through Connector.WaitForTask and are
        /// then judged by their Status, so the returned task finishes only when the page loop has
        /// ended.
        /// </summary>
        public async Task ImportUsers(Group group, string addToInternalGroup)
        {
            try
            {
                _importUserRule.ImpRuleDefinition.Logger.LogInformation("Getting Users from group " + group.DisplayName);

                var usersTask = _graphSvcClient
                                .Groups[group.Id]
                                .Members
                                .Request()
                                .GetAsync();

                // Asks for a named field list; its results are used only to fill gaps in the
                // default page, not as a separate source of members.
                var usersTaskFilter = _graphSvcClient
                                .Groups[group.Id]
                                .Members
                                .Request()
                                .Select("displayName,Mail,department,GivenName,id,JobTitle,MobilePhone,OfficeLocation,Surname,UserPrincipalname")
                                .GetAsync();

                Connector.WaitForTask(usersTask);
                Connector.WaitForTask(usersTaskFilter);

                // Only the default request decides whether anything is imported; the
                // selected-fields request is optional and is merged only when it completed.
                if (usersTask.Status == TaskStatus.RanToCompletion)
                {
                    var theUsers = usersTask.Result;
                    // Built once per group and attached before any SyncPage call, so every page of
                    // this group uses the same converter.
                    _importUserRule.CustomConverter = new AzureUserDataConverter(_session, _graphSvcClient, _importUserRule.ImpRuleDefinition, group);

                    while (theUsers != null)
                    {
                        _importUserRule.ImpRuleDefinition.Logger.LogInformation("There are " + theUsers.Count
                                             + " to import from group: '" + group.DisplayName + "'", MqEventLog.EventLogLevel.Critical);

                        // An empty page ends the import even if Graph also returned a next-page
                        // request.
                        if (theUsers.Count <= 0)
                            break;

                        // This aliases the page object itself, so members appended by
                        // MergeInformation become part of theUsers as well.
                        IList<DirectoryObject> usersToImport = theUsers;

                        if (usersTaskFilter.Status == TaskStatus.RanToCompletion && usersTaskFilter.Result != null)
                        {
                            usersToImport = MergeInformation(usersToImport, usersTaskFilter.Result);
                        }

                        StringBuilder groupData = new StringBuilder();
                        foreach (var u in usersToImport)
                        {
                            groupData.AppendLine(AzureImporter.PrintGraphData(u));
                        }
                        _importUserRule.ImpRuleDefinition.Logger.LogInformation("group data[" + group.Id + "]:" + groupData.ToString());

                        // import these users!
                        _importUserRule.SyncPage(usersToImport, new string[] { addToInternalGroup });

                        // The loop continues only when a next page was fetched successfully; a
                        // failed next-page fetch is logged and ends the import with earlier pages
                        // already synced.
                        bool thereAreUsers;

                        if (theUsers.NextPageRequest != null)
                        {
                            _importUserRule.ImpRuleDefinition.Logger.LogInformation("There are more users to import from " + group.DisplayName, MqEventLog.EventLogLevel.Critical);

                            var usersNextTask = theUsers.NextPageRequest.GetAsync();
                            Connector.WaitForTask(usersNextTask);
                            // The selected-fields list moves on to its next page too, so each page
                            // is merged with its own.
                            usersTaskFilter = usersTaskFilter.Status == TaskStatus.RanToCompletion && usersTaskFilter.Result?.NextPageRequest != null
                                ? usersTaskFilter.Result.NextPageRequest.GetAsync() : Task.FromResult<IGroupMembersCollectionWithReferencesPage>(null);
                            // When the selected-fields list has no next page or its fetch failed,
                            // a completed task with a null result makes the merge check skip all
                            // later pages.
                            Connector.WaitForTask(usersTaskFilter);

                            // Only the default list's next page decides whether the loop
                            // continues; a failed selected-fields page merely turns off merging.
                            if (usersNextTask.Status == TaskStatus.RanToCompletion)
                            {
                                theUsers = usersNextTask.Result;
                                thereAreUsers = true;
                            }
                            else
                            {
                                MqEventLog.LogError("ImportUsers. The next page of the members of " + group.DisplayName + " did not run to completion.");
                                thereAreUsers = false;
                            }
                        }
                        else
                        {
                            thereAreUsers = false;
                        }

                        // AfterPageImport returns true here, so in practice only thereAreUsers
                        // ends the loop.
                        var goOn = AfterPageImport();

                        if (!(thereAreUsers && goOn))
                            break;
                    }
                }
                else
                {
                    MqEventLog.LogError("ImportUsers. UsersTask did not run to completion.");
                }
            }
            catch (Exception ex)
            {
                // Pages synced before the exception stay imported; nothing is rolled back.
                MqEventLog.LogError(ex, MqEventLog.EventLogLevel.Critical);
            }
        }

        /// <summary>
        /// Indexes the User entries of FinalUsers by Id, then walks the Users in the other page. A
        /// matched user gets OfficeLocation, Department, DisplayName, Mail and JobTitle filled only
        /// where its own value is null or empty; for example, Department "" with "Sales" on the
        /// other side becomes "Sales", while "HR" stays "HR". An unmatched user is appended.
        /// Non-User directory objects are ignored on both sides. The other selected fields, such as
        /// GivenName or Surname, are not copied.
        /// </summary>
        private IList<DirectoryObject> MergeInformation(IList<DirectoryObject> FinalUsers, IGroupMembersCollectionWithReferencesPage UsersToMergeFrom)
        {
            try
            {
                MqEventLog.LogInformationDebug("UsersList: " + FinalUsers.Count + " and UsersToSync: " + UsersToMergeFrom.Count);

                // Two members with the same Id make ToDictionary throw before any change is made;
                // the catch then returns FinalUsers unmerged.
                var users = FinalUsers.OfType<User>().ToDictionary(u => u.Id);

                foreach (var otherUser in UsersToMergeFrom.OfType<User>())
                {
                    if (users.TryGetValue(otherUser.Id, out User myUser))
                    {
                        MqEventLog.LogInformationDebug("Checking user: " + myUser.Mail);
                        myUser.OfficeLocation = string.IsNullOrEmpty(myUser.OfficeLocation) ? otherUser.OfficeLocation : myUser.OfficeLocation;
                        myUser.Department = string.IsNullOrEmpty(myUser.Department) ? otherUser.Department : myUser.Department;
                        myUser.DisplayName = string.IsNullOrEmpty(myUser.DisplayName) ? otherUser.DisplayName : myUser.DisplayName;
                        myUser.Mail = string.IsNullOrEmpty(myUser.Mail) ? otherUser.Mail : myUser.Mail;
                        myUser.JobTitle = string.IsNullOrEmpty(myUser.JobTitle) ? otherUser.JobTitle : myUser.JobTitle;
                    }
                    else
                    {
                        // Appends to the caller's list, which is the page object passed in from
                        // ImportUsers.
                        FinalUsers.Add(otherUser);
                    }
                }
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
            }

            return FinalUsers;
        }

        private bool AfterPageImport()
        {
            return true;
        }
    }
}
