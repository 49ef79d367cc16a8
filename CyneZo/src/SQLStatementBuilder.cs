/*
 * Collects a statement kind, table, column list, ordered SET pairs and AND-joined conditions, then
 * renders them through one value formatter. That formatter is either Literal, which inlines
 * escaped text, or a closure that appends @pN parameters for a data store to bind. Groups take the
 * same formatter through ConditionExpressionCollection.Render. Select or a Start_ method chooses
 * the kind and table; calling another later replaces both but keeps any sets and conditions
 * already added.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace CyneZo
{
    /// <summary>
    /// Builds a SELECT, UPDATE, INSERT or DELETE with AND-joined conditions. A data store runs it
    /// with the values as parameters; GetSQL, Where and WhereCondition give the text with the
    /// values as escaped literals.
    /// </summary>
    public class SQLStatementBuilder
    {
        /// <summary>
        /// The text form of a date, in the database and in literals, so that dates compare as text.
        /// </summary>
        public const string DATETIME_FORMAT = "yyyy-MM-dd HH:mm:ss";

        /// <summary>
        /// With None, Render falls to its default case and gives only the conditions, without
        /// WHERE.
        /// </summary>
        private enum StatementType { None, Select, Update, Insert, Delete }

        /// <summary>
        /// A condition is either one column test or, when Group is set, a nested group; for a group
        /// the other fields are not read.
        /// </summary>
        private class Condition
        {
            public string Column;
            public string Operator;
            public object Value;
            /// <summary>
            /// False for IS NULL and IS NOT NULL, whose operator stands alone with no value after
            /// it.
            /// </summary>
            public bool HasValue;
            public ConditionExpressionCollection Group;
        }

        private StatementType _statement = StatementType.None;
        private string _table;
        private string _fields;
        /// <summary>
        /// Order is kept in the SET list and in the INSERT column and value lists; the same column
        /// added twice appears twice.
        /// </summary>
        private readonly List<KeyValuePair<string, object>> _sets = new List<KeyValuePair<string, object>>();
        /// <summary>
        /// Not readonly because Clone gives its copy a new list.
        /// </summary>
        private List<Condition> _conditions = new List<Condition>();

        /// <summary>
        /// Limits a SELECT to this many rows when above 0.
        /// </summary>
        public int MaxRows { get; set; }

        public void Select(string fields, string table)
        {
            _statement = StatementType.Select;
            _fields = fields;
            _table = table;
        }

        public void Start_Update(string table)
        {
            _statement = StatementType.Update;
            _table = table;
        }

        public void Start_Insert(string table)
        {
            _statement = StatementType.Insert;
            _table = table;
        }

        public void Start_Delete(string table)
        {
            _statement = StatementType.Delete;
            _table = table;
        }

        public void AddUpdateSet(string column, object value)
        {
            _sets.Add(new KeyValuePair<string, object>(column, value));
        }

        public void AddUpdateSetToNull(string column)
        {
            // A null value renders as the NULL keyword, never as a parameter.
            _sets.Add(new KeyValuePair<string, object>(column, null));
        }

        public void AddEqualCondition(DeclaredDtsField field, object value) => AddEqualCondition(field.Name, value);

        public void AddEqualCondition(string column, object value) => AddCondition(column, "=", value);

        public void AddLTCondition(string column, object value) => AddCondition(column, "<", value);

        public void AddNotEqualCondition(string column, object value) => AddCondition(column, "<>", value);

        public void AddCondition_IsNull(DeclaredDtsField field) => AddCondition_IsNull(field.Name);

        public void AddCondition_IsNull(string column)
        {
            _conditions.Add(new Condition { Column = column, Operator = "IS NULL" });
        }

        public void AddCondition_IsNotNull(DeclaredDtsField field) => AddCondition_IsNotNull(field.Name);

        public void AddCondition_IsNotNull(string column)
        {
            _conditions.Add(new Condition { Column = column, Operator = "IS NOT NULL" });
        }

        public void AddConditions(ConditionExpressionCollection conditions)
        {
            _conditions.Add(new Condition { Group = conditions });
        }

        /// <summary>
        /// A builder with the same statement and conditions, to add further conditions to.
        /// </summary>
        public SQLStatementBuilder Clone()
        {
            // MemberwiseClone shares the set list and the Condition objects; only the condition
            // list is replaced, so conditions added to the copy stay out of the original, while
            // AddUpdateSet on either builder changes both.
            SQLStatementBuilder copy = (SQLStatementBuilder)MemberwiseClone();
            copy._conditions = new List<Condition>(_conditions);
            return copy;
        }

        private void AddCondition(string column, string op, object value)
        {
            _conditions.Add(new Condition { Column = column, Operator = op, Value = value, HasValue = true });
        }

        /// <summary>
        /// The conditions without the WHERE keyword, with escaped literals.
        /// </summary>
        public string WhereCondition => RenderConditions(Literal);

        public string Where => WhereCondition;

        /// <summary>
        /// The statement with escaped literals.
        /// </summary>
        public string GetSQL()
        {
            return Render(Literal);
        }

        /// <summary>
        /// The statement with @p placeholders; their values are added to parameters.
        /// </summary>
        internal string GetSQL(List<KeyValuePair<string, object>> parameters)
        {
            return Render(value =>
            {
                // Numbering continues from whatever the list already holds: with an empty list,
                // nID = 7 becomes nID = @p0 and the list gets ("@p0", 7).
                string name = "@p" + parameters.Count;
                parameters.Add(new KeyValuePair<string, object>(name, ToDbValue(value)));
                return name;
            });
        }

        private string Render(Func<object, string> value)
        {
            // Conditions are rendered before SET values, so in Choice.SetImportedTS the text is
            // UPDATE t SET dImported = @p1 WHERE nID = @p0; named parameters make this order
            // harmless.
            string where = RenderConditions(value);
            where = where == "" ? "" : " WHERE " + where;
            switch (_statement)
            {
                case StatementType.Select:
                    // LIMIT is added only to a SELECT and only when MaxRows is above 0.
                    return "SELECT " + _fields + " FROM " + _table + where + (MaxRows > 0 ? " LIMIT " + MaxRows : "");
                case StatementType.Update:
                    return "UPDATE " + _table + " SET " + string.Join(", ", _sets.Select(s => s.Key + " = " + (s.Value == null ? "NULL" : value(s.Value)))) + where;
                case StatementType.Insert:
                    // Each insert ends with SELECT last_insert_rowid() so that ExecuteScalar
                    // returns the new row's ID; DEFAULT VALUES covers an insert with no columns
                    // set.
                    if (_sets.Count == 0) return "INSERT INTO " + _table + " DEFAULT VALUES; SELECT last_insert_rowid()";
                    return "INSERT INTO " + _table + " (" + string.Join(", ", _sets.Select(s => s.Key)) + ") VALUES ("
                        + string.Join(", ", _sets.Select(s => s.Value == null ? "NULL" : value(s.Value))) + "); SELECT last_insert_rowid()";
                case StatementType.Delete:
                    return "DELETE FROM " + _table + where;
                default:
                    // With no statement kind, only the joined conditions are returned.
                    return RenderConditions(value);
            }
        }

        private string RenderConditions(Func<object, string> value)
        {
            List<string> parts = new List<string>();
            foreach (Condition condition in _conditions)
            {
                if (condition.Group != null)
                {
                    string group = condition.Group.Render(value);
                    // A group that renders to "" is dropped, so no empty parentheses reach the
                    // SQL.
                    if (group != "") parts.Add("(" + group + ")");
                }
                else
                {
                    parts.Add(condition.Column + " " + condition.Operator + (condition.HasValue ? " " + value(condition.Value) : ""));
                }
            }
            // No conditions gives "", and Render then leaves out WHERE altogether.
            return string.Join(" AND ", parts);
        }

        /// <summary>
        /// Dates become text in DATETIME_FORMAT, booleans and enums numbers.
        /// </summary>
        internal static object ToDbValue(object value)
        {
            if (value == null) return DBNull.Value;
            // The invariant culture keeps the date's digits and separators the same on every
            // machine.
            if (value is DateTime date) return date.ToString(DATETIME_FORMAT, CultureInfo.InvariantCulture);
            // SQLite has no boolean type, so true and false go in as 1 and 0.
            if (value is bool b) return b ? 1 : 0;
            // Enums go in as their numbers, for example DataType.Decimal as 6.
            if (value is Enum) return Convert.ToInt32(value);
            return value;
        }

        /// <summary>
        /// A value as SQL text: strings in single quotes with quotes doubled.
        /// </summary>
        internal static string Literal(object value)
        {
            object dbValue = ToDbValue(value);
            if (dbValue == DBNull.Value) return "NULL";
            // Doubling quotes keeps the text one literal: it's becomes 'it''s'.
            if (dbValue is string text) return "'" + text.Replace("'", "''") + "'";
            // The invariant culture keeps "." as the decimal point whatever the locale, so 1.5
            // becomes 1.5.
            return Convert.ToString(dbValue, CultureInfo.InvariantCulture);
        }
    }
}
