using System.Linq;

namespace MqUtilsNET
{
    public static class URI
    {
        /// <summary>
        /// Joins the parts with single slashes: ("/a/", "b", "c.js") gives "/a/b/c.js".
        /// </summary>
        public static string Combine(params string[] parts)
        {
            string result = "";
            foreach (string part in parts.Where(p => !string.IsNullOrEmpty(p)))
            {
                if (result == "")
                    result = part;
                else
                    result = result.TrimEnd('/') + "/" + part.TrimStart('/');
            }
            return result;
        }
    }
}
