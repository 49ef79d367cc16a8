using CyneZo;
using MqUtilsNET;

using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;

namespace MqCenCore
{
    /// <summary>
    /// An account of the users project.
    /// </summary>
    public partial class UserAccount
    {
        /// <summary>
        /// The sources whose own external ID field links an account; the numbers are the
        /// import rules' SourceSystemType.
        /// </summary>
        public enum ImportSources
        {
            Excel = ImportRule.SourceSystemType.Excel,
            PowerSchool = ImportRule.SourceSystemType.POWERSCHOOL
        }

        public enum Authentication
        {
            undefined = 0
        }

        /// <summary>
        /// The choices of the Category field.
        /// </summary>
        public enum CategoryEnum
        {
            Students = 1,
            student = Students,
            Teacher = 2,
            teacher = Teacher,
            Staff = 3,
            staff = Staff,
            Organization = 4
        }

        /// <summary>
        /// The values of the State field.
        /// </summary>
        public enum State
        {
            Active = 1,
            Inactive = 2
        }

        public UserAccount(MqCensusSessionCore session, int id)
        {
            ID = id;
            DtsRecUser = session.Projects.GetUsersProject().Records.GetRecord(id);
        }

        public int ID { get; }

        /// <summary>
        /// Null when the users project has no such record.
        /// </summary>
        public DtsRecord DtsRecUser { get; }

        public string ExternalID => DtsRecUser?.GetFieldValueS(DtsFields.ExternalID) ?? "";
        public string ExternalIDExcel => DtsRecUser?.GetFieldValueS(DtsFields.ExternalID_Excel) ?? "";
        public string ExternalIDPowerSchool => DtsRecUser?.GetFieldValueS(DtsFields.ExternalID_PowerSchool) ?? "";

        /// <summary>
        /// The account's name, or else its person's first and last name.
        /// </summary>
        public string Name
        {
            get
            {
                string name = DtsRecUser?.GetFieldValueS(DtsFields.Name) ?? "";
                return name != "" ? name : (DtsRecUser?.GetFieldValueS(DtsFields.First_Name) + " " + DtsRecUser?.GetFieldValueS(DtsFields.Last_Name)).Trim();
            }
        }

        public List<string> Groups => DtsRecUser?.GetFieldValueS(DtsFields.Groups).Split(MultiChoiceValues.DELIMITER).Where(g => g != "").ToList() ?? new List<string>();

        /// <summary>
        /// Adds the account to the groups it is not in yet.
        /// </summary>
        public void AddToGroups(string[] groups)
        {
            List<string> current = Groups;
            SyncGroupsWithList(current.Concat(groups ?? new string[0]).ToList());
        }

        /// <summary>
        /// Makes the groups of the account exactly those of the list.
        /// </summary>
        public void SyncGroupsWithList(List<string> groups)
        {
            string value = string.Join(MultiChoiceValues.DELIMITER.ToString(), groups.Where(g => !string.IsNullOrEmpty(g)).Distinct(StringComparer.OrdinalIgnoreCase));
            if (DtsRecUser != null && value != DtsRecUser.GetFieldValueS(DtsFields.Groups))
                DtsRecUser.UpdateField(DtsFields.Groups, value);
        }
    }

    /// <summary>
    /// An organization: an account of the users project that other accounts belong to.
    /// </summary>
    public class OrganizationAccount : UserAccount
    {
        public OrganizationAccount(MqCensusSessionCore session, int id) : base(session, id)
        {
        }

        public DtsRecord DtsRec => DtsRecUser;
    }

    /// <summary>
    /// The organizations: the accounts of category Organization, known by their names.
    /// </summary>
    public class OrganizationCollection
    {
        private readonly MqCensusSessionCore _session;

        public OrganizationCollection(MqCensusSessionCore session)
        {
            _session = session;
        }

        public OrganizationAccount FindWithExternalID_Powerschool(string externalID) => First(UserAccount.DtsFields.ExternalID_PowerSchool, externalID);

        public OrganizationAccount FindWithExternalID(string externalID) => First(UserAccount.DtsFields.ExternalID, externalID);

        /// <summary>
        /// The organization whose e-mail address has the domain of the address; null when none
        /// has.
        /// </summary>
        public OrganizationAccount FindFromMemberEmail(string email)
        {
            int at = (email ?? "").IndexOf('@');
            if (at < 0) return null;
            ConditionExpressionCollection conditions = new ConditionExpressionCollection();
            VNProject project = _session.Projects.GetUsersProject();
            conditions.AndEquals(project.Fields.GetField(UserAccount.DtsFields.Category), (int)UserAccount.CategoryEnum.Organization);
            string domain = email.Substring(at);
            return project.Records.GetRecords(conditions, 0, false).Where(r => r.GetFieldValueS(UserAccount.DtsFields.Email_1).EndsWith(domain, StringComparison.OrdinalIgnoreCase))
                .Select(r => new OrganizationAccount(_session, r.ID)).FirstOrDefault();
        }

