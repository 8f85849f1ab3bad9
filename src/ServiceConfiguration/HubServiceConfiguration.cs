/*
 * Registers hub scanning and connection services, picking scanners, the device filter, the hub
 * type and Bluetooth connection options from the isEv3 flag. At startup, UseHubService attaches
 * one adapter as observer of both the connection service and the scanner service, then starts each
 * of them. The adapter turns hub events into client RPC broadcasts: connections, disconnections,
 * received bytes and discovered devices. Raw messages are encoded as base64 inside a small JSON
 * wrapper.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Com.Lego.Flipper.Windows.ClientRpc;
using Com.Lego.Flipper.Windows.Hub;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;
using Newtonsoft.Json.Linq;

namespace Com.Lego.Flipper.Windows.ServiceConfiguration
{
    public static class HubServiceConfiguration
    {
        /// <summary>
        /// EV3 mode matches devices whose lower-cased id starts with a fixed prefix. Other modes
        /// match a lower-cased name starting with "lego hub", and a null name yields false through
        /// the ?? operator.
        /// </summary>
        private static Predicate<HubDeviceInfo> GetHubFilter(bool isEv3)
        {
            if (isEv3)
            {
                return d => d.id.ToLower().StartsWith("00:16:53");
            }

            return d => d.name?.ToLower().StartsWith("lego hub") ?? false;
        }

        public static IServiceCollection AddHubService(this IServiceCollection services, bool isEv3)
        {
            // IHubBusScanner is registered twice: Bluetooth always, plus HID for EV3 or USB
            // otherwise. With Microsoft DI, resolving IEnumerable<IHubBusScanner> yields both,
            // while resolving a single IHubBusScanner yields the last one registered.
            return services.AddSingleton<IHubScannerService, DefaultHubScannerService>()
                .AddSingleton<IHubBusScanner, HubBluetoothScanner>()
                .AddSingleton(typeof(IHubBusScanner),
                    isEv3 ? typeof(HubHidScanner) : typeof(HubUsbScanner))
                .AddSingleton(sp =>
                {
                    return Options.Create(new HubBluetoothScanner.Options()
                    {
                        DeviceFilter = GetHubFilter(isEv3),
                        HubType = isEv3 ? HubType.EV3 : HubType.Flipper,
                    });
                })
                .AddSingleton<IHubConnectionService, DefaultHubConnectionService>()
                .AddSingleton<IHubConnectionFactory, DefaultHubConnectionFactory>()
                .AddSingleton(sp =>
                {
                    // EV3 gets one Bluetooth connection attempt with PIN pairing; other hubs get
                    // three attempts without PIN pairing.
                    return Options.Create(new DefaultHubConnectionFactory.Options()
                    {
                        BtConnectionRetry = isEv3 ? 1 : 3,
                        BtUsePinPairing = isEv3,
                    });
                })
                .AddSingleton<NotifyWebOnHubEventsAdapter>();
        }

        public static IApplicationBuilder UseHubService(this IApplicationBuilder app)
        {
            var serviceProvider = app.ApplicationServices;
            var observer = serviceProvider.GetService<NotifyWebOnHubEventsAdapter>();
            var connectionService = serviceProvider.GetService<IHubConnectionService>();
            // The observer is added before Start so that events raised while starting reach the
            // clients; the connection service is started before the scanner.
            connectionService.AddObserver(observer);
            connectionService.Start();
            var scannerService = serviceProvider.GetService<IHubScannerService>();

            scannerService.AddObserver(observer);
            scannerService.Start();


            return app;
        }

        /// <summary>
        /// JObject.FromObject takes the JSON keys from these property names, so their lower-case
        /// spelling is what clients receive.
        /// </summary>
        private class MessageWrapper
        {
            public string hubId { get; set; }
            public string message { get; set; }
            public string encoding { get; set; }
        }

        private class NotifyWebOnHubEventsAdapter : IHubConnectionServiceObserver,
            IHubScannerServiceObserver
        {
            private readonly IClientRpcConnectionManager _connectionManager;

            public NotifyWebOnHubEventsAdapter(IClientRpcConnectionManager connectionManager)
            {
                _connectionManager = connectionManager;
            }

            public Task OnDeviceConnectedAsync(HubDeviceInfo deviceInfo)
            {
                return _connectionManager.BroadcastAsync(ClientRpcApiNotification.HubConnected, JObject.FromObject(deviceInfo));
            }

            public Task OnDeviceConnectFailedAsync(HubDeviceInfo deviceInfo)
            {
                // Failed connection attempts are not forwarded to clients.
                return Task.CompletedTask;
            }

            public Task OnDeviceDisconnectedAsync(HubDeviceInfo deviceInfo)
            {
                // A disconnect sends only the hub id, as a JSON string value, rather than the full
                // device info.
                return _connectionManager.BroadcastAsync(ClientRpcApiNotification.HubDisconnected, new JValue(deviceInfo.id));
            }

            public Task OnMessageReceivedAsync(string hubId, byte[] message)
            {
                // The bytes are base64-encoded so they fit in a JSON string; for example, bytes
                // {1, 2, 3} become "AQID", with encoding set to "base64" so the receiver knows how
                // to decode them.
                var wrapper = new MessageWrapper()
                {
                    hubId = hubId,
                    message = Convert.ToBase64String(message),
                    encoding = "base64"
                };
                
                return _connectionManager.BroadcastAsync(ClientRpcApiNotification.HubDidReceiveMessage, JObject.FromObject(wrapper));
            }

            public Task OnDevicesDiscoveredAsync(IEnumerable<HubDeviceInfo> devices)
            {
                // Each device becomes its own JObject inside one JArray, so all discovered devices
                // go out in a single broadcast.
                return _connectionManager.BroadcastAsync(ClientRpcApiNotification.HubAvailableDevices,
                    new JArray(devices.Select(d => JObject.FromObject(d))));
            }
        }
    }
}
