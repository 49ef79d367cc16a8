namespace VNMSOffice
{
    /// <summary>
    /// The thread of a service that runs passes; a pass stops early once Running is false.
    /// </summary>
    public interface IMqServiceThread
    {
        bool Running { get; }
    }
}
