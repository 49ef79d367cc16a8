using System.Collections;

namespace MqUtilsNET
{
    /// <summary>
    /// Values shared by the whole program, such as settings loaded at start. An unknown name reads
    /// as null.
    /// </summary>
    public static class GlobalVariables
    {
        public static Hashtable Variables { get; } = Hashtable.Synchronized(new Hashtable());

        public static string Get(string name)
        {
            return MqCenUtils.IfNull(Variables[name]);
        }

        public static void Set(string name, object value)
        {
            Variables[name] = value;
        }
    }
}
