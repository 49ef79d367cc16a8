using System;

namespace MqUtilsNET
{
    public class MqException : Exception
    {
        public MqException(string message, Exception innerException) : base(message, innerException)
        {
        }

        /// <summary>
        /// Gives the exception as an MqException, keeping the original as the inner exception.
        /// </summary>
        public static Exception Wrap(Exception ex)
        {
            return ex as MqException ?? new MqException(ex.Message, ex);
        }
    }
}
