/*
 * Declares the hub layer. HubBusType flags pick which busses IHubScannerService enables or
 * disables, and the string classes name connection and hub types. IHubConnection is one byte-level
 * link with an async send that returns an int and a receive with a timeout. IHubConnectionService
 * connects by HubDeviceInfo, addresses hubs by id string and lists its active connections.
 * Observers registered with AddObserver get async callbacks for connect, failed connect,
 * disconnect and each received message tagged with its hub id.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Timers;
using Com.Lego.Flipper.Windows.Configuration;
using HidSharp;

namespace Com.Lego.Flipper.Windows.Hub
{
    /// <summary>
    /// Flag values combine bitwise: All is USB | BTC, 0x01 | 0x02 = 0x03, and None sets neither.
    /// </summary>
    [Flags]
    internal enum HubBusType
    {
        None = 0x00,
        USB = 0x01,
        BTC = 0x02,

        All = 0x03,
    }

    public static class HubConnectionType
    {
        public const string USB = "usb";
        public const string BTC = "bluetooth-classic";
        public const string BLE = "bluetooth-lowenergy";
        public const string HID = "usb-hid";
        public const string VIR = "virtual";
    }

    public static class HubType
    {
        public const string Flipper = "flipper";
        public const string LWP = "system";
        public const string EV3 = "ev3";
        public const string EV3Update = "ev3-update";
    }

    internal interface IHubConnection
    {
        Task<bool> ConnectAsync();
        void Disconnect();

        Task<int> SendAsync(byte[] data, int offset, int len);
        Task<byte[]> RecvAsync(TimeSpan timeout);

        bool IsDisconnected { get; }
    }

    internal interface IHubConnectionFactory
    {
        IHubConnection CreateConnection(HubDeviceInfo deviceInfo);
    }

    internal interface IHubConnectionService {
        void AddObserver(IHubConnectionServiceObserver observer);
        void Start();
        Task<bool> ConnectToHubAsync(HubDeviceInfo device);
        void DisconnectFromHub(string id);
        void DisconnectFromAllHubs();
        Task<int> SendMessageToHubAsync(string hubId, byte[] data);
        IEnumerable<HubDeviceInfo> ActiveConnections { get;}
    }

    internal interface IHubConnectionServiceObserver
    {
        Task OnDeviceConnectedAsync(HubDeviceInfo deviceInfo);
        Task OnDeviceConnectFailedAsync(HubDeviceInfo deviceInfo);
        Task OnDeviceDisconnectedAsync(HubDeviceInfo deviceInfo);
        Task OnMessageReceivedAsync(string hubId, byte[] message);
    }
}
