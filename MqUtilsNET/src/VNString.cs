using Newtonsoft.Json;

namespace MqUtilsNET
{
    public static class VNString
    {
        /// <summary>
        /// True when every character is a letter or a digit. Otherwise false, with c set to the
        /// first character that is neither.
        /// </summary>
        public static bool IsAlphaNum(string s, ref char c)
        {
            foreach (char ch in s)
            {
                if (!char.IsLetterOrDigit(ch))
                {
                    c = ch;
                    return false;
                }
            }
            return true;
        }

        public static string JSON_Serialize(object value)
        {
            return JsonConvert.SerializeObject(value);
        }

        public static string JSON_Serialize_ForDisplay(object value)
        {
            return JsonConvert.SerializeObject(value, Formatting.Indented);
        }

        public static T JSON_Deserialize<T>(string json)
        {
            return JsonConvert.DeserializeObject<T>(json);
        }

        public static string SurroundSingleQuote(string value)
        {
            return "'" + value + "'";
        }
    }
}
