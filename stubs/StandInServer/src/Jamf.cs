// Stand-in for the JAMF Pro Classic API (not reachable here): the mobile device list and one
// device by id, with Basic authentication on every call, served from <data>/jamf/mobiledevices.json.
using System.Linq;
using Newtonsoft.Json.Linq;

namespace StandInServer
{
    public static class Jamf
    {
        private const string Service = "jamf";

        public static void Register()
        {
            Routes.Add("GET", "/JSSResource/mobiledevices", r => Data.CheckBasic(Service, r) ?? List());
            Routes.Add("GET", "/JSSResource/mobiledevices/id/{id}", r => Data.CheckBasic(Service, r) ?? Device(r.Values["id"]));
        }

        /// <summary>mobiledevices.json as it is: {"mobile_devices": [...]} or {"mobile_devices": {...}}.</summary>
        private static Reply List()
        {
            JToken devices = Data.Get(Service + "/mobiledevices.json");
            return devices == null ? Reply.NotFound() : Reply.Ok(devices);
        }

        /// <summary>{"mobile_device": ...} for the device whose id (or general.id) is the one asked for.</summary>
        private static Reply Device(string id)
        {
            JToken devices = Data.Get(Service + "/mobiledevices.json")?["mobile_devices"];
            JToken device = Data.Items(devices).FirstOrDefault(d => Data.Has(d, "id", id) || Data.Has(d, "general.id", id));
            return device == null ? Reply.NotFound() : Reply.Ok(new JObject { ["mobile_device"] = device });
        }
    }
}
