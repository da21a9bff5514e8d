using System.Text.Json.Nodes;
using System.Text.Json;

namespace DashboardNotificationManager
{
    // Per the new dashboard to ssdxmanager interface scheme, the Dashboard is expected to send a 
    // json-formatted string with the fields below
    internal struct DeviceInfo
    {
        public string model;
        public string identifier;
    }

    /// <summary>
    /// Expected fields of the dashboard's JSON message; public fields keep the names the JSON uses.
    /// </summary>
    internal struct Notification
    {
        public string name;
        public string version;
        public string route;
        public DeviceInfo device;
    }
}
