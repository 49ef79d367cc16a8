using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text;

namespace RecordImporter
{
    /// <summary>
    /// Loads parsed logon lines into a typed table and builds text reports from it.
    /// </summary>
    public class VZDataManager
    {
        public DataTable dataTable { get; }
        private string VSupportUser = "vsupport";

        VZLogonsDataTableProcessor dtProcessor = new VZLogonsDataTableProcessor();

        public VZDataManager() {}

        /// <summary>
        /// Lines whose value count differs from the column count (ten) are silently dropped.
        /// </summary>
        public void SetDataOnDataTable(List<List<string>> logonsList)
        {
            int columnCounts = dtProcessor.dataTable.Columns.Count;
            foreach (var fileData in logonsList)
            {
                if (fileData.Count == columnCounts)
                {
                    // Add the row once the file data has been mapped to the columns
                    DataRow newRow = dtProcessor.dataTable.NewRow();
                    // Assigning strings to typed columns makes the table convert them; text that
                    // cannot become a DateTime or int throws and ends the whole load.
                    newRow["Date"] = fileData[0];
                    newRow["Action"] = fileData[1];
                    newRow["Action ID"] = fileData[2];
                    newRow["User"] = fileData[3];
                    newRow["Computer"] = fileData[4];
                    newRow["Session"] = fileData[5];
                    newRow["Project"] = fileData[6];
                    newRow["View ID"] = fileData[7];
                    newRow["License Type"] = fileData[8];
                    newRow["Assign Type"] = fileData[9];
                    dtProcessor.AddDataTable(newRow);
                }
            }
        }


        /// <summary>
        /// Returns only the header when the latest logon belongs to the support account; it does
        /// not fall back to an earlier user.
        /// </summary>
        public string GetUserLastActiveData()
        {
            // Filter rows where Action = '[Log On]'
            string filteredValue = "Action = '[Log On]'";

            // Order by Date in ascending order (most recent last)
            string sortOrder = "Date ASC";

            DataRow[] filteredRows = dtProcessor.dataTable.Select(filteredValue, sortOrder);

            StringBuilder stringBuilder = new StringBuilder();
            stringBuilder.AppendLine("=============================");
            stringBuilder.AppendLine("Last activity user logon: ");
            stringBuilder.AppendLine("=============================");

            if (filteredRows.Length > 0)
            {
                // The most recent row will be the last one in the sorted result
                DataRow latestRow = filteredRows[filteredRows.Length - 1];
                // Sorting by the DateTime column puts the latest logon last, even across files.
                string user = latestRow["User"]?.ToString();

                if (user != VSupportUser)
                {
                    stringBuilder.AppendLine($"User: {latestRow["User"]}");
                    stringBuilder.AppendLine($"Date: {latestRow["Date"]}");
                }
            }
            else
            {
                stringBuilder.AppendLine("No data found for last active user");
                // Console-only message; the returned report carries the English text instead.
                Console.WriteLine("No se encontraron filas que coincidan con el filtro.");
            }

            return stringBuilder.ToString();
        }

        /// <summary>
        /// Unlike the report, the support account is not excluded here; returns (null, null) when
        /// there is no logon row.
        /// </summary>
        public (string, string) GetUserClientLastActiveData()
        {
            // Filter rows where Action = '[Log On]'
            string filteredValue = "Action = '[Log On]'";

            // Order by Date in ascending order (most recent last)
            string sortOrder = "Date ASC";

            DataRow[] filteredRows = dtProcessor.dataTable.Select(filteredValue, sortOrder);

            if (filteredRows.Length > 0)
            {
                // The most recent row will be the last one in the sorted result
                DataRow latestRow = filteredRows[filteredRows.Length - 1];
                string user = latestRow["User"].ToString();
                // A form that the customer-record server reads whatever either culture is.
                string date = ((DateTime)latestRow["Date"]).ToString("yyyy-MM-dd HH:mm:ss", System.Globalization.CultureInfo.InvariantCulture);

                return (user, date);
            }

            return (null, null);
        }

        /// <summary>
        /// Counts logons per user per month and year, then groups again by month and year, one
        /// section each.
        /// </summary>
        public string GetLogonsUserByMonths()
        {

            // Casting Action, User and Date assumes no DBNull values; a null there throws.
            var logonData = dtProcessor.dataTable.Rows.Cast<DataRow>()
                    .Where(row => (string)row["Action"] == "[Log On]") // Filter for "[Log On]" only
                    .GroupBy(row => new
                    {
                        user = (string)row["User"],
                        month = ((DateTime)row["Date"]).ToString("MMMM"),  // Extract month
                        year = ((DateTime)row["Date"]).ToString("yyyy") // Extract year
                    })
                    .Select(grp => new
                    {
                        user = grp.Key.user,
                        month = grp.Key.month,
                        year = grp.Key.year,
                        timesLogOn = grp.Count() // Count the number of "[Log On]" entries
                    })
                    .GroupBy(q => new { q.month, q.year }) // Group by month and year
                    .Select(g => new
                    {
                        monthName = g.Key.month, // Extract month from grouping
                        logons = g.Select(userLogon => new
                        {
                            user = userLogon.user,
                            logOnsNumber = userLogon.timesLogOn, // Count all type of user logon


                            month = userLogon.month, // Month name
                            year = userLogon.year // Year
                        }).OrderByDescending(x => x.logOnsNumber).ToList() // Order by number of logons
                    })
                    .ToList();


            StringBuilder stringBuilder = new StringBuilder();
            stringBuilder.AppendLine();
            stringBuilder.AppendLine("=============================");
            stringBuilder.AppendLine("Logons by month:");
            stringBuilder.AppendLine("=============================");


            foreach (var item in logonData)
            {
                // Every user of a section has its year.
                string year = item.logons.FirstOrDefault()?.year;
                stringBuilder.AppendLine();
                stringBuilder.AppendLine($"Date: {item.monthName} {year}");
                foreach (var userLogon in item.logons)
                {
                    // The support account is left out of the report but still counted in the
                    // grouping.
                    if (userLogon.user != VSupportUser)
                    {
                        stringBuilder.AppendLine($"User: {userLogon.user}, Number of logons: {userLogon.logOnsNumber}");
                    }

                }
            }

            return stringBuilder.ToString();
        }

    }
}
