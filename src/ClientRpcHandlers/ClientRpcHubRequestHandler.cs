/*
 * Serves the hub actions of the client RPC API: the constructor maps six ClientRpcApiAction names
 * to private methods. Each method reads its arguments from the first element of the request's
 * JArray payload, calls the hub connection or scanner service, then answers on the same
 * connection. Send is the data path: DecodePayload turns the message text into bytes, and the
 * reply is the count from SendMessageToHubAsync. Synchronous service calls (disconnect, bus enable
 * and disable) run through Task.Run, and each reply is sent only after that call returns.
 */
using Com.Lego.Flipper.Windows.ClientRpc;
using Com.Lego.Flipper.Windows.Hub;
using Com.Lego.Flipper.Windows.Rpc;
using Microsoft.Extensions.Options;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;

namespace Com.Lego.Flipper.Windows.ClientRpcHandlers
{
    internal class ClientRpcHubRequestHandler : IClientRpcSubsystemRequestHandler
    {
        /// <summary>
        /// Bound through IOptions; only IsEv3 is read, and only by DecodePayload.
        /// </summary>
        public class Options
        {
            public bool IsEv3 { get; set; }
        }

        private readonly Options _opts;
        private readonly IHubConnectionService _hubConnectionService;
        private readonly IHubScannerService _hubScannerService;

        public Dictionary<string, ClientRpcRequestDelegate> Delegates {get;}

        public ClientRpcHubRequestHandler(IOptions<Options> opts, IHubConnectionService hubConnectionService, IHubScannerService hubScannerService)
        {
            _opts = opts.Value;
            _hubConnectionService = hubConnectionService;
            _hubScannerService = hubScannerService;

            Delegates = new Dictionary<string, ClientRpcRequestDelegate>()
            {
                {ClientRpcApiAction.HubConnect, Connect},
                {ClientRpcApiAction.HubDisconnect, Disconnect},
                {ClientRpcApiAction.HubSend, Send},
                {ClientRpcApiAction.HubGetConnections, Connections},
                {ClientRpcApiAction.HubStartScan, StartScan},
                {ClientRpcApiAction.HubStopScan, StopScan},
            };
        }

        private async Task Connections(IClientRpcConnection connection, IJsonRpcPacket req)
        {
            // Null entries are dropped and each device info becomes its own JObject argument, so
            // with no connections the reply has no parameters.
            var arr = _hubConnectionService.ActiveConnections.Where(c => c!=null).Select(c => JObject.FromObject(c)).ToArray();
            await connection.SendResponseAsync(req, arr);
        }

        /// <summary>
        /// Turns message text into bytes. With IsEv3 set, the encoding is ignored and the text is
        /// always base64-decoded. Otherwise "base64" and "base64ToRaw" decode base64, and "utf8"
        /// and "utf-8" take the UTF-8 bytes, so "hi" gives two bytes. Any other value, including a
        /// different letter case such as "UTF8", returns null.
        /// </summary>
        private byte[] DecodePayload(string hubid, string encoding, string payload)
        {
            if (_opts.IsEv3)
            {
                return Convert.FromBase64String(payload);
            }

            switch (encoding)
            {
                case "base64ToRaw":
                case "base64": return Convert.FromBase64String(payload);
                case "utf8":
                case "utf-8": return Encoding.UTF8.GetBytes(payload);
                default: return default;
            }
        }


        private async Task Send(IClientRpcConnection connection, IJsonRpcPacket req)
        {
            var w = (req.Payload as JArray)[0].ToObject<MessageWrapper>();
            var data = DecodePayload(w.hubId, w.encoding, w.message);

            // A null from DecodePayload means an unrecognised encoding; it is reported as an error
            // naming that encoding, and nothing is sent to the hub.
            if (data == null)
            {
                await connection.SendErrorAsync(req, "Unknown encoding " + w.encoding);
            }
            else
            {
                var cnt = await this._hubConnectionService.SendMessageToHubAsync(w.hubId, data);
                await connection.SendResponseAsync(req, new JValue(cnt));
            }
        }

        private class MessageWrapper
        {
            public string hubId { get; set; }
            public string message { get; set; }
            public string encoding { get; set; }
        }

        private async Task Disconnect(IClientRpcConnection connection, IJsonRpcPacket req)
        {
            var payload = req.Payload as JArray;
            var id = (payload[0] as JObject).Property("hubId").Value.ToString();
            await Task.Run(() => _hubConnectionService.DisconnectFromHub(id));
            await connection.SendResponseAsync(req, new JValue("Connection closed"));
        }

        private async Task Connect(IClientRpcConnection connection, IJsonRpcPacket req)
        {
            var payload = req.Payload as JArray;
            var device = payload[0].ToObject<HubDeviceInfo>();

            if (await _hubConnectionService.ConnectToHubAsync(device))
            {
                await connection.SendResponseAsync(req, new JValue("Successfully connected"));
            }
            else
            {
                // A false result from ConnectToHubAsync becomes an error reply rather than a
                // response.
                await connection.SendErrorAsync(req, "Connection failed");
            }
        }

        private async Task StartScan(IClientRpcConnection connection, IJsonRpcPacket req)
        {
            // Only the BTC flag is passed, so the USB bus is left as it is; StopScan clears the
            // same flag.
            await Task.Run(() => _hubScannerService.EnableBusses(HubBusType.BTC));
            await connection.SendResponseAsync(req, new JValue("Scanning started"));
        }

        private async Task StopScan(IClientRpcConnection connection, IJsonRpcPacket req)
        {
            await Task.Run(() => _hubScannerService.DisableBusses(HubBusType.BTC));
            await connection.SendResponseAsync(req, new JValue("Scanning stopped"));
        }
    }
}
