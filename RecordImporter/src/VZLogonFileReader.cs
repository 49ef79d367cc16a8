using System;
using System.Collections.Generic;
using System.IO;

namespace RecordImporter
{
    /// <summary>
    /// Reads comma-separated logon files from one folder; missing or empty files are reported to
    /// the console and skipped.
    /// </summary>
    public class VZLogonFileReader
    {
        /// <summary>
        /// Reads logon data from a list of file names located at a specified path.
        /// Each file's data is processed into a list of lists of strings where each inner list represents a line split into ten values.
        /// </summary>
        /// <param name="basePath">The base directory path where the log files are located.</param>
        /// <param name="fileNames">A list of file names that are to be read from the base directory.</param>
        /// <returns>
        /// A list of lists, where each inner list contains up to ten strings representing the split values from each line of each file.
        /// </returns>
        public List<List<string>> Read(string basePath, List<string> fileNames)
        {
            List<List<string>> logonsList = new List<List<string>>();
            foreach (var item in fileNames)
            {
                string filePath = Path.Combine(basePath, item);
                if (!File.Exists(filePath))
                {
                    Console.WriteLine($@"File not found: {filePath}");
                    continue;
                }

                using (var enumerator = File.ReadLines(filePath).GetEnumerator())
                {
                    // The first line is consumed and thrown away as the header.
                    if (!enumerator.MoveNext())
                    {
                        Console.WriteLine("File is empty.");
                        continue;
                    }

                    while (enumerator.MoveNext())
                    {
                        string line = enumerator.Current;
                        if (!string.IsNullOrWhiteSpace(line))
                        {
                            // A plain comma split: quoted fields that contain commas are broken
                            // apart.
                            string[] values = line.Split(',');
                            // A line with more than ten values is cut into chunks of ten, for
                            // example 25 values give chunks of 10, 10 and 5; short chunks are
                            // later dropped by the data managers.
                            for (int i = 0; i < values.Length; i += 10)
                            {
                                var splitLine = new List<string>();
                                for (int j = i; j < i + 10 && j < values.Length; j++)
                                {
                                    splitLine.Add(values[j]);
                                }
                                logonsList.Add(splitLine);
                            }
                        }


                    }
                }
            }
            return logonsList;
        }
    }
}
