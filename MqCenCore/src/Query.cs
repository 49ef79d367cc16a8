using CyneZo;
using MqUtilsNET;

using System;
using System.Data;
using System.Linq;

namespace MqCenCore
{
    /// <summary>
    /// A saved query of a project: the conditions that its records must meet, one row each in the
    /// conditions table (field, operator "=", "&gt;=" or "&lt;=", value). A query without
    /// conditions takes every record.
    /// </summary>
    public class Query
    {
        public const string QUERIES_TABLE = "tblQueries";
        public const string CONDITIONS_TABLE = "tblQueryConditions";
        public const string FLD_QUERY_ID = "nQueryID";
        public const string FLD_FIELD_ID = "nFieldID";
        public const string FLD_OPERATOR = "tOperator";
        public const string FLD_VALUE = "tValue";
        /// <summary>
        /// The assets whose organizational unit and fields may be written to Google.
        /// </summary>
        public const int ASSETS_ALLOWED_TO_UPDATE_GOOGLE = 95;

        internal Query(VNProject project, int id, string name)
        {
            ID = id;
            Name = name;
            SQLStatementBuilder sql = new SQLStatementBuilder();
            sql.Select("*", CONDITIONS_TABLE);
            sql.AddEqualCondition(FLD_QUERY_ID, id);
            DataSet ds = project.DataStore(VNDataStore.DataStoreType.DATASTORE_DTSDB).ExecuteQuery(sql);
            foreach (DataRow row in ds?.Tables[0].Rows.Cast<DataRow>() ?? new DataRow[0])
            {
                Field field = project.Fields.GetField(VNDataRow.GetL(row, FLD_FIELD_ID));
                string value = VNDataRow.Get(row, FLD_VALUE);
                switch (VNDataRow.Get(row, FLD_OPERATOR))
                {
                    case ">=":
                        ConditionExpressions.AndGTE(field, DateTime.Parse(value));
                        break;
                    case "<=":
                        ConditionExpressions.AndLTE(field, DateTime.Parse(value));
                        break;
                    default:
                        ConditionExpressions.AndEquals(field, value);
                        break;
                }
            }
        }

        public int ID { get; }
        public string Name { get; }
        public ConditionExpressionCollection ConditionExpressions { get; } = new ConditionExpressionCollection();
    }

    public class QueryCollection
    {
        private readonly VNProject _project;

        internal QueryCollection(VNProject project)
        {
            _project = project;
        }

        public bool Exists(int queryID) => Get(queryID) != null;

        /// <summary>
        /// Null when the project has no query with that ID.
        /// </summary>
        public Query Get(int queryID)
        {
            SQLStatementBuilder sql = new SQLStatementBuilder();
            sql.Select("*", Query.QUERIES_TABLE);
            sql.AddEqualCondition(RecordCollection.FLD_ID, queryID);
            sql.AddEqualCondition(FieldCollection.FLD_PROJECT_ID, _project.ID);
            DataSet ds = _project.DataStore(VNDataStore.DataStoreType.DATASTORE_DTSDB).ExecuteQuery(sql);
            if (ds == null || ds.Tables[0].Rows.Count == 0) return null;
            return new Query(_project, queryID, VNDataRow.Get(ds.Tables[0].Rows[0], VNProject.FLD_NAME));
        }
    }
}
