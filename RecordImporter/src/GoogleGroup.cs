/*
 * Collects the email addresses of all user members of a Google directory group, read through the
 * Admin SDK Directory API, and expands nested groups recursively. GetAllMemberUsers resolves the
 * group's ID with GetID and claims that ID in a set of expanded IDs. It then pulls the member list
 * 100 at a time through GetMemberUsers_OnePage, which advances the request's page token and
 * creates a child GoogleGroup for each member of type GROUP. Child groups share the parent's set,
 * so each group ID is expanded at most once per top-level call. LogAllGroups writes every group in
 * the tenant to the rule's logger when a name lookup finds nothing.
 */
using Google.Apis.Admin.Directory.directory_v1;
using Google.Apis.Admin.Directory.directory_v1.Data;
using MqCenCore;
using MqUtilsNET;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;

namespace RecordImporter
{
    public class GoogleGroup
    {
        private DirectoryService _gdirectorySvc;
        private ImportRule _importRule;
        private string _groupName;
        /// <summary>
        /// Values of Member.Type; only GROUP is tested, and any other type is taken as a user whose
        /// Email is collected.
        /// </summary>
        private const string MEMBER_TYPE_GROUP = "GROUP";
        private const string MEMBER_TYPE_USER = "MEMBER";
        // The groups already expanded, shared with the nested groups, so a group that contains
        // itself is expanded once.
        private HashSet<string> _expandedGroupIDs = new HashSet<string>();

        /// <summary>
        /// 
        /// </summary>
        /// <param name="groupName">This could take the name, email or Google ID of the group.</param>
        /// <param name="gdirectorySvc"></param>
        /// <param name="importRule"></param>
        public GoogleGroup(string groupName, DirectoryService gdirectorySvc, ImportRule importRule)
        {
            _gdirectorySvc = gdirectorySvc;
            _importRule = importRule;
            _groupName = groupName;
        }

        /// <summary>
        /// Fetches one page of members and flattens it into addresses: user members add their
        /// Email, and group members are replaced by the full recursive expansion of that group. It
        /// also sets request.PageToken to the next page's token, which GetAllMemberUsers reads to
        /// decide whether to call again. On a failed request or an empty page the token is left
        /// unchanged and an empty list comes back. An exception is logged, and the addresses
        /// gathered before it are returned.
        /// </summary>
        private List<string> GetMemberUsers_OnePage(MembersResource.ListRequest request)
        {
            List<string> emails = new List<string>();
            string logTxt = $"{DateTime.Now}: ";

            // A token is present only from the second page on, so it selects the log wording.
            if (!string.IsNullOrEmpty(request.PageToken))
            {
                logTxt += $" ... now getting the next page of users from the group {_groupName} (page token {request.PageToken})";
            }
            else
            {
                logTxt += $"Querying the users in group {_groupName} -tenant:{_importRule.TenantID}";
            }
            try
            {
                _importRule.Logger.LogInformation(logTxt, MqEventLog.EventLogLevel.Info);
                // Failure is reported through the out flag, and a failed call is handled like an
                // empty page.
                Members members = GoogleConnector.ExecuteRequest(request, this._importRule, out bool error);
                if(members !=null && !error)
                {
                    IList<Member> memberList = members.MembersValue;
                    if(memberList!=null && memberList.Count > 0)
                    {
                        foreach(Member m in memberList)
                        {
                            // A nested group is expanded with a new GoogleGroup that shares the
                            // groups already expanded, so a group that contains itself, directly or
                            // indirectly, is expanded once.
                            if (m.Type == MEMBER_TYPE_GROUP )
                            {
                                _importRule.Logger.LogInformation("\nOne member is a group: " + m.Id + ", so we'll get the members inside...", MqEventLog.EventLogLevel.Info);
                                // Each child claims its ID before fetching anything. So for A
                                // containing B and B containing A, B's expansion finds A already
                                // in the shared set, and the cycle ends there.
                                GoogleGroup childGroup = new GoogleGroup(m.Id, _gdirectorySvc, _importRule) { _expandedGroupIDs = _expandedGroupIDs };
                                var childUsers = childGroup.GetAllMemberUsers();
                                emails.AddRange(childUsers);
                            }
                            else
                            {
                                //It can also have MEMBER_TYPE_USER
                                emails.Add(m.Email);
                            }
                        }
                        // Set only when the page had members; a null NextPageToken on the last
                        // page ends the caller's loop.
                        request.PageToken = members.NextPageToken;
                    }
                }
                _importRule.Logger.LogInformation("Member Users: " +VNString.JSON_Serialize( emails), MqEventLog.EventLogLevel.Info);
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
            }
            return emails;
        }

