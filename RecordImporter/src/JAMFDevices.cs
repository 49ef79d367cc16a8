/*
 * Models device records from a JSON list response, with RootDevicesList holding them under the
 * mobile_devices key. A nested converter lets that key hold either an array or a single object, so
 * both shapes deserialize into a list. JAMFDeviceObject carries only the device properties.
 * JAMFDevice carries the same properties plus the asset project, session and import rule given to
 * its two-argument constructor.
 */
using MqCenCore;
using MqUtilsNET;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using RestSharp;
using System;
using System.Collections.Generic;

public class RootDevicesList
{
    [JsonConverter(typeof(SingleOrArrayConverter<JAMFDeviceObject>))]
    public List<JAMFDeviceObject> mobile_devices { get; set; }

    /// <summary>
    /// Read-only converter: because CanWrite is false, Json.NET writes lists with its default logic
    /// and never calls WriteJson.
    /// </summary>
    private class SingleOrArrayConverter<T> : JsonConverter
    {
        public override bool CanConvert(Type objectType)
        {
            return objectType == typeof(List<T>);
        }

        public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
        {
            // An array token becomes the whole list; any other token, such as a single {"id":1}
            // object, becomes a one-item list.
            JToken token = JToken.Load(reader);
            if (token.Type == JTokenType.Array)
            {
                return token.ToObject<List<T>>();
            }
            return new List<T> { token.ToObject<T>() };
        }

        public override bool CanWrite
        {
            get { return false; }
        }

        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
        {
            throw new NotSupportedException();
        }
    }
}

public partial class JAMFDevice
{
    public int id { get; set; }
    public string name { get; set; }
    public string device_name { get; set; }
    public string udid { get; set; }
    public string serial_number { get; set; }
    public string phone_number { get; set; }
    public string wifi_mac_address { get; set; }
    public bool managed { get; set; }
    public bool supervised { get; set; }
    public string model { get; set; }
    public string model_identifier { get; set; }
    public string modelDisplay { get; set; }
    public string model_display { get; set; }
    public string username { get; set; }

    private MqCenCore.ImportRule _importRule;
    private MqCenCore.MqCensusSessionCore _session;

    /// <summary>
    /// The session is taken from the project, so a null project throws here; the parameterless
    /// constructor leaves project, session and rule null.
    /// </summary>
    public JAMFDevice(VNProject assetProject, MqCenCore.ImportRule importRule)
    {
        _assetProject = assetProject;
        _session = _assetProject.Session;
        _importRule = importRule;
    }
    public JAMFDevice()
    {

    }
    private MqCenCore.ImportRule ImportRule
    {
        get
        {
            return _importRule;
        }
        set
        {
            _importRule = value;
        }
    }
}

public class JAMFDeviceObject
{
    public int id { get; set; }
    public string name { get; set; }
    public string device_name { get; set; }
    public string udid { get; set; }
    public string serial_number { get; set; }
    public string phone_number { get; set; }
    public string wifi_mac_address { get; set; }
    public bool managed { get; set; }
    public bool supervised { get; set; }
    public string model { get; set; }
    public string model_identifier { get; set; }
    public string modelDisplay { get; set; }
    public string model_display { get; set; }
    public string username { get; set; }
}
