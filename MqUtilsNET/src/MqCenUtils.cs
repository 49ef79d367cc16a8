/*
 * Converts loosely typed values, such as database cells, to strings, integers and booleans,
 * falling back to fixed defaults instead of throwing. It also holds small helpers for recordsets
 * and stored secrets. All number parsing uses the invariant culture, so the decimal separator is
 * always "." whatever the machine's language.
 */
using System;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;

namespace MqUtilsNET
{
    public static class MqCenUtils
    {
        /// <summary>
        /// Null and DBNull give "".
        /// </summary>
        public static string IfNull(object value)
        {
            if (value == null || value == DBNull.Value) return "";
            // Dates use the shared output format rather than the culture's format.
            if (value is DateTime date) return date.ToString(CenUtilsNETConstants.DATETIME_OUTPUT_FORMAT);
            return value.ToString();
        }

        /// <summary>
        /// Null, DBNull, empty and non-numeric values give 0. A decimal number is truncated.
        /// </summary>
        public static int IfNullL(this object value)
        {
            if (value == null || value == DBNull.Value) return 0;
            if (value is bool b) return b ? 1 : 0;
            // An enum gives its underlying number, so YesNo.Values.Yes gives 1.
            if (value is Enum) return Convert.ToInt32(value);
            // Non-string numeric values go through double and are truncated toward zero, so 2.9
            // gives 2 and -2.9 gives -2. A value outside the int range, or a DateTime, which
            // cannot become a double, throws inside and gives 0.
            if (value is IConvertible && !(value is string))
            {
                try
                {
                    return Convert.ToInt32(Math.Truncate(Convert.ToDouble(value, CultureInfo.InvariantCulture)));
                }
                catch (Exception)
                {
                    return 0;
                }
            }
            string text = value.ToString().Trim();
            // Text is tried as a whole number first, then as a floating number within the int
            // range. So " 42 " gives 42, "3.7" gives 3 and "1e3" gives 1000, while "5000000000"
            // and "abc" give 0.
            if (int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out int result)) return result;
            if (double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out double number)
                && number >= int.MinValue && number <= int.MaxValue)
                return (int)Math.Truncate(number);
            return 0;
        }

        /// <summary>
        /// True for a database bit or boolean that is set, "True", "Yes", "Y" and any non-zero number.
        /// </summary>
        public static bool IfNullBoolean(object value)
        {
            if (value == null || value == DBNull.Value) return false;
            if (value is bool b) return b;
            string text = value.ToString().Trim();
            // Matching ignores case, so "YES" and "y" count; "No", "False" and "" give false,
            // while "-1" and "0.5" give true.
            if (text.Equals("true", StringComparison.OrdinalIgnoreCase) || text.Equals("yes", StringComparison.OrdinalIgnoreCase)
                || text.Equals("y", StringComparison.OrdinalIgnoreCase))
                return true;
            return double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out double number) && number != 0;
        }

        public static bool IsNumeric(string value)
        {
            // Null or empty text gives false, and thousands separators are not accepted, so
            // "1,000" is not numeric.
            return double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out _);
        }

        public static bool FieldExistsInRec(ADODB.Recordset recordset, string fieldName)
        {
            foreach (ADODB.Field field in recordset.Fields)
            {
                // Names are compared ignoring case, so "NAME" finds a field named "Name".
                if (string.Equals(field.Name, fieldName, StringComparison.OrdinalIgnoreCase)) return true;
            }
            return false;
        }

        /// <summary>
        /// Decrypts a stored secret: base64 text protected for this machine's user by the
        /// system's data protection.
        /// </summary>
        public static string Decrypt(string encrypted)
        {
            if (string.IsNullOrEmpty(encrypted)) return "";
            // Only the same Windows user can unprotect the data; text that is not base64, or that
            // was protected for another user, throws rather than returning a value.
            byte[] data = ProtectedData.Unprotect(Convert.FromBase64String(encrypted), null, DataProtectionScope.CurrentUser);
            return Encoding.UTF8.GetString(data);
        }
    }
}
