/*
 * Holds one logon DataTable with ten typed columns, built once in the constructor and exposed
 * read-only. Callers fill rows from the table's own NewRow and append them with AddDataTable. Date
 * is a DateTime and Action ID and Session are ints, so text assigned to them is converted on
 * assignment and fails there if it cannot be parsed.
 */
using System;
using System.Data;

namespace RecordImporter
{
    public class VZLogonsDataTableProcessor
    {
        public DataTable dataTable { get; }

        public VZLogonsDataTableProcessor()
        {
            dataTable = InitializeDataTable();
        }

        /// <summary>
        /// Static, so every call returns a new, empty table with the same columns.
        /// </summary>
        public static DataTable InitializeDataTable()
        {
            // Create a new DataTable with a specific structure
            DataTable dataTable = new DataTable
            {
                Columns =
                {
                    { "Date", typeof(DateTime) },
                    { "Action", typeof(string) },
                    { "Action ID", typeof(int) },
                    { "User", typeof(string) },
                    { "Computer", typeof(string) },
                    { "Session", typeof(int) },
                    { "Project", typeof(string) },
                    { "View ID", typeof(string) },
                    { "License Type", typeof(string) },
                    { "Assign Type", typeof(string) }
                }
            };

            // Return the created DataTable
            return dataTable;
        }

        /// <summary>
        /// The row must have been made by this table's NewRow and not added already, or Rows.Add
        /// throws.
        /// </summary>
        public void AddDataTable(DataRow row)
        {
            dataTable.Rows.Add(row);
        }
    }
}
