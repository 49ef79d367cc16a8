using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace RecordImporter
{
    /// <summary>
    /// Builds logon file names of the form MqLogons + abbreviated month + four-digit year + .csv,
    /// for example MqLogonsNov2024.csv.
    /// </summary>
    public class VZFileNameGenerator
    {
        public List<string> FilesNamesList;

        public VZFileNameGenerator()
        {
            FilesNamesList = new List<string>();
        }

        public string GenerateLogonFileName(DateTime date)
        {
            // English month names whatever the current culture, as ParseDateFromFileName reads them.
            string monthAbbreviation = date.ToString("MMM", System.Globalization.CultureInfo.InvariantCulture); // Generate abbreviated month name
            int year = date.Year; // Directly get the year

            return $"MqLogons{monthAbbreviation}{year:D4}.csv";
        }

        /// <summary>
        /// Generate filesNames of logons files in the specified range and save it on FilesNamesList
        /// </summary>
        /// <param name="fromDate"> The starting date of the range, inclusive. </param>
        /// <param name="toDate"> The ending date of the range, inclusive. </param>
        public void GenerateFilesListNameByDateRange(DateTime fromDate, DateTime toDate)
        {
            // Start from the first day of the first date's month, so the last month is reached
            // whatever its day
            DateTime currentDate = new DateTime(fromDate.Year, fromDate.Month, 1);

            // Loop to generate file names until the toDate is reached
            while (currentDate <= toDate.Date)
            {
                string fileName = GenerateLogonFileName(currentDate);
                FilesNamesList.Add(fileName);

                // Advance to the next month
                currentDate = currentDate.AddMonths(1);
            }
        }

        /// <summary>
        /// Returns the first of the month of the newest matching file, or today when no file
        /// matches.
        /// </summary>
        public DateTime getMoreRecentDate(string filePath, string fileNameRegex)
        {
            // Get today's date
            var fileNameDate = DateTime.Today;
            var files = Directory.GetFiles(filePath, fileNameRegex)
            .Select(f => Path.GetFileName(f)) // Select only the file names
            .ToArray();

            // Process the list: parse dates, sort, and return
            var fileDates = files
                .Select(file => new
                {
                    File = file,
                    Date = ParseDateFromFileName(file) // Extraer la fecha del nombre del archivo
                })
                .OrderByDescending(x => x.Date) // Ordenar por antigüedad descendente
                .ToArray();

            if (fileDates.Length > 0)
            {
                fileNameDate = fileDates[0].Date;
            }

            return fileNameDate;
        }

        /// <summary>
        /// Expects the month at position 8 and the year at 11, matching the MqLogons prefix; other
        /// names throw, and an unknown month gives month 0, which also throws.
        /// </summary>
        private static DateTime ParseDateFromFileName(string fileName)
        {
            string[] months =
            {
                "Jan", "Feb", "Mar", "Apr", "May", "Jun",
                "Jul", "Aug", "Sep", "Oct", "Nov", "Dec"
            };

            // Extraer el mes y el año del nombre del archivo
            string monthAbbreviation = fileName.Substring(8, 3); // Extraer las letras del mes (por ejemplo, "Nov")
            int year = int.Parse(fileName.Substring(11, 4));    // Extraer el año (por ejemplo, "2024")

            // Obtener el número del mes desde la abreviatura
            int month = Array.IndexOf(months, monthAbbreviation) + 1; // Sumar 1 porque Array.IndexOf es base 0

            // Retornar la fecha construida con el mes y año (día será el primer día del mes)
            return new DateTime(year, month, 1);
        }

        /// <summary>
        /// Generates a list of file names in the format "MqLogons{Month}{Year}.csv" starting from the current date and counting backwards
        /// a specified number of calendar months.
        /// </summary>
        /// <param name="numberOfDays">The number of calendar months to count backwards from the current date to determine the starting month.</param>
        public void CreateLogonsFilesNamesFromLastNDays(int numberOfDays)
        {
            DateTime currentDate = DateTime.Today; // Actual Date
            DateTime startDate = currentDate.AddDays(-numberOfDays).Date;// Day n number (Ex. 2 = yesterday )


            //To avoid Null Exception if logons from the current day  don't exist, we set the start day of the month to range
            startDate = new DateTime(startDate.Year, startDate.Month, 1);

            //We set the end of the days current month
            currentDate = new DateTime(currentDate.Year, currentDate.Month, DateTime.DaysInMonth(currentDate.Year,currentDate.Month));

            List<string> fileNamesList = new List<string>();
            // Loop until the current range date
            while (startDate <= currentDate)
            {

                string logonsFileName = GenerateLogonFileName(startDate);
                fileNamesList.Add(logonsFileName);

                // Advance to the next month
                startDate = startDate.AddMonths(1);
            }
            // Reversed so the newest month comes first.
            fileNamesList.Reverse();// Easy way to order files names list

            // Replaces any names from an earlier call.
            FilesNamesList.Clear();
            FilesNamesList.AddRange(fileNamesList);
        }

        /// <summary>
        /// Same as the overload above, but counts back from startDate instead of today.
        /// </summary>
        public void CreateLogonsFilesNamesFromLastNDays(int numberOfDays, DateTime startDate)
        {
            DateTime currentDate = startDate; // Actual Date
            currentDate = currentDate.AddDays(-numberOfDays).Date;// Day n number (Ex. 2 = yesterday )
            //To avoid Null Exception if logons from the current day  don't exist, we set the start day of the month to range
            currentDate = new DateTime(currentDate.Year, currentDate.Month, 1);


            //We set the end of the days current month
            startDate = new DateTime(startDate.Year, startDate.Month, DateTime.DaysInMonth(startDate.Year, startDate.Month));

            List<string> fileNamesList = new List<string>();
            // Loop until the current range date
            while (currentDate <= startDate)
            {

                string logonsFileName = GenerateLogonFileName(currentDate);
                fileNamesList.Add(logonsFileName);

                // Advance to the next month
                currentDate = currentDate.AddMonths(1);
            }
            fileNamesList.Reverse();// Easy way to order files names list

            FilesNamesList.Clear();
            FilesNamesList.AddRange(fileNamesList);
        }
    }
}
