using Com.Lego.Flipper.Windows.Util;


namespace Com.Lego.Flipper.Windows.Hub
{
    // This class describes an available device, it is sent to the UI when the scanner discovers devices.
    public class HubDeviceInfo
    {
        /// <summary>
        /// These lower-case names are serialized as they stand for the UI, so renaming them changes
        /// that JSON.
        /// </summary>
        public string id { get; set; }
        public string name { get; set; }
        public string type { get; set; } = HubType.Flipper;
        public string connection { get; set; } = HubConnectionType.USB;
        public int rssi { get; set; }
        public bool available { get; set; }
    }
}
