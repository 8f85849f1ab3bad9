/*
 * IHubBusScanner starts, stops and lists found devices for one connection type. IHubScannerService
 * turns busses on and off by HubBusType flags and hands discovered devices to its observers.
 * IsPaused can only be set.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Timers;

namespace Com.Lego.Flipper.Windows.Hub
{
    public interface IHubBusScanner
    {
        void StartScan();
        void StopScan();
        IEnumerable<HubDeviceInfo> GetDevices();
        string ConnectionType { get; }
    }

    internal interface IHubScannerService
    {
        void AddObserver(IHubScannerServiceObserver observer);
        void Start();
        void EnableBusses(HubBusType busses);
        void DisableBusses(HubBusType busses);
        bool IsPaused { set; }
    }

    internal interface IHubScannerServiceObserver {
        Task OnDevicesDiscoveredAsync(IEnumerable<HubDeviceInfo> devices);
    }
}