        /// <summary>
        /// Resolves _groupName by running Groups.List for the tenant with a name= query and taking
        /// the first match's ID. If nothing matches, the call fails or _groupName is empty, the
        /// input string is returned unchanged and is used as the group key as it stands. A miss
        /// also logs every group in the tenant.
        /// </summary>
        public string GetID()
        {
            String id = this._groupName;
            try
            {
                //The GroupName variable can contain an email, an ID or a name
                if(!String.IsNullOrEmpty(this._groupName))
                {
                    GroupsResource.ListRequest request = _gdirectorySvc.Groups.List();
                    request.Customer = _importRule.TenantID;
                    request.Query = $"name={ VNString.SurroundSingleQuote(this._groupName)}";

                    Groups groups = GoogleConnector.ExecuteRequest(request, this._importRule, out bool error);
                    if (!error)
                    {
                        // With several matches only the first one's ID is used.
                        if (groups != null && groups.GroupsValue != null && groups.GroupsValue.Count > 0)
                        {
                            //The group was found by the name
                            id = groups.GroupsValue[0].Id;
                            this._importRule.Logger.LogInformation($"Found {id} as the ID of group {this._groupName}", MqEventLog.EventLogLevel.ProcessFlow);
                        }
                        else
                        {
                            this._importRule.Logger.LogInformation("Did not find the specified Google group: " + this._groupName, MqEventLog.EventLogLevel.Info);
                            MqEventLog.LogError("Did not find the specified Google group: " + this._groupName, MqEventLog.EventLogLevel.Info);
                            LogAllGroups(_gdirectorySvc, _importRule);
                        }
                    }
                    
                }  
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
            }
            return id;
        }

        /// <summary>
        /// This methods gets the members first level member (users or groups).
        /// Replaces groups in the member list and gets members the users from the groups until all
        /// the member level are processed.
        /// </summary>
        /// <returns></returns>
        public List<string> GetAllMemberUsers()
        {
            // Returns the addresses of all user members at every nesting level. The list is empty
            // if this group's ID was already expanded through the shared set.
            List<string> emails = new List<string>();
            try
            {
                string groupID = this.GetID();
                //Just a security check. If the groupID is empty users of all the tenant will be retrieved
                if (String.IsNullOrEmpty(groupID))
                {
                    groupID = this._groupName;
                }
                // HashSet.Add returns false for an ID already present, so a second visit to the
                // same group contributes no addresses.
                if (!_expandedGroupIDs.Add(groupID))
                {
                    return emails;
                }

                MembersResource.ListRequest request = _gdirectorySvc.Members.List(groupID);
                // Larger groups are followed page by page through PageToken.
                request.MaxResults = 100;
                List<string> memberUsers = GetMemberUsers_OnePage(request);
                // Stops when a page yields no addresses, when the last page had no next token, or
                // after an error leaves the page empty. A user who is in several nested groups
                // appears once for each of them.
                while (memberUsers != null && request != null && memberUsers.Count > 0)
                {
                    emails.AddRange(memberUsers);
                    if (!String.IsNullOrEmpty(request.PageToken))
                    {
                        _importRule.Logger.LogInformation($"{DateTime.Now}: querying the next page for users in the Google group name: {this._groupName}", MqEventLog.EventLogLevel.Info);
                        memberUsers = GetMemberUsers_OnePage(request);
                    }
                    else
                    {
                        _importRule.Logger.LogInformation($"{DateTime.Now}: no next page to get for users in the Google group name: {this._groupName}", MqEventLog.EventLogLevel.Info);
                        break;
                    }
                }
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
            }

            return emails;
        }

        /// <summary>
        /// Grabs all the groups in Google to see if they can be used when mapped to BRAVOVIO groups.
        /// </summary>
        /// <param name="gdirectorySvc"></param>
        /// <param name="importRule"></param>
        public static void LogAllGroups(DirectoryService gdirectorySvc, ImportRule importRule)
        {
            // Builds one line per group in the form name; Email; ID across all pages of
            // Groups.List for the tenant and logs them as a single entry.
            String allGroups = "";
            int numOfGroups = 0;
            try
            {
                GroupsResource.ListRequest request = gdirectorySvc.Groups.List();
                request.Customer = importRule.TenantID;
                Groups groups = GoogleConnector.ExecuteRequest(request, importRule, out bool error);
                if (groups != null && groups.GroupsValue != null)
                    numOfGroups = groups.GroupsValue.Count;
                // Paging ends on a missing or empty page, a failed request, or an empty
                // NextPageToken, which is turned into groups = null.
                while (groups != null && groups.GroupsValue != null && groups.GroupsValue.Count > 0 && !error)
                {
                    foreach (Group group in groups.GroupsValue)
                    {
                        allGroups += group.Name + "; Email: " + group.Email + "; ID: " + group.Id + "\n";
                    }
                    request.PageToken = groups.NextPageToken;
                    if (!String.IsNullOrEmpty(request.PageToken))
                    {
                        groups = GoogleConnector.ExecuteRequest(request, importRule, out error);
                    }
                    else
                        groups = null;
                }
                importRule.Logger.LogInformation($"All groups found ({numOfGroups}):\n" + allGroups, MqEventLog.EventLogLevel.Info);
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
            }
        }
    }
}
