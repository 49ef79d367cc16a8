using MqUtilsNET;

using System.Data;

namespace CyneZo
{
    /// <summary>
    /// Reads the cells of a row as text or numbers. A missing column or a DBNull reads as "" or 0.
    /// </summary>
    public class VNDataRow
    {
        public VNDataRow(DataRow row)
        {
            DataRow = row;
        }

        public DataRow DataRow { get; }

        public string Get(string column) => Get(DataRow, column);

        public int GetL(string column) => GetL(DataRow, column);

        /// <summary>
        /// The cells of the columns, joined by "-"; "" when no column is given.
        /// </summary>
        public string Get(string[] columns) => columns == null ? "" : string.Join("-", System.Linq.Enumerable.Select(columns, Get));

        public static string Get(DataRow row, string column)
        {
            return ColumnExists(row, column) ? MqCenUtils.IfNull(row[column]) : "";
        }

        public static int GetL(DataRow row, string column)
        {
            return ColumnExists(row, column) ? MqCenUtils.IfNullL(row[column]) : 0;
        }

        public static bool ColumnExists(DataRow row, string column)
        {
            return row != null && !string.IsNullOrEmpty(column) && row.Table.Columns.Contains(column);
        }

        /// <summary>
        /// Null when there is no column of that name.
        /// </summary>
        public static DataColumn GetDataColumn(string name, DataColumnCollection columns)
        {
            return !string.IsNullOrEmpty(name) && columns.Contains(name) ? columns[name] : null;
        }
    }
}
