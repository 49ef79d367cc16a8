/*
 * Imports user records into the users project. Each DataTable row is wrapped in a MappedDataRow
 * and turned into a UserAccountBase carrying mapped, default, group, category and external-ID
 * values. That user is then either matched to an existing account and updated, or created as a new
 * account. Matching first uses the external ID for the rule's import source, then falls back to
 * configured field comparisons and an organization logon lookup. Comparison field groups and
 * default values are built on the first Import and kept in fields; Reset clears only the default
 * values. Added, synchronized, error and processed counts accumulate on ImpRuleDefinition, and
 * groups seen for each matched account gather in its ProcessedItems for UpdateGroups to sync
 * later.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Data;
using System.Text;

using CyneZo;
using static CyneZo.VNDataStore;
using MqCenCore;
using MqUtilsNET;
using MqRulesNET;
using MqHRITActionExec;

namespace RecordImporter
{
  public partial class UserImportRule : IRecordImporter
  {
    private const int SortMin = 5000;
    /// <summary>
    /// Session whose UserAccounts handles every account lookup, update and create in this class.
    /// </summary>
    private MqCenCore.MqCensusSessionCore _session;
    /// <summary>
    /// One inner list per ';'-separated entry of the CompareUserFields_Import setting, holding the
    /// fields whose values are ANDed in one lookup query; filled by GetFieldIDsToCompareUsers only
    /// while it is empty.
    /// </summary>
    List<List<Field>> _fieldIDsTocompare;
    /// <summary>
    /// Default values cached across Import calls until Reset sets this back to null.
    /// </summary>
    FieldValueCollection _defValues;

    public ImportRule ImpRuleDefinition { get; set; }
    public IImportRecordConverter CustomConverter { get; set; }
    /// <summary>
    /// When true, a user for whom no e-mail is found is logged and not imported; false unless a
    /// caller sets it.
    /// </summary>
    public Boolean SkipIfNoEmail { get; set; }

    /// <summary>
    /// Looks up the users project once; if the session returns null for it, Import later processes
    /// no rows.
    /// </summary>
    public UserImportRule(MqCensusSessionCore session, ImportRule impRuleDefinition)
    {
      this.ImpRuleDefinition = impRuleDefinition;
      _session = session;
      _fieldIDsTocompare = new List<List<Field>>();
      _projectUsers = session.Projects.GetUsersProject();
      SkipIfNoEmail = false;
    }

    /// <summary>
    /// Only the cached default values are cleared; the comparison field groups built from the
    /// setting stay as they are.
    /// </summary>
    public void Reset()
    {
      _defValues = null;
    }

    /// <summary>
    /// Comparison groups and default values are prepared before the loop so every row shares them.
    /// ImportUser catches its own errors, so one bad row does not stop the rest; an error thrown
    /// outside a row ends the whole call and is only logged.
    /// </summary>
    public void Import(DataTable records, String[] addToGroups)
    {
      try
      {
        if (_projectUsers != null)
        {
          GetFieldIDsToCompareUsers(_projectUsers);
          FieldValueCollection defValues = GetDefaultValues(_projectUsers);
          foreach (DataRow record in records.Rows)
          {
            MappedDataRow userRecord = new MappedDataRow(ImpRuleDefinition.MappedFields, record);
            ImportUser(userRecord, defValues, addToGroups);
          }
        }
      }
      catch (Exception ex) { MqEventLog.LogError(ex); }
    }

    /// <summary>
    /// The category is read here, before SetCategory may derive one from the groups, so a derived
    /// category plays no part in building the group list.
    /// </summary>
    private List<string> GetGroupsForUser(MappedDataRow userRecord, string[] addToGroups)
    {
      string category = userRecord.Get(UserAccount.DtsFields.Category);
      string groups = userRecord.Get(UserAccount.DtsFields.Groups);
      List<string> userGroupsList = MergeGroups(addToGroups, category, groups);
      return userGroupsList;
    }

    /// <summary>
    /// Builds the list in three passes: the caller's addToGroups, then the group for the row's
    /// category, then the row's ';'-separated groups, skipping exact duplicates by ordinal string
    /// equality. For example addToGroups [Staff] with groups "Staff;Math;Math" gives [Staff, Math].
    /// Entries are not trimmed, so " Math" and "Math" count as different. On an error the groups
    /// gathered so far are returned.
    /// </summary>
    private List<string> MergeGroups(string[] arrGroups, string category, string groups)
    {
      List<string> grpList = new List<string>();
      try
      {
        if (arrGroups != null && arrGroups.Length > 0)
        {
          foreach (string grp in arrGroups)
          {
            if (!grpList.Exists(x => x == grp)) { grpList.Add(grp); }
          }
        }
        if (!string.IsNullOrEmpty(category))
        {
          string categoryGroup = UserGroup.GetFromCategory(category);
          if (!string.IsNullOrEmpty(categoryGroup) && !grpList.Exists(x => x == categoryGroup))
          {
            grpList.Add(categoryGroup);
          }
        }
        if (!string.IsNullOrEmpty(groups))
        {
          string[] grpsSplit = groups.Split(';');
          foreach (string grp in grpsSplit)
          {
            if (!grpList.Exists(x => x == grp))
            {
              MqEventLog.LogInformation("Will add this user to the groups [" + grp + "] ");
              grpList.Add(grp);
            }
          }
        }
      }
      catch (Exception ex) { MqEventLog.LogError(ex); }
      return grpList;
    }

    /// <summary>
    /// Builds the collection only when none is cached, so later calls return the same instance
    /// until Reset. Fields missing from the project are logged and skipped, and an empty default
    /// value is never added. If building throws, whatever was added so far stays cached.
    /// </summary>
    private FieldValueCollection GetDefaultValues(VNProject project)
    {
      try
      {
        if (_defValues == null)
        {
          _defValues = new FieldValueCollection(project);
          foreach (ImportDefaultValueField impDefField in ImpRuleDefinition.DefaultValues)
          {
            MqEventLog.LogInformation("Adding default value for Field =" + impDefField.FieldID);
            Field f = project.Fields.GetField(impDefField.FieldID);
            if (f != null)
            {
              if (!string.IsNullOrEmpty(impDefField.DefaultValue))
              {
                _defValues.Add(f, impDefField.DefaultValue);
              }
            }
            else
            {
              MqEventLog.LogWarning("The Field " + impDefField.FieldID + " is null");
            }
          }
        }
      }
      catch (Exception ex) { MqEventLog.LogError(ex); }
      return _defValues;
    }

    /// <summary>
    /// Returns the ID of an existing tblUser row that matches this record through the configured
    /// comparison groups, or 0. Within a group, only fields with a non-empty mapped value become
    /// conditions, so a group of A and B for a row with A = "x" and B empty runs "SELECT nID FROM
    /// tblUser WHERE A = 'x'", and a group with no values runs no query. Each value goes through
    /// ToSqlStringLiteral before it is placed in the text.
    /// </summary>
    private int UserExistsButNotLinked(MappedDataRow mappedRow)
    {
      int resultID = 0;
      try
      {
        StringBuilder query = new StringBuilder();
        query.Append("SELECT nID FROM tblUser WHERE ");
        StringBuilder addToQuery = new StringBuilder();
   
        
        // Each inner list is one configured comparison group. The groups are tried in order and
        // the first that yields an ID above zero wins; each group's query holds only its own
        // conditions.
        foreach (List<Field> fldsToCompare in _fieldIDsTocompare)
        {
          addToQuery.Clear();
          // Ends up true only when the group consists of the single Email_1 field; the flag is set
          // again for each field, so a longer group never enables the organization fallback.
          Boolean lastlookForEmail=false;
          // After the loop this holds the value of the group's last field, which for the
          // single-email group is the e-mail itself.
          string valueSearched = "";
          foreach (Field fld in fldsToCompare)
          {
            valueSearched = mappedRow.Get(fld);
            if (!string.IsNullOrEmpty(valueSearched))
            {
              if (addToQuery.Length > 0)
                addToQuery.Append(" AND ");
              addToQuery.Append(fld.Name + " = " + ToSqlStringLiteral(valueSearched));
            }
            if (fld.ID == UserAccount.DtsFields.Email_1.ID && fldsToCompare.Count==1)
            {
              lastlookForEmail=true;
            }
            else 
            {
              lastlookForEmail=false;
            }

          }
          if (addToQuery.Length > 0)
          {
            // A result not above zero means no account matched this group, and the organization
            // fallback or the next group is tried.
            int existingUserID= _projectUsers.DataStore(DataStoreType.User).ExecuteScalar(query.ToString() + addToQuery.ToString()).IfNullL();
            if (existingUserID> 0)
            {
              resultID = existingUserID;
              break;
            }
            else if (lastlookForEmail && !string.IsNullOrEmpty(valueSearched) && ImpRuleDefinition.Organization!=null && ImpRuleDefinition.Organization.ID > 0)
            {
              /* No match with email, might be user email from a different domain: 
               * Final Test, look for an user account with a 2Logon email domain for this organization*/
                 existingUserID=MatchEmailOtherDomains(valueSearched, ImpRuleDefinition.Organization.ID);
                 if (existingUserID > 0)
                 {
                   resultID = existingUserID;
                   break;
                 }

            }
          }
        }
        // resultID stays 0 when no group matched; a lookup that throws is passed on.
        MqEventLog.LogInformation("Match for user account with query: " + addToQuery.ToString() + "? user id:" + resultID);
      }
      catch (Exception ex) { MqEventLog.LogError(ex); throw; }
      return resultID;
    }

    /// <summary>
    /// Wraps the value in single quotes and doubles each embedded quote; null becomes ''. For
    /// example O'Neil becomes 'O''Neil'.
    /// </summary>
    private static string ToSqlStringLiteral(string value)
    {
      return "'" + (value ?? string.Empty).Replace("'", "''") + "'";
    }

    /// <summary>
    /// Asks the session's accounts for one with any logon in the organization for this e-mail.
    /// Returns 0 when the e-mail is empty, the org ID is not positive, nothing is found, or the
    /// lookup throws, which is logged.
    /// </summary>
    private int MatchEmailOtherDomains(string emailValue, int orgID)
    {
      int resultUserID = 0;
      try {
        if (!string.IsNullOrEmpty(emailValue) && orgID > 0)
        { 
          UserAccount acctMatched = _projectUsers.Session.UserAccounts.FirstWithAnyLogonInOrganization(emailValue, orgID);
          if (acctMatched != null)
          {
            resultUserID=acctMatched.ID;
          }
        }
      }
      catch (Exception ex)
      {
        MqEventLog.LogError(ex); }
      return resultUserID;
    }

    /// <summary>
    /// Runs only while the group list is empty, so a setting that yields no fields is read again on
    /// the next Import. The setting is split on ';' into groups and each group on ',' into entries;
    /// each entry is resolved as a field macro to a field ID and looked up in the users project.
    /// Entries that resolve to nothing or to no field are dropped, and groups left empty are not
    /// added. For example "m1,m2;m3" gives two groups, the first queried as m1 AND m2.
    /// </summary>
    private void GetFieldIDsToCompareUsers(VNProject usersProject)
    {
      try {
        if (usersProject != null && _fieldIDsTocompare.Count == 0)//Only Once
        { 
          MqFieldMacroHelper macro= new MqFieldMacroHelper(usersProject, 0);
          string strToCompare = new ConfigurationItemManager(usersProject.Session).GetSettingValue(ConfigurationItemManager.Setting.CompareUserFields_Import);
          MqMacroHelper customMacro = new MqMacroHelper();
          string resolvedMacro = string.Empty;
          string[] lstMacroFields = strToCompare.Split(';');
          foreach (string macroStr in lstMacroFields)
          {
            List<Field> lstF = new List<Field>();
            if (macroStr.Contains(','))
            {
              string[] macroOrCondition = macroStr.Split(',');
              foreach (string orMacro in macroOrCondition)
              {
                 resolvedMacro = macro.ResolveMacro(orMacro);
                 MqEventLog.LogInformation("GetFieldIDsTocompareUsers:Resolve Macro " + orMacro + "=" + resolvedMacro);
                 if(!string.IsNullOrEmpty(resolvedMacro))
                 {
                   Field f = usersProject.Fields.GetField(resolvedMacro.IfNullL());
                   if (f != null) { lstF.Add(f); }
                 }
              }
            }
            else
            {
              resolvedMacro = macro.ResolveMacro(macroStr);
              MqEventLog.LogInformation("GetFieldIDsTocompareUsers:Resolve Macro " + macroStr + "=" + resolvedMacro);
              if(!string.IsNullOrEmpty(resolvedMacro))
              {
                Field f = usersProject.Fields.GetField(resolvedMacro.IfNullL());
                if (f != null) { lstF.Add(f); }
              }
            }
            if (lstF.Count > 0)
              _fieldIDsTocompare.Add(lstF); 
          }

        }
      }
      catch (Exception ex)
      {
        MqEventLog.LogError("GetFieldIDsTocompareUsers: " + ex);
      }
    }

    /// <summary>
    /// Marks the rule's import as started and then finished with Done.Sync; no records are imported
    /// between the two calls.
    /// </summary>
    public void Sync<T>(String[] addToGroups)
    {
      ImpRuleDefinition.InitializeImport(false);

      ImpRuleDefinition.FinalizeImport(Done.Sync);
    }

    /// <summary>
    /// Converts one page of source objects to a DataTable through ImportToDataTableConverter with
    /// CustomConverter and runs Import on it. TotalProcessed grows by the full page size once
    /// Import returns, whatever happened to single rows, since Import logs row errors itself. A
    /// null or empty page changes nothing.
    /// </summary>
    public void SyncPage<T>(IList<T> usersToSync, String[] addToGroups)
    {
      try
      {
        if (usersToSync != null && usersToSync.Count > 0)
        {
          MqEventLog.LogInformation("Synchronizing " + usersToSync.Count + " user accounts.");

          ImportToDataTableConverter converter = new ImportToDataTableConverter(CustomConverter);
          DataTable records = converter.Convert(usersToSync, ImpRuleDefinition);

          Import(records, addToGroups);

          MqEventLog.LogInformation("Finished synchronizing " + usersToSync.Count + " user accounts of one page.");
          ImpRuleDefinition.TotalProcessed += usersToSync.Count;
        }
      }
      catch (Exception ex) { MqEventLog.LogError(ex); }
    }
    /// <summary>
    /// Builds the user from the row, drops it if SkipIfNoEmail is on and no e-mail was found, then
    /// updates a matched account or creates a new one. Errors, including a failed lookup rethrown
    /// by FindExistingAccountMatch, are logged here, so that row is neither updated nor created and
    /// the next row goes on.
    /// </summary>
    private void ImportUser(MappedDataRow userRecord, FieldValueCollection defaultValues, String[] addToGroups)
    {
      try
      {
        if (userRecord != null)
        {

          UserAccountBase userToImport = new UserAccountBase();
          
          SetUserData(userToImport, userRecord, defaultValues, addToGroups);

          ImpRuleDefinition.Logger.LogInformation("Looking for an existing user with External ID (tUID):" + GetExternalIDToLog(userToImport));
          string userFullName = GetUserFullNameToLog(userToImport);
          string email = GetUserEmailToLog(userToImport);
          // The e-mail is read from the built user after SetUserData has applied its
          // OnlySyncFields filter.
          if (SkipIfNoEmail && string.IsNullOrEmpty(email))
          {
            ImpRuleDefinition.Logger.LogInformation("Not importing user " + userFullName + " because it has no e-mail address", MqEventLog.EventLogLevel.Error);
          }
          else
          {
            UserAccount existingAccountMatched = FindExistingAccountMatch(userToImport, userRecord);
            string userLogValue = userFullName + ", Email: " + email + ", Username: " + userToImport.UserName;
            ImpRuleDefinition.Logger.LogInformation("Importing User: " + userLogValue);
            // Authentication is set for new accounts and for matched accounts without a general
            // ExternalID; a matched account that has one keeps its current authentication.
            Boolean updateAuthFlag=false;
            if (existingAccountMatched == null)
            {
              updateAuthFlag = true;
            }
            else if (string.IsNullOrEmpty(existingAccountMatched.ExternalID))
            {
              updateAuthFlag = true;
            }   
            if (updateAuthFlag)
            {
              
              // Only a configured auth type above undefined is written, together with Can_Log_In
              // set to 1; these are added after SetUserData's OnlySyncFields filter, so the filter
              // does not remove them.
              if (ImpRuleDefinition.ImportAuthType > UserAccount.Authentication.undefined)
              {
                userToImport.Authentication = (int)ImpRuleDefinition.ImportAuthType;
                userToImport.AdditionalData.Add(UserAccount.DtsFields.Authentication, (int)ImpRuleDefinition.ImportAuthType);
                userToImport.AdditionalData.Add(UserAccount.DtsFields.Can_Log_In, 1);
              }
            }
            if (existingAccountMatched != null)
            {
              UpdateUser(existingAccountMatched, userToImport);
              // Each group is appended to the account's list in ProcessedItems even when the
              // update failed or was skipped. An account matched by several rows collects repeated
              // groups, which UpdateGroups later passes on unchanged.
              foreach (string grp in userToImport.Groups)
              {
                if (!ImpRuleDefinition.ProcessedItems.ContainsKey(existingAccountMatched.ID))
                {
                  ImpRuleDefinition.ProcessedItems.Add(existingAccountMatched.ID, new List<string>());
                  ImpRuleDefinition.ProcessedItems[existingAccountMatched.ID].Add(grp);
                }
                else
                {
                  ImpRuleDefinition.ProcessedItems[existingAccountMatched.ID].Add(grp);
                }
                MqEventLog.LogInformation("ProcessedItems Added:" + existingAccountMatched.ID + " Group:" + grp);
              }
            }
            else
            {
              CreateUser(userToImport);
            }
          }
        }

      }
      catch (Exception ex) { MqEventLog.LogError(ex); }
    }

    /// <summary>
    /// Looks up by the external ID of the rule's import source first. Only when that finds nothing
    /// does it try UserExistsButNotLinked and load the account by the returned ID. Errors are
    /// logged and rethrown so the caller skips the row.
    /// </summary>
    private UserAccount FindExistingAccountMatch(UserAccountBase userToImport, MappedDataRow userRecord)
    {
      UserAccount existingAccountMatched = null;
      try
      {
        switch (ImpRuleDefinition.ImportSource)
        {
          case (int)UserAccount.ImportSources.PowerSchool:
            existingAccountMatched = _session.UserAccounts.FirstWithExternalID_PowerSchool(userToImport.ExternalID_PowerSchool);
            break;
          case (int)UserAccount.ImportSources.Excel:
            existingAccountMatched = _session.UserAccounts.FirstWithExternalID_Excel(userToImport.ExternalID_Excel);
            break;
          default:
            existingAccountMatched = _session.UserAccounts.FirstWithExternalID(userToImport.ExternalID);
            break;
        }
        if (existingAccountMatched == null)
        {
          int existingUserByOtherField = UserExistsButNotLinked(userRecord);
          if (existingUserByOtherField > 0)
          {
            existingAccountMatched =_session.UserAccounts.Get(existingUserByOtherField);
            if (existingAccountMatched != null)
            {
              // For PowerSchool or Excel, a fallback match is discarded when the account already
              // holds a non-empty ID for that same source, leaving null so ImportUser goes on to
              // CreateUser. For other sources the match is kept.
              switch (ImpRuleDefinition.ImportSource)
              {
                //If it has an external ID for a different source, it cannot be updated.
                case (int)UserAccount.ImportSources.PowerSchool:
                  if (!string.IsNullOrEmpty(existingAccountMatched.ExternalIDPowerSchool))
                  {
                    existingAccountMatched = null;
                  }
                  break;
                case (int)UserAccount.ImportSources.Excel:
                  if (!string.IsNullOrEmpty(existingAccountMatched.ExternalIDExcel))
                  {
                    existingAccountMatched = null;
                  }
                  break;
                default:
                   
                  break;
              }
            }
          }
        }
      }
      catch (Exception ex) { MqEventLog.LogError(ex); throw; }
      return existingAccountMatched;
    }

    /// <summary>
    /// Order matters here. The external ID is set first and AdditionalData is taken from the users
    /// project before any value is added. Groups are set before SetCategory, which may derive the
    /// category from them, and the OnlySyncFields filter runs before the import date and time are
    /// added. An error partway through leaves the user partly filled and is only logged, so
    /// ImportUser still goes on with it.
    /// </summary>
    private void SetUserData(UserAccountBase userToImport, MappedDataRow userRecord, FieldValueCollection defaultValues, String[] addToGroups)
    {
      try
      {
        SetExternalIDForImport(userToImport, userRecord);

        userToImport.AdditionalData = _projectUsers.FieldValuesToSave();

        string userName = userRecord.Get(UserAccount.DtsFields.UserName);
        if (!string.IsNullOrEmpty(userName))
        {
          userToImport.UserName = userName;
          userToImport.AdditionalData.Add(UserAccount.DtsFields.UserName, userToImport.UserName);
        }

        List<string> userGroupsList = GetGroupsForUser(userRecord, addToGroups);
        if(userGroupsList!=null){userToImport.Groups = userGroupsList.ToArray();}
        userToImport.AdditionalData.Load(userRecord.VNDataRow, ImpRuleDefinition.MappedFields);
        userToImport.AdditionalData.Add(defaultValues.List);
        SetCategory(userToImport, userRecord);

        // RemoveAllExcept drops values outside OnlySyncFields, which can include the user name and
        // category added above.
        if (ImpRuleDefinition.OnlySyncFields != null)
        {
          userToImport.AdditionalData.RemoveAllExcept(ImpRuleDefinition.OnlySyncFields);
        }
        // Added after the filter so every imported user gets both stamps.
        userToImport.AdditionalData.Add(UserAccount.DtsFields.Last_Imported_Date, System.DateTime.Now);
        userToImport.AdditionalData.Add(UserAccount.DtsFields.Last_Imported_Time, System.DateTime.Now);
      }
      catch (Exception ex) { MqEventLog.LogError(ex); }
    }
    /// <summary>
    /// An explicit category from the row wins; otherwise one is derived from the user's groups and
    /// also written back into the row. Either way a non-empty category goes into AdditionalData,
    /// and none is added when both are empty.
    /// </summary>
    private void SetCategory(UserAccountBase userToImport, MappedDataRow userRecord)
    {
      string category = userRecord.Get(UserAccount.DtsFields.Category);
      if (string.IsNullOrEmpty(category))
      {
        //Determine the Category based on Groups Only if it wasn't set explicitly.
        category = UserGroup.GetCategoryFromGroups(userToImport.Groups);
        if (!string.IsNullOrEmpty(category))
        {
          userRecord.Set(UserAccount.DtsFields.Category, category);
          MqEventLog.LogInformation("Based on the groups, will add this user to the category [" + category + "] ");
        }
      }
      else
      {
        MqEventLog.LogInformation("Will add this user to the category [" + category + "] which was explicitly defined. ");
      }
      if (!string.IsNullOrEmpty(category))
      {
        userToImport.AdditionalData.Add(UserAccount.DtsFields.Category, category);
      }
    }

    /// <summary>
    /// Fills only the ID property that matches the import source, from its mapped field, falling
    /// back to the row's value for the rule's UniqueFields when that field is empty.
    /// FindExistingAccountMatch and GetExternalIDToLog read the same property through the same
    /// switch.
    /// </summary>
    private void SetExternalIDForImport(UserAccountBase userToImport, MappedDataRow userRecord)
    {
      string uniqueField = userRecord.VNDataRow.Get(ImpRuleDefinition.UniqueFields);//Default unique value

      switch (ImpRuleDefinition.ImportSource)
      {
        case (int)UserAccount.ImportSources.PowerSchool:
          userToImport.ExternalID_PowerSchool = userRecord.Get(UserAccount.DtsFields.ExternalID_PowerSchool);
          if (string.IsNullOrEmpty(userToImport.ExternalID_PowerSchool))
          {
            userToImport.ExternalID_PowerSchool = uniqueField;
          }
          break;
        case (int)UserAccount.ImportSources.Excel:
          userToImport.ExternalID_Excel = userRecord.Get(UserAccount.DtsFields.ExternalID_Excel);
          if (string.IsNullOrEmpty(userToImport.ExternalID_Excel))
          {
            userToImport.ExternalID_Excel = uniqueField;
          }
          break;
        default:
          userToImport.ExternalID = userRecord.Get(UserAccount.DtsFields.ExternalID);
          if (string.IsNullOrEmpty(userToImport.ExternalID))
          {
            userToImport.ExternalID = uniqueField;
          }
          break;
      }
    }

    /// <summary>
    /// Writes the imported values to the account unless the rule's action is SyncOnly. On success
    /// the imported groups are added to the account and TotalSynchronized rises; on failure
    /// TotalErrors rises and the result message is logged as an error. The closing log line runs in
    /// every case.
    /// </summary>
    private void UpdateUser(UserAccount userToUpdate, UserAccountBase updateWithThisInfo)
    {
      string result = string.Empty;
      if (ImpRuleDefinition.ImportNewItemsAndSync != (int)ImportRule.ImportAction.SyncOnly)
      {
        UpdatableDtsRecord.UpdateResults updateResults;
        if (_session.UserAccounts.AccountManager.UpdateUser(userToUpdate, updateWithThisInfo.AdditionalData, out updateResults))
        {
          result = "User [" + GetUserNameToLog(updateWithThisInfo) + "] synchronized with external ID: " + GetExternalIDToLog(updateWithThisInfo);
          //Sync Groups
          userToUpdate.AddToGroups(updateWithThisInfo.Groups);

          ImpRuleDefinition.TotalSynchronized++;
        }
        else
        {
          ImpRuleDefinition.TotalErrors++;
          result += " => Failed to update:" + GetUserNameToLog(updateWithThisInfo) + " (External ID: " + GetExternalIDToLog(updateWithThisInfo) + "). " + updateResults.Message;
          ImpRuleDefinition.Logger.LogInformation(result, MqEventLog.EventLogLevel.Error);
          result = ""; //result has the wrong value. Clear before ending log.
        }
      }
      else
      {
        result = "Skipping updating user:" + GetUserNameToLog(updateWithThisInfo) + " because the rule does not allow updating new items.";
      }
      ImpRuleDefinition.Logger.LogInformation(result);
    }

    /// <summary>
    /// Creates the account unless the rule's action is ImportOnly. A non-null result from
    /// CreateUser counts as success and raises TotalAdded; otherwise TotalErrors rises and the
    /// message is logged as an error.
    /// </summary>
    private void CreateUser(UserAccountBase userToImport)
    {
      string result = string.Empty;
      if (ImpRuleDefinition.ImportNewItemsAndSync != (int)ImportRule.ImportAction.ImportOnly)
      {
        UpdatableDtsRecord.UpdateResults createResults;
        if (_session.UserAccounts.AccountManager.CreateUser(userToImport, out createResults) != null)
        {
          ImpRuleDefinition.TotalAdded++;
          result = "User [" + GetUserNameToLog(userToImport) + "] added with external ID: " + GetExternalIDToLog(userToImport);
        }
        else
        {
          ImpRuleDefinition.TotalErrors++;
          result += " => Failed to add:" + GetUserNameToLog(userToImport) + " (External ID: " + GetExternalIDToLog(userToImport) + "). " + createResults.Message;
          ImpRuleDefinition.Logger.LogInformation(result, MqEventLog.EventLogLevel.Error);
          result = ""; //result has the wrong value. Clear before ending log.
        }
      }
      else
      {
        result = "Skipping adding user:" + GetUserNameToLog(userToImport) + " because the rule does not allow adding new items.";
      }
      ImpRuleDefinition.Logger.LogInformation(result);
    }

    /// <summary>
    /// Picks the same source-specific ID that SetExternalIDForImport filled, so logs show the ID
    /// used for matching.
    /// </summary>
    private string GetExternalIDToLog(UserAccountBase userToImport)
    {
      string userExternalID = "";
      switch (ImpRuleDefinition.ImportSource)
      {
        case (int)UserAccount.ImportSources.PowerSchool:
          userExternalID = userToImport.ExternalID_PowerSchool;
          break;
        case (int)UserAccount.ImportSources.Excel:
          userExternalID = userToImport.ExternalID_Excel;
          break;
        default:
          userExternalID = userToImport.ExternalID;
          break;
      }
      return userExternalID;
    }

    /// <summary>
    /// Prefers the user name and falls back to the full name, which can be empty.
    /// </summary>
    private string GetUserNameToLog(UserAccountBase userToImport)
    {
      string result = "";
      if (!string.IsNullOrEmpty(userToImport.UserName))
      {
        result = userToImport.UserName;
      }
      else
      {
        result = GetUserFullNameToLog(userToImport);
      }
      return result;
    }

    /// <summary>
    /// Uses the FirstName and LastName properties when either is set, so "Ann" with no last name
    /// gives "Ann ". Otherwise both values must be in AdditionalData, or the result is empty.
    /// </summary>
    private string GetUserFullNameToLog(UserAccountBase userToImport)
    {
      string result = "";
      if (!string.IsNullOrEmpty(userToImport.FirstName) || !string.IsNullOrEmpty(userToImport.LastName))
      {
        result = userToImport.FirstName + " " + userToImport.LastName;
      }
      else
      {
        FieldValue fvFirstName = userToImport.AdditionalData.Get(UserAccount.DtsFields.First_Name);
        FieldValue fvLastName = userToImport.AdditionalData.Get(UserAccount.DtsFields.Last_Name);
        if (fvFirstName != null && fvLastName != null)
        {
          result = fvFirstName.ValueS + " " + fvLastName.ValueS;
        }
      }
      return result;
    }

    /// <summary>
    /// Falls back to the Email_1 value in AdditionalData when the Email property is empty; this
    /// result drives the SkipIfNoEmail check in ImportUser.
    /// </summary>
    private string GetUserEmailToLog(UserAccountBase userToImport)
    {
      string result = "";
      if (!string.IsNullOrEmpty(userToImport.Email))
      {
        result = userToImport.Email;
      }
      else
      {
        FieldValue fvEmail1 = userToImport.AdditionalData.Get(UserAccount.DtsFields.Email_1);
        if (fvEmail1 != null)
        {
          result = fvEmail1.ValueS;
        }
      }
      return result;
    }

    #region UpdateGroups
    /// <summary>
    /// Syncs each user ID's collected group list in turn; SyncGroupsFromUser logs its own errors,
    /// so one failing user does not stop the rest.
    /// </summary>
    public void UpdateGroups(Dictionary<int, List<string>> processedItems)
    {
      try
      {
        MqEventLog.LogInformation("Starting to Sync Groups.");
        if (processedItems.Count> 0)
        {
        
        foreach (KeyValuePair<int, List<string>> i in processedItems)
        {
          MqEventLog.LogInformation("User id:" + i.Key + " has " + i.Value.Count + " Groups");
          SyncGroupsFromUser(i.Key,i.Value);
        }
      }
      }
      catch (Exception ex) { MqEventLog.LogError(ex); }
    }

    /// <summary>
    /// Runs the sync only when the rule enables UpdateGroupsFromSource and ProcessedItems holds
    /// entries; a null rule does nothing.
    /// </summary>
    public void UpdateGroups(ImportRule ruleDefinition)
    {
      try
      {
        if (ruleDefinition != null) 
        { 
          MqEventLog.LogInformationDebug("Value for UpdateGroupsFromSource" + ruleDefinition.UpdateGroupsFromSource.ToString() + "Value for ProcessedItems:" + ruleDefinition.ProcessedItems.Count);
          if (ruleDefinition.UpdateGroupsFromSource && ruleDefinition.ProcessedItems.Count > 0)
          {
            UpdateGroups(ruleDefinition.ProcessedItems);
          }
        }
      }
      catch (Exception ex) { MqEventLog.LogError(ex); }
    }

    /// <summary>
    /// Loads the account by ID through the rule's session and syncs its groups with the collected
    /// list; errors are logged and not passed on.
    /// </summary>
    private void SyncGroupsFromUser(int userId,List<string> groupListToSync)
    { 
      try
      {
        UserAccount user = new UserAccount(ImpRuleDefinition.Session, userId);
        user.SyncGroupsWithList(groupListToSync);
      }
      catch(Exception ex) { MqEventLog.LogError(ex); }
    }
    #endregion
  }
}
