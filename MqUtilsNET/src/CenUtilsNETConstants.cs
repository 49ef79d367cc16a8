namespace MqUtilsNET
{
    public static class CenUtilsNETConstants
    {
        /// <summary>
        /// Format of the dates written into messages and logs.
        /// </summary>
        public const string DATETIME_OUTPUT_FORMAT = "yyyy-MM-dd HH:mm:ss";

        /// <summary>
        /// The environment variable that names the installation folder. It holds the logon info
        /// file, the session file, the data stores, the logs and the product's other folders.
        /// </summary>
        public const string INSTALLATION_FOLDER_VARIABLE = "VN_HOME";

        /// <summary>
        /// The installation folder used when the variable is not set.
        /// </summary>
        public const string DEFAULT_INSTALLATION_FOLDER = "/var/lib/vn";
    }
}
