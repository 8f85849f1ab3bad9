/*
 * Lists serial-port devices whose vendor id is f055 or 0694. The port id comes from the
 * parenthesised part of the device id and the name from the PnP instance part, while the type
 * keeps the HubDeviceInfo default. Devices are polled, so StartScan and StopScan do nothing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Management;
using System.Text.RegularExpressions;
using Microsoft.Extensions.Logging;
using Com.Lego.Flipper.Windows.Util;


namespace Com.Lego.Flipper.Windows.Hub
{
    class HubUsbScanner : IHubBusScanner
    {
        private const string DeviceIdPattern = "(?<=\\().+?(?=\\))";
        private readonly ILogger _logger;

        public HubUsbScanner(ILoggerFactory loggerFactory)
        {
            _logger = loggerFactory.CreateLogger<HubUsbScanner>();
        }

        public string ConnectionType => HubConnectionType.USB;

        public IEnumerable<HubDeviceInfo> GetDevices()
        {
            return UsbDeviceInfo.GetUsbDevices(UsbDeviceInfo.SerialPortClassGuid)
                .Where(c => c.VID == "f055" || c.VID == "0694")
                .Select(c => new {c, id = GetId(c.PnpDeviceID)})
                .Select(a => new HubDeviceInfo
                {
                    id = GetDeviceID(a.c.DeviceID),
                    name = a.id,
                    connection = ConnectionType,
                    available = true,
                    rssi = 100
                });
        }

        /// <summary>
        /// Keeps the last backslash segment, so the example above gives 5&amp;44D2EA&amp;0&amp;5.
        /// </summary>
        private static string GetId(string pnpDeviceID)
        {
            // GetId("USB\\VID_0694&PID_0006\\5&44D2EA&0&5");
            return pnpDeviceID.Split('\\').Last();
        }

        /// <summary>
        /// The lazy pattern takes the text between the first pair of parentheses, so COM8
        /// (EV3RBrick) yields EV3RBrick. With no parentheses, an empty id is returned and an error
        /// is logged.
        /// </summary>
        private string GetDeviceID(string deviceID)
        {
            // GetDeviceID("COM8 (EV3RBrick)");
            var m = Regex.Match(deviceID, DeviceIdPattern, RegexOptions.IgnoreCase);

            if (m.Success)
            {
                return m.Value;
            }
            else
            {
                _logger.LogError("DeviceID dit not match expected format");
                return string.Empty;
            }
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
