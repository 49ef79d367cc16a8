/*
 * Start has an empty body, so starting this checker does nothing.
 */
using MqCenCore;
using MqUtilsNET;
using VNMSOffice;

namespace MqMailCheck
{
    class IncomingEmailIntegrityChecker
    {
        public void Start()
        {
        }
    }
}
