/*
 * Lists Plug and Play devices of one device class through a WMI query and fills vendor, product
 * and revision fields from each device's PnP ID.
 */
using System;
using System.Collections.Generic;
using System.Management;

namespace Com.Lego.Flipper.Windows.Util
{
    internal class UsbDeviceInfo
    {
        public const string HidClassGuid = "{745a17a0-74d3-11d0-b6fe-00a0c90f57da}";

        public const string SerialPortClassGuid = "{4d36e978-e325-11ce-bfc1-08002be10318}";

        public UsbDeviceInfo(string deviceID, string pnpDeviceID, string description)
        {
            this.DeviceID = deviceID;
            this.PnpDeviceID = pnpDeviceID;
            this.Description = description;
            ParsePnpDeviceID(this, pnpDeviceID);
        }

        private static void ParsePnpDeviceID(UsbDeviceInfo target, string pnpDeviceId)
        {
            // Parts split at backslashes and ampersands that have exactly one underscore set the
            // public property named before it: USB\VID_1234&PID_5678\ABC sets VID to 1234 and PID
            // to 5678, while USB and ABC are skipped.
            foreach (var entry in pnpDeviceId.Split(new string[] { "\\", "&" }, StringSplitOptions.RemoveEmptyEntries))
            {
                var keyValPair = entry.Split('_');

                if (keyValPair.Length != 2)
                {
                    continue;
                }

                var property = target.GetType().GetProperty(keyValPair[0]);
                // A name that matches no property is ignored.
                property?.SetValue(target, keyValPair[1], null);
            }
        }

        public string DeviceID { get; set; }

        public string PnpDeviceID { get; set; }

        public string Description { get; set; }

        public string VID { get; set; }

        public string PID { get; set; }

        public string REV { get; set; }

        public static IEnumerable<UsbDeviceInfo> GetUsbDevices(string classGuid)
        {
            // Backslashes and double quotes are escaped so the GUID stays inside the quoted WQL
            // string; null becomes an empty string.
            string safeGuid = (classGuid ?? string.Empty).Replace("\\", "\\\\").Replace("\"", "\\\"");
            string query = "SELECT * FROM Win32_PnPEntity WHERE ClassGuid=\"" + safeGuid + "\"";
            // As an iterator, the query runs only when enumeration starts, and the searcher and
            // results are disposed when it ends.
            using (ManagementObjectSearcher searcher = new ManagementObjectSearcher("root\\CIMV2", query))
            using (ManagementObjectCollection collection = searcher.Get())
            using (var enumerator = collection.GetEnumerator())
            {
                while (enumerator.MoveNext())
                {
                    var mo = enumerator.Current;
                    // Parsing splits PNPDeviceID, so it must be non-null.
                    yield return new UsbDeviceInfo((string)mo.GetPropertyValue("Name"), (string)mo.GetPropertyValue("PNPDeviceID"), (string)mo.GetPropertyValue("Description"));
                }
            }
        }
    }
}
