using System.Collections.Generic;
using System.Linq;

namespace CyneZo
{
    /// <summary>
    /// The value of a multiple-choice field: choice names separated by DELIMITER.
    /// </summary>
    public class MultiChoiceValues
    {
        public const char DELIMITER = ';';

        public MultiChoiceValues(string values)
        {
            Values = (values ?? "").Split(DELIMITER).Select(v => v.Trim()).Where(v => v != "").ToList();
        }

        public List<string> Values { get; }
    }

    public static class DtsField_Text
    {
        /// <summary>
        /// Text field values are equal when they match without regard to case and surrounding
        /// spaces; null equals "".
        /// </summary>
        public static bool Equal(string value1, string value2)
        {
            return string.Equals((value1 ?? "").Trim(), (value2 ?? "").Trim(), System.StringComparison.OrdinalIgnoreCase);
        }
    }
}
