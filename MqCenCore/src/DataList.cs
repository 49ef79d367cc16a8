using CyneZo;
using MqUtilsNET;

using System;
using System.Data;
using System.Linq;

namespace MqCenCore
{
    public class MqQueryEngine
    {
        /// <summary>
        /// How the columns of a list are named; the numbers are DtsFieldDef.JSONPropertyMapping's.
        /// </summary>
        public enum FieldAliasTemplateEnum
        {
            ID = DtsFieldDef.JSONPropertyMapping.ID,
            GID = DtsFieldDef.JSONPropertyMapping.GID,
            Caption = DtsFieldDef.JSONPropertyMapping.Caption,
            FieldName = DtsFieldDef.JSONPropertyMapping.FieldNameAsPropertyName
        }
    }

    /// <summary>
    /// A list of a project's records: the query that selects them, the layout of its columns,
    /// the field it is sorted by, how many it shows at most (0: all) and how columns are named.
    /// </summary>
    public class DataListInfo
    {
        public DataListInfo(VNProject project, int queryID, int layoutID, int sortID)
        {
            Project = project;
            QueryID = queryID;
            LayoutID = layoutID;
            SortID = sortID;
        }

        public VNProject Project { get; }
        public int QueryID { get; }
        public int LayoutID { get; }
        public int SortID { get; }
        public int TopN { get; set; }
        public MqQueryEngine.FieldAliasTemplateEnum FieldColumnsTemplate { get; set; } = MqQueryEngine.FieldAliasTemplateEnum.FieldName;
    }

    /// <summary>
    /// The columns of a list: a row of the list layouts table with its field IDs separated by ";".
    /// </summary>
    public class ListLayout
    {
        public const string LIST_LAYOUTS_TABLE = "tblListLayouts";
        public const string FLD_FIELDS = "tFields";

        private readonly string _fields;

        internal ListLayout(DataRow row)
        {
            ID = VNDataRow.GetL(row, RecordCollection.FLD_ID);
            _fields = VNDataRow.Get(row, FLD_FIELDS);
        }

        public int ID { get; }

        public int[] GetFieldIDs() => _fields.Split(MultiChoiceValues.DELIMITER).Where(f => f.Trim() != "").Select(f => f.IfNullL()).ToArray();
    }

    public class ListLayoutCollection
    {
        private readonly VNProject _project;

        internal ListLayoutCollection(VNProject project)
        {
            _project = project;
        }

        /// <summary>
        /// Null when the project has no layout with that ID.
        /// </summary>
        public ListLayout Get(int layoutID)
        {
            SQLStatementBuilder sql = new SQLStatementBuilder();
            sql.Select("*", ListLayout.LIST_LAYOUTS_TABLE);
            sql.AddEqualCondition(RecordCollection.FLD_ID, layoutID);
            sql.AddEqualCondition(FieldCollection.FLD_PROJECT_ID, _project.ID);
            DataRow row = _project.DataStore(VNDataStore.DataStoreType.DATASTORE_DTSDB).ExecuteQuery(sql)?.Tables[0].Rows.Cast<DataRow>().FirstOrDefault();
            return row == null ? null : new ListLayout(row);
        }
    }

    /// <summary>
    /// The attributes of a web view, columns of its row in the web views table.
    /// </summary>
    public class WebViewAttributeCollection
    {
        public enum Attribute
        {
            /// <summary>
            /// The template of the view's record details, with [column] for each value.
            /// </summary>
            TriggerValue
        }

        public const string FLD_TRIGGER_VALUE = "tTriggerValue";

        private readonly WebView _view;

        internal WebViewAttributeCollection(WebView view)
        {
            _view = view;
        }

        public string GetValue(Attribute attribute) => VNDataRow.Get(_view.Row(), FLD_TRIGGER_VALUE);
    }

    /// <summary>
    /// The form of a web view: the query that loads a record with the view's fields.
    /// </summary>
    public class DtsForm
    {
        private readonly WebView _view;

        public DtsForm(WebView view)
        {
            _view = view;
        }

        /// <summary>
        /// SELECT of the view's fields of the record %1; "" for a view without fields.
        /// </summary>
        public string GetLoadRecordSQLTemplate()
        {
            string[] columns = VNDataRow.Get(_view.Row(), WebViewGenerator.FLD_FIELDS).Split(MultiChoiceValues.DELIMITER).Where(f => f.Trim() != "")
                .Select(f => _view.Project.Fields.GetField(f.IfNullL())?.Name).Where(c => c != null).ToArray();
            return columns.Length == 0 ? "" : "SELECT " + string.Join(", ", columns) + " FROM " + _view.Project.TableName + " WHERE " + RecordCollection.FLD_ID + " = %1";
        }
    }

    public static class GeoUtilities
    {
        private const double EARTH_RADIUS_KM = 6371;

        /// <summary>
        /// The great-circle distance between two places, in km.
        /// </summary>
        public static double CalculateDistanceKm(decimal latitude1, decimal longitude1, decimal latitude2, decimal longitude2)
        {
            Func<decimal, double> radians = d => (double)d * Math.PI / 180;
            double a = Math.Pow(Math.Sin((radians(latitude2) - radians(latitude1)) / 2), 2)
                + Math.Cos(radians(latitude1)) * Math.Cos(radians(latitude2)) * Math.Pow(Math.Sin((radians(longitude2) - radians(longitude1)) / 2), 2);
            return 2 * EARTH_RADIUS_KM * Math.Asin(Math.Sqrt(a));
        }
    }
}
