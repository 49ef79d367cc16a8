using CyneZo;
using MqUtilsNET;

using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;

namespace MqCenCore
{
    /// <summary>
    /// Whether the queries of records are limited to what the session's user may see. Only
    /// trusted sessions exist here, which see every record.
    /// </summary>
    public class QueryEngine
    {
        public bool AddAccessibilityContext { get; set; }
    }

    /// <summary>
    /// The records of a project that meet conditions, one after the other.
    /// </summary>
    public class DtsRecordEnumerator : IEnumerable<DtsRecord>
    {
        private readonly VNProject _project;
        private readonly ConditionExpressionCollection _conditions;

        public DtsRecordEnumerator(VNProject project, ConditionExpressionCollection conditions)
        {
            _project = project;
            _conditions = conditions;
        }

        public IEnumerator<DtsRecord> GetEnumerator() => _project.Records.GetIDs(_conditions, 0).Select(id => _project.Records.GetRecord(id)).Where(r => r != null).GetEnumerator();

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
    }

    /// <summary>
    /// The records of a project: the rows of its table, keyed by nID.
    /// </summary>
    public class RecordCollection
    {
        public const string FLD_ID = "nID";
        /// <summary>
        /// A project with a field of this name has it set to the time of each save.
        /// </summary>
        public const string FLD_UPDATED_DATE = "UpdatedDate";

        private readonly VNProject _project;

        internal RecordCollection(VNProject project)
        {
            _project = project;
        }

        private VNDataStore Store => _project.DataStore(_project.TableDSType);

        /// <summary>
        /// Null when there is no record with that ID.
        /// </summary>
        public DtsRecord GetRecord(int id) => GetRecord(id, false);

        public DtsRecord GetRecord(int id, bool forUpdate)
        {
            SQLStatementBuilder sql = new SQLStatementBuilder();
            sql.AddEqualCondition(FLD_ID, id);
            DataTable table = Get(sql, 1, null);
            return table != null && table.Rows.Count > 0 ? new DtsRecord(_project, table.Rows[0]) : null;
        }

        /// <summary>
        /// The IDs of the records that meet the builder's conditions; empty when none does.
        /// </summary>
        public int[] GetIDs(SQLStatementBuilder sql) => GetIDs(sql, 0);

        public int[] GetIDs(ConditionExpressionCollection conditions, int topN)
        {
            SQLStatementBuilder sql = new SQLStatementBuilder();
            sql.AddConditions(conditions);
            return GetIDs(sql, topN);
        }

        private int[] GetIDs(SQLStatementBuilder sql, int topN)
        {
            DataTable table = Get(sql, topN, new[] { FLD_ID });
            return table == null ? new int[0] : table.Rows.Cast<DataRow>().Select(r => VNDataRow.GetL(r, FLD_ID)).ToArray();
        }

        /// <summary>
        /// The ID of the first record whose field holds the value, or 0 when none does.
        /// </summary>
        public int GetIDFromURL(string value, Field field)
        {
            SQLStatementBuilder sql = new SQLStatementBuilder();
            sql.AddEqualCondition(field.Name, value);
            int[] ids = GetIDs(sql, 1);
            return ids.Length > 0 ? ids[0] : 0;
        }

        /// <summary>
        /// The records whose field holds the key, field by field in the given order, each once;
        /// a choice field is matched by its choice's name or alias. Views add no condition.
        /// </summary>
        public int[] GetIDs(int viewID, int[] fieldIDs, string key) => (fieldIDs ?? new int[0]).SelectMany(f => IDsWithKey(f, key, null)).Distinct().ToArray();

        /// <summary>
        /// The first record whose field holds the key and that meets the extra where text; 0 when
        /// there is none.
        /// </summary>
        public int GetID(int viewID, int[] fieldIDs, string key, string additionalWhere) => (fieldIDs ?? new int[0]).SelectMany(f => IDsWithKey(f, key, additionalWhere)).FirstOrDefault();

        /// <summary>
        /// The first record that holds the key in the first field that any record holds it in;
        /// null when none does.
        /// </summary>
        public DtsRecord GetRecordWithAnyKey(string key, int[] fieldIDs)
        {
            int id = GetID(0, fieldIDs, key, null);
            return id > 0 ? GetRecord(id) : null;
        }

