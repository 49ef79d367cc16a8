namespace MqUtilsNET
{
    /// <summary>
    /// A program's own log file. The callers only declare it; entries are written by MqEventLog.
    /// </summary>
    public class MqFileLog
    {
    }
}
