using MqCenCore;

namespace MqHRITActionExec
{
    /// <summary>
    /// How a run ended, as an import rule records it.
    /// </summary>
    public static class Done
    {
        public const int Sync = (int)ResultType.OK;
    }
}
