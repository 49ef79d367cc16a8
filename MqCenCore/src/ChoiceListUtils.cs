using CyneZo;
using MqUtilsNET;

using System.Collections.Generic;
using System.Collections.Specialized;
using System.Data;
using System.Linq;

namespace MqCenCore
{
    /// <summary>
    /// A query that narrows a choice list to a context; none is defined.
    /// </summary>
    public class ContextQuery
    {
    }

    /// <summary>
    /// The choices of a field for the web pages: the SQL that lists them and the list as JSON.
    /// </summary>
    public class ChoiceListUtils
    {
        private readonly MqCensusSessionCore _session;
        private readonly int _projectID;
        private readonly int _fieldID;

        public ChoiceListUtils(MqCensusSessionCore session, int projectID, int fieldID)
        {
            _session = session;
            _projectID = projectID;
            _fieldID = fieldID;
        }

        /// <summary>
        /// The SQL that lists the table's choices, IDs and names. recID is the record of the
        /// query's RID, when it has one.
        /// </summary>
        public static SQLStatementBuilder GetSQLForChoiceTable(MqCensusSessionCore session, VNProject project, ChoiceTable choiceTable, NameValueCollection queryString, List<ContextQuery> contextQueries, ref int recID)
        {
            recID = MqCenUtils.IfNullL(queryString["RID"]);
            SQLStatementBuilder sql = new SQLStatementBuilder();
            sql.Select(ChoiceTable.FLD_ID + ", " + ChoiceTable.FLD_NAME, choiceTable.TableName);
            return sql;
        }

        /// <summary>
        /// The field's choices as a JSON list of {ID, Name}; "[]" for a field without choices.
        /// </summary>
        public string GetJsonForChoiceTable(NameValueCollection queryString)
        {
            VNProject project = _session.Projects.Get(_projectID);
            Field field = project?.Fields.GetField(_fieldID);
            if (field == null || string.IsNullOrEmpty(field.ChoiceTable)) return "[]";
            int recID = 0;
            DataSet ds = field.ChoiceValues.ChoicesDataStore.ExecuteQuery(GetSQLForChoiceTable(_session, project, field.ChoiceValues, queryString, null, ref recID));
            return VNString.JSON_Serialize(ds.Tables[0].Rows.Cast<DataRow>().Select(r => new { ID = VNDataRow.GetL(r, ChoiceTable.FLD_ID), Name = VNDataRow.Get(r, ChoiceTable.FLD_NAME) }).ToList());
        }
    }
}
