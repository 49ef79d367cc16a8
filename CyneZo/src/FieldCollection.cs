using MqUtilsNET;

using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;

namespace CyneZo
{
    /// <summary>
    /// The fields of one project, read from the field table of the DTS store.
    /// </summary>
    public class FieldCollection : IEnumerable<Field>
    {
        public const string FIELDS_TABLE = "tblFields";
        public const string FLD_PROJECT_ID = "nProjectID";

        private readonly List<Field> _fields = new List<Field>();

        public FieldCollection(VNDataStoreCollection dataStores, int projectID)
        {
            try
            {
                SQLStatementBuilder sql = new SQLStatementBuilder();
                sql.Select("*", FIELDS_TABLE);
                sql.AddEqualCondition(FLD_PROJECT_ID, projectID);
                DataSet ds = dataStores.Get(VNDataStore.DataStoreType.DATASTORE_DTSDB).ExecuteQuery(sql);
                if (ds != null && ds.Tables.Count > 0)
                {
                    foreach (DataRow row in ds.Tables[0].Rows)
                        _fields.Add(new Field(row, dataStores));
                }
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
            }
        }

        /// <summary>
        /// Null when the project has no field with that ID.
        /// </summary>
        public Field GetField(int fieldID)
        {
            return _fields.Find(f => f.ID == fieldID);
        }

        public Field GetField(DeclaredDtsField field)
        {
            return GetField(field.ID);
        }

        /// <summary>
        /// The field whose GID, or else whose name, is the given text; null when there is none.
        /// </summary>
        public Field GetField(string nameOrGID, bool ignoreCase)
        {
            StringComparison comparison = ignoreCase ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal;
            return _fields.Find(f => string.Equals(f.GID, nameOrGID, comparison))
                ?? _fields.Find(f => string.Equals(f.Name, nameOrGID, comparison));
        }

        public bool Exists(int fieldID)
        {
            return GetField(fieldID) != null;
        }

        /// <summary>
        /// The ID of the choice with that name in the field's choice table, or
        /// ChoiceTable.NOT_FOUND.
        /// </summary>
        public int ConvertToChoiceID(DeclaredDtsField field, string choiceName)
        {
            Field projectField = GetField(field);
            if (projectField == null || string.IsNullOrEmpty(projectField.ChoiceTable)) return CyneZo.ChoiceTable.NOT_FOUND;
            return projectField.ChoiceValues.GetID(choiceName);
        }

        public IEnumerator<Field> GetEnumerator() => _fields.GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => _fields.GetEnumerator();
    }
}
