using CyneZo;
using MqUtilsNET;

using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;

namespace MqCenCore
{
    /// <summary>
    /// What an update is told and what it answers.
    /// </summary>
    public class UpdatableDtsRecord
    {
        public class UpdateParams
        {
            /// <summary>
            /// Only the fields that are empty in the record are written.
            /// </summary>
            public bool OnlySaveFieldsIfEmptyInTheDB { get; set; }

            /// <summary>
            /// Only the fields whose values differ from the record's are written; when none
            /// differs, nothing is saved and the results say so.
            /// </summary>
            public bool CheckFieldsChangedBeforeSaving { get; set; }
        }

        public class UpdateResults
        {
            /// <summary>
            /// Why the update failed; "" when it did not.
            /// </summary>
            public string Message { get; set; } = "";
        }
    }

    /// <summary>
    /// One record of a project, as read from its table, with the means to change it.
    /// </summary>
    public class DtsRecord : UpdatableDtsRecord
    {
        /// <summary>
        /// Field 1 of every project is the record ID, column nID.
        /// </summary>
        public const int FLD_ID_ID = 1;
        /// <summary>
        /// Every project table counts the record's revisions in this column.
        /// </summary>
        public const string FLD_REVISION = "nRevision";

        private DataRow _row;

        internal DtsRecord(VNProject project, DataRow row)
        {
            Project = project;
            _row = row;
            ID = VNDataRow.GetL(row, RecordCollection.FLD_ID);
        }

        public int ID { get; }

        public VNProject Project { get; }

        /// <summary>
        /// The stored value: null for an empty field, an int for a whole number that fits.
        /// </summary>
        public object GetFieldValue(int fieldID) => GetValue(ColumnOf(fieldID));

        public object GetFieldValue(DeclaredDtsField field) => GetValue(field.Name);

        /// <summary>
        /// The value as text; for a choice field the choice's name.
        /// </summary>
        public string GetFieldValueS(DeclaredDtsField field) => Text(field.ID, GetFieldValue(field));

        public string GetFieldValueS(int fieldID) => Text(fieldID, GetFieldValue(fieldID));

        private string Text(int fieldID, object value)
        {
            Field field = value is int id ? Project.Fields.GetField(fieldID) : null;
            string name = field != null && field.DataType == DataType.SingleChoice && !string.IsNullOrEmpty(field.ChoiceTable) ? field.ChoiceValues.GetName((int)value) : "";
            return name != "" ? name : MqCenUtils.IfNull(value);
        }

        public int GetFieldValueL(DeclaredDtsField field) => GetFieldValue(field).IfNullL();

        public int GetFieldValueL(int fieldID) => GetFieldValue(fieldID).IfNullL();

        /// <summary>
        /// DateTime.MinValue for an empty field.
        /// </summary>
        public DateTime GetFieldValueD(DeclaredDtsField field)
        {
            object value = GetFieldValue(field);
            if (value is DateTime date) return date;
            return DateTime.TryParse(MqCenUtils.IfNull(value), out date) ? date : DateTime.MinValue;
        }

        public MultiChoiceValues GetFieldValueMC(DeclaredDtsField field) => new MultiChoiceValues(GetFieldValueS(field));

        public FieldValueCollection GetFieldValues(params DeclaredDtsField[] fields)
        {
            FieldValueCollection values = new FieldValueCollection(Project);
            foreach (DeclaredDtsField field in fields)
                values.Add(field, GetFieldValue(field));
            return values;
        }

        /// <summary>
        /// A choice field's value is its choice's name, or its ID with GetChoiceFieldValueAsID.
        /// </summary>
        public FieldValueCollection GetFieldValues(params int[] fieldIDs)
        {
            FieldValueCollection values = new FieldValueCollection(Project);
            foreach (int fieldID in fieldIDs)
            {
                Field field = Project.Fields.GetField(fieldID);
                if (field != null) values.Add(field, GetChoiceFieldValueAsID || string.IsNullOrEmpty(field.ChoiceTable) ? GetFieldValue(fieldID) : GetFieldValueS(fieldID));
            }
            return values;
        }

        public bool GetChoiceFieldValueAsID { get; set; } = true;

        /// <summary>
        /// 0 for an empty field.
        /// </summary>
        public decimal GetFieldValueC(DeclaredDtsField field) => Convert.ToDecimal(GetFieldValue(field) ?? 0m, System.Globalization.CultureInfo.InvariantCulture);

