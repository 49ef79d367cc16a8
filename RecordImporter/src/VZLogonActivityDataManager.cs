using Google.Apis.Admin.Directory.directory_v1.Data;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text;

namespace RecordImporter
{
    /// <summary>
    /// Duplicate of the logon data manager logic with its own table; reports behave the same way.
    /// </summary>
    public class VZLogonActivityDataManager
    {
        public DataTable dataTable { get; }
        private string VSupportUser = "vsupport";

        VZLogonsDataTableProcessor dtProcessor = new VZLogonsDataTableProcessor();

        public VZLogonActivityDataManager() {}

        public void SetDataOnDataTable(List<List<string>> logonsList)
        {
            int columnCounts = dtProcessor.dataTable.Columns.Count;
            foreach (var fileData in logonsList)
            {
                // Only lines with exactly ten values make it into the table.
                if (fileData.Count == columnCounts)
                {
                    // Add the row once the file data has been mapped to the columns
                    DataRow newRow = dtProcessor.dataTable.NewRow();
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
        /// Returns only the header when the latest logon belongs to the support account.
        /// </summary>
        public string GetUserLastActiveData()
        {
            // Filter rows where Action = '[Log On]'
            string filteredValue = "Action = '[Log On]'";

            // Order by Date in ascending order (most recent last)
            string sortOrder = "Date ASC";

            // Sorted by the DateTime column, so the last row is the latest logon.
            DataRow[] filteredRows = dtProcessor.dataTable.Select(filteredValue, sortOrder);

            StringBuilder stringBuilder = new StringBuilder();
            stringBuilder.AppendLine("=============================");
            stringBuilder.AppendLine("Last activity user logon: ");
            stringBuilder.AppendLine("=============================");

            if (filteredRows.Length > 0)
            {
                // The most recent row will be the last one in the sorted result
                DataRow latestRow = filteredRows[filteredRows.Length - 1];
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
                Console.WriteLine("No se encontraron filas que coincidan con el filtro.");
            }

            return stringBuilder.ToString();
        }

        /// <summary>
        /// The support account is not filtered here; returns (null, null) on an empty table.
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
                string date = latestRow["Date"].ToString();

                return (user, date);
            }

            return (null, null);
        }

        /// <summary>
        /// Groups the second time by month name only, so the same month in different years falls
        /// into one section.
        /// </summary>
        public string GetLogonsUserByMonths()
        {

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
                // Every user of a group has the heading's year.
                string year = item.logons.FirstOrDefault()?.year;
                stringBuilder.AppendLine();
                stringBuilder.AppendLine($"Date: {item.monthName} {year}");
                foreach (var userLogon in item.logons)
                {
                    // The support account is hidden from output but still part of the counts.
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
