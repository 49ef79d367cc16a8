// Stand-in for the ExcelDataReader.DataSet package, which is not served here: the reader's
// worksheets as the tables of a DataSet.
using System;
using System.Data;

namespace ExcelDataReader
{
    public class ExcelDataTableConfiguration
    {
        /// <summary>
        /// The first row of each sheet gives the column names.
        /// </summary>
        public bool UseHeaderRow { get; set; }
    }

    public class ExcelDataSetConfiguration
    {
        public Func<IExcelDataReader, ExcelDataTableConfiguration> ConfigureDataTable { get; set; }
    }

    public static class ExcelDataReaderExtensions
    {
        /// <summary>
        /// One table per worksheet, named after it, read from the first row whatever the reader
        /// has read before.
        /// </summary>
        public static DataSet AsDataSet(this IExcelDataReader reader, ExcelDataSetConfiguration configuration)
        {
            DataSet dataSet = new DataSet();
            reader.Reset();
            do
            {
                ExcelDataTableConfiguration tableConfiguration = configuration?.ConfigureDataTable?.Invoke(reader) ?? new ExcelDataTableConfiguration();
                DataTable table = new DataTable(reader.Name);
                bool first = true;
                while (reader.Read())
                {
                    while (table.Columns.Count < reader.FieldCount)
                        table.Columns.Add(null, typeof(object));
                    if (first && tableConfiguration.UseHeaderRow)
                    {
                        for (int i = 0; i < reader.FieldCount; i++)
                        {
                            string name = Convert.ToString(reader.GetValue(i));
                            if (!string.IsNullOrEmpty(name) && !table.Columns.Contains(name)) table.Columns[i].ColumnName = name;
                        }
                    }
                    else
                    {
                        object[] values = new object[table.Columns.Count];
                        for (int i = 0; i < reader.FieldCount; i++)
                            values[i] = reader.GetValue(i) ?? DBNull.Value;
                        table.Rows.Add(values);
                    }
                    first = false;
                }
                dataSet.Tables.Add(table);
            }
            while (reader.NextResult());
            return dataSet;
        }
    }
}
