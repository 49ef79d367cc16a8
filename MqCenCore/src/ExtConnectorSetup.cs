using MqUtilsNET;

using System;
using System.IO;

namespace MqCenCore
{
    /// <summary>
    /// Prepares the folder of an external connector, where its exporter (VNExtConnector.exe)
    /// runs and writes the files that the connector's imports read.
    /// </summary>
    public class ExtConnectorSetup
    {
        public void Setup(string connectorFolder)
        {
            try
            {
                Directory.CreateDirectory(connectorFolder);
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
            }
        }
    }
}