        /// <summary>
        /// Whether the session's user may see the record: a user with an account in an
        /// organization sees only the records of that organization and those of none.
        /// </summary>
        public bool IsAccessibleToMe
        {
            get
            {
                DeclaredDtsField organizationField = Project.TemplateID == VNProject.ProjTemplate.Users ? UserAccount.DtsFields.Organization : Asset.DtsFields.Organization;
                int recordOrganization = Project.Fields.Exists(organizationField.ID) ? GetFieldValueL(organizationField) : 0;
                SQLStatementBuilder me = new SQLStatementBuilder();
                me.AddEqualCondition(UserAccount.DtsFields.UserName, Project.Session.User ?? "");
                VNProject users = Project.Session.Projects.GetUsersProject();
                int myOrganization = users.Records.GetIDs(me).Select(id => users.Records.GetRecord(id).GetFieldValueL(UserAccount.DtsFields.Organization)).FirstOrDefault();
                return recordOrganization == 0 || myOrganization == 0 || recordOrganization == myOrganization;
            }
        }

        public bool UpdateField(DeclaredDtsField field, object value)
        {
            FieldValueCollection values = new FieldValueCollection(Project);
            values.Add(field, value);
            return Update(values);
        }

        public bool UpdateField(int fieldID, object value)
        {
            Field field = Project.Fields.GetField(fieldID);
            if (field == null) return false;
            FieldValueCollection values = new FieldValueCollection(Project);
            values.Add(field, value);
            return Update(values);
        }

        /// <summary>
        /// Saves the values into the record; the record then reads them back.
        /// </summary>
        public bool Update(FieldValueCollection values)
        {
            if (!Project.Records.Update(ID, values)) return false;
            _row = Project.Records.GetRecord(ID)?._row ?? _row;
            return true;
        }

        public bool Update(FieldValueCollection values, UpdateParams updateParams, out UpdateResults results)
        {
            FieldValueCollection toSave = values;
            if (updateParams != null && updateParams.OnlySaveFieldsIfEmptyInTheDB)
            {
                toSave = new FieldValueCollection(Project);
                toSave.Add(values.List.Where(v => GetFieldValueS(v.ID) == "").ToList());
            }
            if (updateParams != null && updateParams.CheckFieldsChangedBeforeSaving)
            {
                toSave = new FieldValueCollection(Project);
                toSave.Add(values.List.Where(v => MqCenUtils.IfNull(GetFieldValue(v.ID)) != v.ValueS && GetFieldValueS(v.ID) != v.ValueS).ToList());
                if (toSave.Count == 0)
                {
                    results = new UpdateResults { Message = "No field of record " + ID + " was changed" };
                    return false;
                }
            }
            // An asset given a person keeps to its type's allocation limit unless the save carries ActionOnAssignmentLimit 1
            int person = toSave.GetValueL(Asset.DtsFields.Allocated_To_Person);
            if (Project.TemplateID == VNProject.ProjTemplate.Asset && person > 0 && values.GetValueL(Asset.DtsFields.ActionOnAssignmentLimit) != 1
                && new AssetAllocator(Project).LimitReached(toSave.Get(Asset.DtsFields.AssetType) != null ? toSave.GetValueL(Asset.DtsFields.AssetType) : GetFieldValueL(Asset.DtsFields.AssetType), person, ID, out string limitMessage))
            {
                results = new UpdateResults { Message = limitMessage };
                return false;
            }
            if (Project.TemplateID == VNProject.ProjTemplate.Asset && toSave.Get(Asset.DtsFields.Send_For_Repair) != null)
                Asset.SetStatusFromAllocation(toSave);
            bool saved = Update(toSave);
            results = new UpdateResults { Message = saved ? "" : "Record " + ID + " of project " + Project.Name + " could not be saved" };
            return saved;
        }

        public FieldValueCollection FieldValuesToSave() => Project.FieldValuesToSave();

        /// <summary>
        /// Whether the record meets the query's conditions.
        /// </summary>
        public bool InQuery(Query query)
        {
            ConditionExpressionCollection conditions = query.ConditionExpressions.Clone();
            conditions.AndEquals(Project.Fields.GetField(FLD_ID_ID), ID);
            return Project.Records.GetCount(conditions) > 0;
        }

        public int GetRevision() => GetValue(FLD_REVISION).IfNullL();

        /// <summary>
        /// The values of the listed fields as a JSON object keyed by field ID.
        /// </summary>
        public string GetJSON(params int[] fieldIDs)
        {
            return VNString.JSON_Serialize(fieldIDs.Distinct().ToDictionary(id => id.ToString(), id => GetFieldValue(id)));
        }

        private string ColumnOf(int fieldID)
        {
            if (fieldID == FLD_ID_ID) return RecordCollection.FLD_ID;
            return Project.Fields.GetField(fieldID)?.Name;
        }

        private object GetValue(string column)
        {
            if (!VNDataRow.ColumnExists(_row, column) || _row[column] == DBNull.Value) return null;
            object value = _row[column];
            if (value is long number && number >= int.MinValue && number <= int.MaxValue) return (int)number;
            return value;
        }
    }
}
