namespace MqCenCore.VIZORServices
{
    /// <summary>
    /// The service names of the product's services.
    /// </summary>
    public static class MqIssueEngine
    {
        public const string ServiceName = "MqIssueEngine";
    }

    public static class MqEvaluatorService
    {
        public const string ServiceName = "MqEvaluatorService";
    }

    /// <summary>
    /// The mail-check service of MqMailCheck.
    /// </summary>
    public static class MqMailCheckService
    {
        public const string ServiceName = "MqMailCheckService";
    }
}
