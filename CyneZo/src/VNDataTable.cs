/*
 * Wraps a DataTable so it can be handed to ADODB code as a client-side, disconnected recordset,
 * and offers a helper that trims text cells in place.
 */
using System;
using System.Data;

namespace CyneZo
{
    public class VNDataTable
    {
        /// <summary>
        /// Every recordset field is a wide-character text field of this width, whatever the
        /// column's own type.
        /// </summary>
        private const int TEXT_FIELD_SIZE = 500;

        public VNDataTable(DataTable table)
        {
            DataTable = table;
        }

        public DataTable DataTable { get; }

        /// <summary>
        /// A disconnected recordset with a text field per column and a record per row.
        /// </summary>
        public ADODB.Recordset ConvertToRecordset()
        {
            ADODB.Recordset recordset = new ADODB.Recordset();
            recordset.CursorLocation = ADODB.CursorLocationEnum.adUseClient;
            foreach (DataColumn column in DataTable.Columns)
                recordset.Fields.Append(column.ColumnName, ADODB.DataTypeEnum.adVarWChar, TEXT_FIELD_SIZE, ADODB.FieldAttributeEnum.adFldUnspecified, Type.Missing);
            // Opening with no source after the fields are appended gives an empty in-memory
            // recordset that AddNew can fill.
            recordset.Open(Type.Missing, Type.Missing, ADODB.CursorTypeEnum.adOpenUnspecified, ADODB.LockTypeEnum.adLockUnspecified, -1);
            foreach (DataRow row in DataTable.Rows)
            {
                recordset.AddNew();
                foreach (DataColumn column in DataTable.Columns)
                {
                    // DBNull cells are not assigned; other values pass through MqCenUtils.IfNull
                    // before they are set.
                    if (row[column] != DBNull.Value) recordset.Fields[column.ColumnName].Value = MqUtilsNET.MqCenUtils.IfNull(row[column]);
                }
                recordset.Update();
            }
            return recordset;
        }

        /// <summary>
        /// Trims the text cells; cells of other types are left as they are.
        /// </summary>
        public static void TrimAllValues(DataTable table)
        {
            foreach (DataRow row in table.Rows)
            {
                foreach (DataColumn column in table.Columns)
                {
                    // Read-only columns are skipped, since assigning to them throws for rows
                    // already in the table.
                    if (row[column] is string text && !column.ReadOnly) row[column] = text.Trim();
                }
            }
        }
    }
}
