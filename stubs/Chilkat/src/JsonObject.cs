// Stand-in for Chilkat's JsonObject (the Chilkat .NET library is not served here): a JSON object
// read with Newtonsoft.Json.
using System;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Chilkat
{
    public class JsonObject
    {
        private JObject _json = new JObject();

        /// <summary>Parses a JSON object; false (and the object left as it was) when it is not one.</summary>
        public bool Load(string json)
        {
            try
            {
                using (var reader = new JsonTextReader(new System.IO.StringReader(json ?? "")) { DateParseHandling = DateParseHandling.None })
                {
                    _json = JObject.Load(reader);
                }
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        public bool HasMember(string name)
        {
            return _json.Property(name) != null;
        }

        /// <summary>A member's value as text (numbers too), null when missing.</summary>
        public string StringOf(string name)
        {
            JToken value = _json[name];
            if (value == null)
            {
                return null;
            }
            return value.Type == JTokenType.Object || value.Type == JTokenType.Array ? value.ToString(Formatting.None) : (string)value;
        }
    }
}