        public bool Exists(string name) => Get(name) != null;

        /// <summary>
        /// Null when there is no organization of that name.
        /// </summary>
        public OrganizationAccount Get(string name) => First(UserAccount.DtsFields.Name, name);

        /// <summary>
        /// The new organization's ID, or 0 when it could not be saved.
        /// </summary>
        public int Create(UserAccountBase organization)
        {
            VNProject project = _session.Projects.GetUsersProject();
            FieldValueCollection values = project.FieldValuesToSave();
            values.Add(UserAccount.DtsFields.Name, organization.Name);
            values.Add(UserAccount.DtsFields.ExternalID_PowerSchool, organization.ExternalID_PowerSchool);
            values.Add(UserAccount.DtsFields.ExternalID, organization.ExternalID);
            values.Add(UserAccount.DtsFields.Email_1, organization.Email);
            if (organization.LocationID > 0) values.Add(UserAccount.DtsFields.Location, organization.LocationID);
            values.Add(UserAccount.DtsFields.Category, (int)UserAccount.CategoryEnum.Organization);
            return project.Records.Create(values);
        }

        /// <summary>
        /// Counts each organization's members and assets into its KPI fields.
        /// </summary>
        public void UpdateKPIs()
        {
            VNProject users = _session.Projects.GetUsersProject();
            VNProject assets = _session.Projects.Get(VNProject.ProjTemplate.Asset);
            SQLStatementBuilder organizations = new SQLStatementBuilder();
            organizations.AddEqualCondition(UserAccount.DtsFields.Category, (int)UserAccount.CategoryEnum.Organization);
            foreach (int id in users.Records.GetIDs(organizations))
            {
                SQLStatementBuilder members = new SQLStatementBuilder();
                members.AddEqualCondition(UserAccount.DtsFields.Organization, id);
                SQLStatementBuilder owned = new SQLStatementBuilder();
                owned.AddEqualCondition(Asset.DtsFields.Organization, id);
                FieldValueCollection values = new FieldValueCollection(users);
                values.Add(UserAccount.DtsFields.KPI_Users, users.Records.GetIDs(members).Length);
                values.Add(UserAccount.DtsFields.KPI_Assets, assets.Records.GetIDs(owned).Length);
                users.Records.Update(new[] { id }, values);
            }
        }

        private OrganizationAccount First(DeclaredDtsField field, string value)
        {
            if (string.IsNullOrEmpty(value)) return null;
            SQLStatementBuilder sql = new SQLStatementBuilder();
            sql.AddEqualCondition(UserAccount.DtsFields.Category, (int)UserAccount.CategoryEnum.Organization);
            sql.AddEqualCondition(field, value);
            int[] ids = _session.Projects.GetUsersProject().Records.GetIDs(sql);
            return ids.Length == 0 ? null : new OrganizationAccount(_session, ids.Min());
        }
    }

    /// <summary>
    /// The data of an account to create or to update one with.
    /// </summary>
    public class UserAccountBase
    {
        public FieldValueCollection AdditionalData { get; set; }
        public int Authentication { get; set; }
        public string Email { get; set; }
        public string ExternalID { get; set; }
        public string ExternalID_Excel { get; set; }
        public string ExternalID_PowerSchool { get; set; }
        public string FirstName { get; set; }
        public string LastName { get; set; }
        public string Name { get; set; }
        public string UserName { get; set; }
        public string PictureURL { get; set; }
        public int LocationID { get; set; }
        public string[] Groups { get; set; } = new string[0];
    }

    /// <summary>
    /// The accounts of the session's users project.
    /// </summary>
    public class UserAccountCollection
    {
        private readonly MqCensusSessionCore _session;

        public UserAccountCollection(MqCensusSessionCore session)
        {
            _session = session;
            AccountManager = new UserAccountManager(session);
        }

        public UserAccountManager AccountManager { get; }

        private VNProject Project => _session.Projects.GetUsersProject();

        /// <summary>
        /// Null when there is no account with that ID.
        /// </summary>
        public UserAccount Get(int id) => Project.Records.GetRecord(id) == null ? null : new UserAccount(_session, id);

        public UserAccount FirstWithEmail(string email) => FirstWith(email, null, UserAccount.DtsFields.Email_1);

        public UserAccount FirstWithExternalID(string externalID) => FirstWith(externalID, null, UserAccount.DtsFields.ExternalID);

        public UserAccount FirstWithExternalID_Excel(string externalID) => FirstWith(externalID, null, UserAccount.DtsFields.ExternalID_Excel);

