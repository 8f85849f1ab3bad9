/*
 * Finds nearby Bluetooth Classic devices whose class of device is toy robot, using a Windows
 * DeviceWatcher, and keeps their DeviceInformation keyed by watcher id. The Added, Updated and
 * Removed events keep that table current. When enumeration completes, the watcher stops, and the
 * Stopped handler restarts it while scanning is on, so enumeration repeats until StopScan.
 * GetDevices turns the table into HubDeviceInfo records sorted by name, tags them with the
 * configured hub type and passes them through the configured filter.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices.WindowsRuntime;
using Windows.Devices.Bluetooth;
using Windows.Devices.Enumeration;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace Com.Lego.Flipper.Windows.Hub
{
  internal class HubBluetoothScanner : IHubBusScanner
  {
    public class Options
    {
      public string HubType { get; set; }
      /// <summary>
      /// Invoked for every device in GetDevices, so it must be set whenever the table is non-empty;
      /// invoking a null delegate throws.
      /// </summary>
      public Predicate<HubDeviceInfo> DeviceFilter { get; set; }
    }

    private readonly ILogger _logger;
    private DeviceWatcher _watcher;
    private readonly ConcurrentDictionary<string, BtDeviceInfo> _btDevices = new ConcurrentDictionary<string, BtDeviceInfo> ();
    private bool _isScanning;
    private readonly Options _opts;


    public HubBluetoothScanner (ILoggerFactory loggerFactory, IOptions<Options> opts)
    {
      _logger = loggerFactory.CreateLogger<HubBluetoothScanner> ();
      _opts = opts.Value;
      _watcher = CreateWatcher ();
    }

    public string ConnectionType => HubConnectionType.BTC;

    private class BtDeviceInfo
    {
      public DeviceInformation DevInfo { get; }

      public BtDeviceInfo (DeviceInformation devinfo)
      {
        DevInfo = devinfo;
      }

      public string Id => DevInfo.Id;
      /// <summary>
      /// The Bluetooth address becomes the HubDeviceInfo id, so a device keeps the same id however
      /// the watcher names it.
      /// </summary>
      public string DeviceId => DevInfo.Properties["System.Devices.Aep.DeviceAddress"].ToString();
      public string Name => DevInfo.Name;
      public bool IsEnabled   => DevInfo.IsEnabled;
      /// <summary>
      /// Convert.ToInt32 turns a missing property value into 0.
      /// </summary>
      public int Rssi => Convert.ToInt32 (DevInfo.Properties["System.Devices.Aep.SignalStrength"]);
      private bool IsConnected => Convert.ToBoolean (DevInfo.Properties["System.Devices.Aep.IsConnected"]);

      public override string ToString () => Id + ": " + Name;
    }


    private DeviceWatcher CreateWatcher ()
    {
      // These property keys must be requested here for the Properties lookups in BtDeviceInfo to
      // find values.
      var watcher = DeviceInformation.CreateWatcher (
        BluetoothDevice.GetDeviceSelectorFromClassOfDevice (BluetoothClassOfDevice.FromParts (BluetoothMajorClass.Toy, BluetoothMinorClass.ToyRobot, BluetoothServiceCapabilities.None)),
         new [] { "System.ItemNameDisplay", "System.Devices.Aep.IsConnected", "System.Devices.Aep.DeviceAddress", "System.Devices.Aep.ProtocolId", "System.Devices.Aep.SignalStrength" }
      );

      watcher.Added += ( DeviceWatcher s, DeviceInformation e ) =>  {
        // TryAdd will not overwrite an existing entry, so any stale entry with the same id is
        // removed first.
        _btDevices.TryRemove (e.Id, out var _);
        _btDevices.TryAdd ( e.Id, new BtDeviceInfo (e));
      };

      watcher.Removed += ( DeviceWatcher s, DeviceInformationUpdate e ) => {
        _btDevices.TryRemove ( e.Id, out var _ );
      };

      watcher.Updated += ( DeviceWatcher s, DeviceInformationUpdate e ) => {
        if (_btDevices.TryGetValue (e.Id, out var d))
        {
          // Merges the changed properties into the stored DeviceInformation, which refreshes
          // values such as signal strength without replacing the entry.
          d.DevInfo.Update (e);
        }
      };

      watcher.Stopped += ( DeviceWatcher s, object e ) => {
        // Restarting on every stop while scanning is on turns each one-shot enumeration into
        // continuous scanning.
        if (_isScanning) { s.Start (); }
      };
      watcher.EnumerationCompleted += ( DeviceWatcher s, object e ) => s.Stop ();

      return watcher;
    }

    public void StartScan ()
    {
      _isScanning = true;
      // A watcher that is still stopping is not started here; its Stopped handler restarts it
      // because the flag is already set.
      if (_watcher.Status != DeviceWatcherStatus.Started && _watcher.Status != DeviceWatcherStatus.Stopping)
      {
        _watcher.Start ();
      }
    }

    public void StopScan ()
    {
      _isScanning = false;
      // A watcher that is still stopping will see the cleared flag in its Stopped handler and stay
      // stopped.
      if (_watcher?.Status == DeviceWatcherStatus.Started)
      {
        _watcher.Stop ();
      }
    }

    public IEnumerable<HubDeviceInfo> GetDevices () => _btDevices.Values
      .OrderBy(x => x.Name)
      .Select (c => new HubDeviceInfo {
        id = c.DeviceId,
        name = c.Name,
        connection = ConnectionType,
        available = true,
        rssi = c.Rssi,
        type = _opts.HubType
      })
      .Where(d => _opts.DeviceFilter (d))
      .ToList ();

    private string ExtractId (string input) => input.Replace ("Bluetooth#Bluetooth", string.Empty);
  }
}