        private IEnumerable<int> IDsWithKey(int fieldID, string key, string additionalWhere)
        {
            Field field = fieldID == DtsRecord.FLD_ID_ID ? null : _project.Fields.GetField(fieldID);
            if (string.IsNullOrEmpty(key) || (field == null && (fieldID != DtsRecord.FLD_ID_ID || !MqCenUtils.IsNumeric(key)))) return new int[0];
            object value = field != null && !string.IsNullOrEmpty(field.ChoiceTable) ? field.ChoiceValues.FindID(key) : (object)key;
            SQLStatementBuilder sql = new SQLStatementBuilder();
            sql.AddEqualCondition(field?.Name ?? FLD_ID, value);
            if (string.IsNullOrWhiteSpace(additionalWhere)) return GetIDs(sql, 0);
            DataTable table = Get(sql.WhereCondition + " AND (" + additionalWhere + ")", new[] { FLD_ID });
            return table == null ? new int[0] : table.Rows.Cast<DataRow>().Select(r => VNDataRow.GetL(r, FLD_ID)).ToArray();
        }

        /// <summary>
        /// The records of the list's query, at most TopN, in the list's sort, as a JSON list of
        /// objects with the layout's fields, named as the list's template says.
        /// </summary>
        public string GetJSON(DataListInfo list)
        {
            Query query = _project.Queries.Get(list.QueryID);
            List<DtsRecord> records = GetRecords(query?.ConditionExpressions ?? new ConditionExpressionCollection(), 0, false);
            Field sortField = list.SortID > 0 ? _project.Fields.GetField(list.SortID) : null;
            if (sortField != null) records = records.OrderBy(r => r.GetFieldValueS(sortField.ID)).ToList();
            if (list.TopN > 0) records = records.Take(list.TopN).ToList();
            int[] fieldIDs = _project.ListLayouts.Get(list.LayoutID)?.GetFieldIDs() ?? new[] { DtsRecord.FLD_ID_ID };
            return "[" + string.Join(",", records.Select(r => r.GetFieldValues(fieldIDs).ToJSON((DtsFieldDef.JSONPropertyMapping)list.FieldColumnsTemplate))) + "]";
        }

        public int GetCount(ConditionExpressionCollection conditions)
        {
            SQLStatementBuilder sql = new SQLStatementBuilder();
            sql.AddConditions(conditions);
            sql.Select("COUNT(*)", _project.TableName);
            return Store.ExecuteScalar(sql).IfNullL();
        }

        public List<DtsRecord> GetRecords(ConditionExpressionCollection conditions, int topN, bool forUpdate)
        {
            SQLStatementBuilder sql = new SQLStatementBuilder();
            sql.AddConditions(conditions);
            DataTable table = Get(sql, topN, null);
            return table == null ? new List<DtsRecord>() : table.Rows.Cast<DataRow>().Select(r => new DtsRecord(_project, r)).ToList();
        }

        /// <summary>
        /// The columns (all with null) of the records that meet the where text; null on an error.
        /// </summary>
        public DataTable Get(string where, string[] columns)
        {
            string sql = "SELECT " + ColumnList(columns) + " FROM " + _project.TableName + (string.IsNullOrWhiteSpace(where) ? "" : " WHERE " + where);
            DataSet ds = Store.ExecuteQuery(sql);
            return ds != null && ds.Tables.Count > 0 ? ds.Tables[0] : null;
        }

        /// <summary>
        /// At most topN (all with 0) records that meet the builder's conditions.
        /// </summary>
        public DataTable Get(SQLStatementBuilder sql, int topN, string[] columns)
        {
            sql.Select(ColumnList(columns), _project.TableName);
            sql.MaxRows = topN;
            DataSet ds = Store.ExecuteQuery(sql);
            return ds != null && ds.Tables.Count > 0 ? ds.Tables[0] : null;
        }