        public UserAccount FirstWithExternalID_PowerSchool(string externalID) => FirstWith(externalID, null, UserAccount.DtsFields.ExternalID_PowerSchool);

        /// <summary>
        /// The first account of the organization that logs on with the e-mail, as user name or
        /// e-mail address.
        /// </summary>
        public UserAccount FirstWithAnyLogonInOrganization(string email, int organizationID)
        {
            SQLStatementBuilder organization = new SQLStatementBuilder();
            organization.AddEqualCondition(UserAccount.DtsFields.Organization, organizationID);
            return FirstWith(email, organization, UserAccount.DtsFields.UserName, UserAccount.DtsFields.Email_1);
        }

        /// <summary>
        /// The account with that ID, or the first whose user name, e-mail or an external ID is the
        /// key.
        /// </summary>
        public UserAccount FirstWithAnyKey(string key)
        {
            UserAccount byID = MqCenUtils.IsNumeric(key) ? Get(key.IfNullL()) : null;
            return byID ?? FirstWith(key, null, UserAccount.DtsFields.UserName, UserAccount.DtsFields.Email_1, UserAccount.DtsFields.ExternalID,
                UserAccount.DtsFields.ExternalID_Excel, UserAccount.DtsFields.ExternalID_PowerSchool);
        }

        /// <summary>
        /// The first account whose three columns hold the three values.
        /// </summary>
        public UserAccount FindFirst(string column1, string value1, string column2, int value2, string column3, int value3)
        {
            SQLStatementBuilder sql = new SQLStatementBuilder();
            sql.AddEqualCondition(column1, value1);
            sql.AddEqualCondition(column2, value2);
            sql.AddEqualCondition(column3, value3);
            int[] ids = Project.Records.GetIDs(sql);
            return ids.Length == 0 ? null : new UserAccount(_session, ids.Min());
        }

        /// <summary>
        /// The first account that has the value in one of the fields, tried in order; null for
        /// an empty value.
        /// </summary>
        private UserAccount FirstWith(string value, SQLStatementBuilder condition, params DeclaredDtsField[] fields)
        {
            if (string.IsNullOrEmpty(value)) return null;
            foreach (DeclaredDtsField field in fields)
            {
                SQLStatementBuilder sql = condition?.Clone() ?? new SQLStatementBuilder();
                sql.AddEqualCondition(field, value);
                int[] ids = Project.Records.GetIDs(sql);
                if (ids.Length > 0) return new UserAccount(_session, ids.Min());
            }
            return null;
        }
    }

    /// <summary>
    /// Creates and updates accounts.
    /// </summary>
    public class UserAccountManager
    {
        private readonly MqCensusSessionCore _session;

        public UserAccountManager(MqCensusSessionCore session)
        {
            _session = session;
        }

        public bool UpdateUser(UserAccount account, FieldValueCollection values, out UpdatableDtsRecord.UpdateResults results)
        {
            if (account.DtsRecUser == null)
            {
                results = new UpdatableDtsRecord.UpdateResults { Message = "There is no account " + account.ID };
                return false;
            }
            return account.DtsRecUser.Update(values, new UpdatableDtsRecord.UpdateParams(), out results);
        }

        /// <summary>
        /// The new account's ID, or null when it could not be saved. The values of the account's
        /// data come before those of its properties, and it is put in its groups.
        /// </summary>
        public object CreateUser(UserAccountBase user, out UpdatableDtsRecord.UpdateResults results)
        {
            VNProject project = _session.Projects.GetUsersProject();
            FieldValueCollection values = new FieldValueCollection(project);
            if (user.AdditionalData != null) values.Add(user.AdditionalData.List);
            FieldValueCollection properties = new FieldValueCollection(project);
            properties.Add(UserAccount.DtsFields.UserName, user.UserName);
            properties.Add(UserAccount.DtsFields.Name, user.Name);
            properties.Add(UserAccount.DtsFields.Email_1, user.Email);
            properties.Add(UserAccount.DtsFields.First_Name, user.FirstName);
            properties.Add(UserAccount.DtsFields.Last_Name, user.LastName);
            properties.Add(UserAccount.DtsFields.ExternalID, user.ExternalID);
            properties.Add(UserAccount.DtsFields.ExternalID_Excel, user.ExternalID_Excel);
            properties.Add(UserAccount.DtsFields.ExternalID_PowerSchool, user.ExternalID_PowerSchool);
            if (user.Authentication > 0) properties.Add(UserAccount.DtsFields.Authentication, user.Authentication);
            values.Add(properties.List.Where(v => v.ValueS != "").ToList());
            values.Add(UserAccount.DtsFields.Groups, string.Join(MultiChoiceValues.DELIMITER.ToString(), user.Groups ?? new string[0]));
            int id = project.Records.Create(values);
            results = new UpdatableDtsRecord.UpdateResults { Message = id > 0 ? "" : "The account could not be saved" };
            return id > 0 ? (object)id : null;
        }
    }

