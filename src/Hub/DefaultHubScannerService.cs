/*
 * Polls the enabled hub scanners about once a second on a background thread, merges their device
 * lists sorted by id, and passes each result to the registered observers. Start must be called to
 * begin polling. The run loop turns USB scanning on at once, and again whenever no scanner is
 * active. EnableBusses and DisableBusses add or remove scanners in the shared active set, which
 * the polling thread reads at the same time. IsPaused stops both the polling and the
 * notifications.
 */
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Microsoft.Extensions.Logging;
using Com.Lego.Flipper.Windows.Util;


namespace Com.Lego.Flipper.Windows.Hub
{
    /// <summary>
    /// Manages the discovery scanning process for robots
    /// </summary>
    class DefaultHubScannerService : IHubScannerService
    {
        private readonly ILogger _logger;
        private readonly IEnumerable<IHubBusScanner> _scanners;
        private readonly IJsonHelper _jsonHelper;
        /// <summary>
        /// Used as a concurrent set: only the keys matter, and the byte value is always 0.
        /// </summary>
        private readonly ConcurrentDictionary<IHubBusScanner, byte> _activeScanners = new ConcurrentDictionary<IHubBusScanner, byte>();
        private readonly IObserverableHelper<IHubScannerServiceObserver> _observers;
        /// <summary>
        /// Held only to detect changes in the discovered list for logging; it is replaced, never
        /// mutated.
        /// </summary>
        private List<HubDeviceInfo> _lastDiscoveredDevices = new List<HubDeviceInfo>();
        private bool _isPaused;

        public bool IsPaused
        {
            get => _isPaused;
            set
            {
                // Logs only on a real change, so setting true twice logs once; the value is stored
                // either way.
                if (value != _isPaused)
                {
                    _logger.LogInformation("Hub bus scanner " + (value ? "" : "un") + "paused");
                }

                _isPaused = value;
            }
        }

        public DefaultHubScannerService(
            ILogger<DefaultHubScannerService> logger,
            IEnumerable<IHubBusScanner> scanners,
            IJsonHelper jsonHelper,
            IObserverableHelperFactory observerableHelperFactory)
        {
            _logger = logger;
            _scanners = scanners;
            _jsonHelper = jsonHelper;
            _observers = observerableHelperFactory.Create<DefaultHubScannerService,
                IHubScannerServiceObserver>();
        }

        public void AddObserver(IHubScannerServiceObserver observer)
        {
            _observers.Add(observer);
        }

        public void Start()
        {
            _logger.LogInformation("Hub service starting");

            // IsBackground lets the process exit while the endless loop is still running.
            new Thread(Run)
                {
                    IsBackground = true
                }
                .Start();
        }

        private void Run()
        {
            // USB scanning is always on
            EnableBusses(HubBusType.USB);

            // polling loop
            while (true)
            {
                try
                {
                    if (!IsPaused)
                    {
                        DoRun();
                    }

                    Thread.Sleep(1000);
                }
                catch (System.Exception e)
                {
                    // A failing scanner only ends this cycle: the loop logs, waits the same second
                    // and tries again, so one fault does not stop discovery.
                    _logger.LogError(e, "Run loop failure");
                    Thread.Sleep(1000);
                }
            }
        }

        private void DoRun()
        {
            // query all the active busses
            var devices = new List<HubDeviceInfo>();

            // enable USB if no scanner is active
            if (_activeScanners.Count == 0)
            {
                EnableBusses(HubBusType.USB);
            }

            foreach (var scanner in _activeScanners.Keys)
            {
                devices.AddRange(scanner.GetDevices());
            }

            // re-sort if needed
            devices = devices.OrderBy(d => d.id).ToList();

            // Both lists are sorted by id, so the serialized text changes only when the devices
            // change, not when scanners return them in another order.
            if (_jsonHelper.Serialize(devices, true, true) !=
                _jsonHelper.Serialize(_lastDiscoveredDevices, true, true))
            {
                _logger.LogInformation("Discovered " + _jsonHelper.Serialize(devices, true, true));
            }

            _lastDiscoveredDevices = devices;

            // notify observers
            if (!IsPaused)
            {
                // IsPaused is checked again because another thread may set it while the scanners
                // are being queried.
                _observers.Notify(o => { o.OnDevicesDiscoveredAsync(devices); });
            }
        }

        private IEnumerable<IHubBusScanner> GetScannersForBusses(HubBusType busses)
        {
            var scanners = new List<IHubBusScanner>();

            // The bus type is a flag set, so BTC | USB yields the BTC scanners followed by the USB
            // and HID ones.
            if ((busses & HubBusType.BTC) != 0)
            {
                scanners.AddRange(_scanners.Where(s => s.ConnectionType == HubConnectionType.BTC));
            }

            if ((busses & HubBusType.USB) != 0)
            {
                scanners.AddRange(_scanners.Where(s => s.ConnectionType == HubConnectionType.USB || s.ConnectionType == HubConnectionType.HID));
            }

            return scanners;
        }

        public void EnableBusses(HubBusType busses)
        {
            _logger.LogInformation($"Enabling scan on {busses}");

            var current = _activeScanners.Keys.ToList();

            // Except skips scanners that are already active, so enabling a bus twice starts each
            // scanner once. ToList fixes the list before the dictionary changes.
            foreach (var scanner in GetScannersForBusses(busses).Except(current).ToList())
            {
                _logger.LogInformation("Starting scanner " + scanner.ConnectionType);
                _activeScanners.TryAdd(scanner, 0);
                scanner.StartScan();
            }
        }

        public void DisableBusses(HubBusType busses)
        {
            _logger.LogInformation($"Disabling scan on {busses}");

            var current = _activeScanners.Keys.ToList();

            foreach (var scanner in current.ToList().Intersect(GetScannersForBusses(busses)).ToList())
            {
                _logger.LogInformation("Stopping scanner " + scanner.ConnectionType);
                // The scanner is stopped before it leaves the set, so the polling thread may still
                // query it once after StopScan.
                scanner.StopScan();
                _activeScanners.TryRemove(scanner, out var _);
            }
        }
    }
}