        /// <summary>
        /// Adds a record with the values and returns its ID, or 0 when that fails.
        /// </summary>
        public int Create(FieldValueCollection fieldValues)
        {
            try
            {
                SQLStatementBuilder sql = new SQLStatementBuilder();
                sql.Start_Insert(_project.TableName);
                AddUpdateSets(sql, fieldValues);
                return Store.ExecuteScalar(sql).IfNullL();
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
                return 0;
            }
        }

        /// <summary>
        /// Writes the values into every listed record. False when a write fails.
        /// </summary>
        public bool Update(IEnumerable<int> ids, FieldValueCollection fieldValues)
        {
            bool result = true;
            foreach (int id in ids)
                result &= Update(id, fieldValues);
            return result;
        }

        internal bool Update(int id, FieldValueCollection fieldValues)
        {
            if (fieldValues.Count == 0) return true;
            SQLStatementBuilder sql = new SQLStatementBuilder();
            sql.Start_Update(_project.TableName);
            AddUpdateSets(sql, fieldValues);
            sql.AddEqualCondition(FLD_ID, id);
            return Store.ExecuteNonQuery(sql) == 1;
        }

        /// <summary>
        /// Deletes the listed records. For each one that cannot be deleted a message is added to
        /// errors and the result is false.
        /// </summary>
        public bool Delete(IEnumerable<int> ids, ref List<string> errors)
        {
            bool result = true;
            foreach (int id in ids)
            {
                SQLStatementBuilder sql = new SQLStatementBuilder();
                sql.Start_Delete(_project.TableName);
                sql.AddEqualCondition(FLD_ID, id);
                if (Store.ExecuteNonQuery(sql) != 1)
                {
                    result = false;
                    errors.Add("Record " + id + " of project " + _project.Name + " could not be deleted");
                }
            }
            return result;
        }

        private void AddUpdateSets(SQLStatementBuilder sql, FieldValueCollection fieldValues)
        {
            foreach (FieldValue value in fieldValues)
            {
                if (value.ID != DtsRecord.FLD_ID_ID && ColumnOf(value) != FLD_UPDATED_DATE) sql.AddUpdateSet(ColumnOf(value), StoredValue(value));
            }
            if (_project.Fields.GetField(FLD_UPDATED_DATE, false) != null) sql.AddUpdateSet(FLD_UPDATED_DATE, DateTime.Now);
        }

        /// <summary>
        /// The first record whose ExternalID field holds the value; null when none does.
        /// </summary>
        public DtsRecord GetRecordWithExternalID(string externalID)
        {
            Field field = _project.Fields.GetField("ExternalID", false);
            if (field == null || string.IsNullOrEmpty(externalID)) return null;
            SQLStatementBuilder sql = new SQLStatementBuilder();
            sql.AddEqualCondition(field.Name, externalID);
            int[] ids = GetIDs(sql);
            return ids.Length == 0 ? null : GetRecord(ids.Min());
        }

        /// <summary>
        /// What the queries of the session's user may see.
        /// </summary>
        public QueryEngine QueryEngine { get; } = new QueryEngine();

        /// <summary>
        /// A choice field's choice given by its name or alias is stored as its ID, a date field's
        /// date given as text as a date, an enum as its number, and FieldValueCollection.NULL_VALUE
        /// as NULL.
        /// </summary>
        internal object StoredValue(FieldValue value)
        {
            if (value.Value is Enum) return Convert.ToInt32(value.Value);
            if (!(value.Value is string text)) return value.Value;
            if (text == FieldValueCollection.NULL_VALUE) return null;
            Field field = _project.Fields.GetField(value.ID);
            if (field != null && field.DataType == DataType.DateTime && DateTime.TryParse(text, out DateTime date)) return date;
            if (field == null || field.DataType != DataType.SingleChoice || string.IsNullOrEmpty(field.ChoiceTable) || text == "" || MqCenUtils.IsNumeric(text)) return text;
            int id = field.ChoiceValues.FindID(text);
            return id == ChoiceTable.NOT_FOUND ? (object)text : id;
        }

        private string ColumnOf(FieldValue value) => value.Name ?? _project.Fields.GetField(value.ID)?.Name;

        private static string ColumnList(string[] columns) => columns == null || columns.Length == 0 ? "*" : string.Join(", ", columns);
    }
}
