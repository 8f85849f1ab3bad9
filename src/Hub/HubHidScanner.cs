using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Extensions.Logging;


namespace Com.Lego.Flipper.Windows.Hub
{
    /// <summary>
    /// On every poll, lists HID devices whose vendor id is f055 or 0694 as EV3 hubs, each marked
    /// available with rssi 100. Starting and stopping scans does nothing.
    /// </summary>
    class HubHidScanner : IHubBusScanner
    {
        private readonly ILogger _logger;

        public HubHidScanner(ILoggerFactory loggerFactory)
        {
            _logger = loggerFactory.CreateLogger<HubUsbScanner>();
        }

        public string ConnectionType => HubConnectionType.HID;

        public IEnumerable<HubDeviceInfo> GetDevices()
        {
            // The id is VID:PID, so two identical hubs get the same id, while the name carries the
            // per-device instance part.
            return Util.UsbDeviceInfo.GetUsbDevices(Util.UsbDeviceInfo.HidClassGuid)
                .Where(c => c.VID == "f055" || c.VID == "0694")
                .Select(c => new {c, id = GetId(c.PnpDeviceID)})
                .Select(a => new HubDeviceInfo
                {
                    id = a.c.VID + ":" + a.c.PID,
                    name = a.id,
                    connection = ConnectionType,
                    available = true,
                    type = HubType.EV3,
                    rssi = 100
                });
        }

        /// <summary>
        /// Takes the last backslash segment and drops the ampersands, so 5&amp;44D2EA&amp;0&amp;5
        /// becomes 544D2EA05.
        /// </summary>
        private static string GetId(string pnpDeviceID)
        {
            // GetId("USB\\VID_0694&PID_0006\\5&44D2EA&0&5");
            return pnpDeviceID.Split('\\').Last().Replace("&", "");
        }

        public void StartScan()
        {
            // nothing to do here - devices are polled
        }

        public void StopScan()
        {
            // nothing to do here - devices are polled
        }
    }
}
