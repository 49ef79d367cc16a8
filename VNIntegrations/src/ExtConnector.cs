/*
 * Constants: the exporter executable's file name and a configuration field name.
 */
using MqCenCore;
using MqUtilsNET;
using CyneZo;

namespace VNIntegrations
{
    class ExtConnector
    {
        public const string EXPORTER_EXE = "VNExtConnector.exe";
        public const string FLD_USE_LOCAL_CONNECTOR = "UseLocalConnector";
    }


}
