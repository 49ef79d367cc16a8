using MqUtilsNET;

using System;

namespace MqCenCore
{
    /// <summary>
    /// Notifies the system's administrators of something that needs their attention, through the
    /// event log, where it is shown on the console too.
    /// </summary>
    public class SystemNotificationSender
    {
        public const string LOCAL_COMPUTER_INFO = "<Local Computer Info>";

        private readonly MqCensusSessionCore _session;

        public SystemNotificationSender(MqCensusSessionCore session)
        {
            _session = session;
        }

        /// <summary>
        /// The body's LOCAL_COMPUTER_INFO becomes the computer, its system and the installation.
        /// </summary>
        public void Send(string subject, string body)
        {
            string computer = Environment.MachineName + " (" + Environment.OSVersion + "), installation " + BRAVOVIOInstallationPaths.InstallationFolder() + ", " + _session.PublicURL();
            MqEventLog.LogWarning("System notification: " + subject + Environment.NewLine + body.Replace(LOCAL_COMPUTER_INFO, computer), MqEventLog.EventLogLevel.Msg_Important);
        }
    }
}