    /// <summary>
    /// A group of accounts, known by its name.
    /// </summary>
    public class UserGroup
    {
        public UserGroup(string name)
        {
            Name = name;
        }

        public string Name { get; }

        public static class BuiltinGroups
        {
            public static readonly UserGroup Users = new UserGroup("Users");
            public static readonly UserGroup Students = new UserGroup("Students");
            public static readonly UserGroup Teachers = new UserGroup("Teachers");
            public static readonly UserGroup Employees = new UserGroup("Employees");
        }

        /// <summary>
        /// The group of the accounts of a category, by its name or number; "" for a category
        /// without one.
        /// </summary>
        public static string GetFromCategory(string category)
        {
            if (!Enum.TryParse(category, true, out UserAccount.CategoryEnum value) || !Enum.IsDefined(typeof(UserAccount.CategoryEnum), value)) return "";
            switch (value)
            {
                case UserAccount.CategoryEnum.Students:
                    return BuiltinGroups.Students.Name;
                case UserAccount.CategoryEnum.Teacher:
                    return BuiltinGroups.Teachers.Name;
                default:
                    return "";
            }
        }

        /// <summary>
        /// The category whose group is among the groups; "" when there is none.
        /// </summary>
        public static string GetCategoryFromGroups(string[] groups)
        {
            if (groups == null) return "";
            if (groups.Contains(BuiltinGroups.Students.Name, StringComparer.OrdinalIgnoreCase)) return nameof(UserAccount.CategoryEnum.Students);
            if (groups.Contains(BuiltinGroups.Teachers.Name, StringComparer.OrdinalIgnoreCase)) return nameof(UserAccount.CategoryEnum.Teacher);
            return "";
        }
    }

    public class Role
    {
        public enum Status
        {
            Active = 1,
            active = Active
        }

        public enum Type
        {
            Department = 1,
            Job = 2
        }
    }

    /// <summary>
    /// The departments and jobs: the choices of the users' Department and JobTitle fields.
    /// </summary>
    public class RolesMgr
    {
        private readonly MqCensusSessionCore _session;

        public RolesMgr(MqCensusSessionCore session)
        {
            _session = session;
        }

        public bool Exists(Role.Type type, string name) => Choices(type).ValueExists(name);

        /// <summary>
        /// The new role's ID.
        /// </summary>
        public object Add(Role.Type type, string name) => Choices(type).AddChoiceToDB(name);

        private ChoiceTable Choices(Role.Type type)
        {
            DeclaredDtsField field = type == Role.Type.Department ? UserAccount.DtsFields.Department : UserAccount.DtsFields.JobTitle;
            return _session.Projects.GetUsersProject().Fields.GetField(field).ChoiceValues;
        }
    }
}

namespace MqCenCore
{
    /// <summary>
    /// Words that stand for users where a user is asked for.
    /// </summary>
    public static class UserMacros
    {
        /// <summary>
        /// No user.
        /// </summary>
        public static readonly CyneZo.Choice None = new CyneZo.Choice(0, "None");
    }

    public static class UsersSetupData
    {
        /// <summary>
        /// When the user of the row was last imported more than that many days ago, changes
        /// its state to the given one and marks it as not seen recently. The row holds the
        /// ID, Last_Imported_Date, Needs_Attention_Not_Seen_Recently and State columns.
        /// </summary>
        public static void SetUserNotSeenRecently(VNProject projUsers, DataRow row, int days, UserAccount.State statusTo)
        {
            if (!DateTime.TryParse(VNDataRow.Get(row, UserAccount.DtsFields.Last_Imported_Date.Name), out DateTime lastImported) || lastImported >= DateTime.Now.AddDays(-days)) return;
            if (VNDataRow.GetL(row, UserAccount.DtsFields.State.Name) == (int)statusTo
                && VNDataRow.GetL(row, UserAccount.DtsFields.Needs_Attention_Not_Seen_Recently.Name) == (int)Util.ChoiceValues.NeedsAttention_NotSeenRecently.Not_Seen_Recently) return;
            FieldValueCollection values = new FieldValueCollection(projUsers);
            values.Add(UserAccount.DtsFields.State, (int)statusTo);
            values.Add(UserAccount.DtsFields.Needs_Attention_Not_Seen_Recently, (int)Util.ChoiceValues.NeedsAttention_NotSeenRecently.Not_Seen_Recently);
            projUsers.Records.Update(new[] { VNDataRow.GetL(row, UserAccount.DtsFields.ID.Name) }, values);
        }
    }
}
