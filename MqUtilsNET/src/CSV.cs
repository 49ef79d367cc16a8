/*
 * Parses comma-separated text with double-quoted values into rows of strings. It returns them
 * either as a DataTable or as the list of first-column values. ReadLines is the one parser both
 * public methods share, and it reads the whole file into memory at once.
 */
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Text;

namespace MqUtilsNET
{
    public static class CSV
    {
        /// <summary>
        /// Reads a comma-separated file with double-quoted values into a table of strings. With
        /// header, the first line names the columns; otherwise they are Column1, Column2 and so on.
        /// Returns null when the file holds no line.
        /// </summary>
        public static DataTable CSVFileToDataSet(string path, bool trimValues, bool header)
        {
            List<List<string>> lines = ReadLines(path);
            if (lines.Count == 0) return null;

            DataTable table = new DataTable(Path.GetFileNameWithoutExtension(path));
            // The widest line sets the column count, so shorter lines leave their last columns as
            // DBNull.
            int columns = lines.Max(l => l.Count);
            for (int i = 0; i < columns; i++)
            {
                string name = header && i < lines[0].Count ? lines[0][i].Trim() : "";
                // Blank or repeated header names fall back to the name of their position, so a
                // header "ID,,ID" gives ID, Column2 and Column3.
                if (name == "" || table.Columns.Contains(name)) name = "Column" + (i + 1);
                table.Columns.Add(name, typeof(string));
            }
            foreach (List<string> line in lines.Skip(header ? 1 : 0))
            {
                DataRow row = table.NewRow();
                for (int i = 0; i < line.Count; i++)
                    row[i] = trimValues ? line[i].Trim() : line[i];
                table.Rows.Add(row);
            }
            return table;
        }

        /// <summary>
        /// The first value of every line after the header: the record IDs of the file.
        /// </summary>
        public static List<string> GetIDsOfRows(string path)
        {
            // The first line is skipped whether or not it is a header.
            return ReadLines(path).Skip(1).Where(l => l.Count > 0).Select(l => l[0].Trim()).ToList();
        }

        private static List<List<string>> ReadLines(string path)
        {
            List<List<string>> lines = new List<List<string>>();
            string text = File.ReadAllText(path);
            List<string> line = new List<string>();
            StringBuilder value = new StringBuilder();
            bool quoted = false;
            for (int i = 0; i < text.Length; i++)
            {
                char c = text[i];
                if (quoted)
                {
                    // Inside quotes a doubled quote is an escaped quote, so "a""b" gives a"b;
                    // commas and line breaks inside quotes stay part of the value.
                    if (c == '"' && i + 1 < text.Length && text[i + 1] == '"') { value.Append('"'); i++; }
                    else if (c == '"') quoted = false;
                    else value.Append(c);
                }
                else if (c == '"') quoted = true;
                else if (c == ',') { line.Add(value.ToString()); value.Clear(); }
                else if (c == '\r' || c == '\n')
                {
                    // A CR LF pair counts as one line end, so Windows line ends add no empty
                    // lines.
                    if (c == '\r' && i + 1 < text.Length && text[i + 1] == '\n') i++;
                    line.Add(value.ToString());
                    value.Clear();
                    // A line whose only value is empty, that is a blank line, is dropped, but a
                    // line of just commas such as ",," is kept as three empty values.
                    if (line.Count > 1 || line[0] != "") lines.Add(line);
                    line = new List<string>();
                }
                else value.Append(c);
            }
            // The text after the last line break becomes the last line, so a file without a final
            // line break loses nothing and a trailing line break adds no empty line.
            line.Add(value.ToString());
            if (line.Count > 1 || line[0] != "") lines.Add(line);
            return lines;
        }
    }
}
