/*
 * Wraps each accepted WebSocket in a Connection that reads whole text messages, deserializes them
 * as JSON-RPC packets, passes each to the inspector and then hands it to the request handler
 * without waiting, so several requests can be in flight at once. Replies, errors and notifications
 * all go back through one send path that inspects, serializes and writes under a lock. The factory
 * only holds the shared collaborators and gives the same ones to every new Connection. Run must be
 * called to start reading; it returns once the peer sends a Close frame or an exception escapes
 * the read loop.
 */
using System;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Com.Lego.Flipper.Windows.Rpc;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json.Linq;

namespace Com.Lego.Flipper.Windows.ClientRpc
{
    class DefaultClientRpcConnectionFactory : IClientRpcConnectionFactory
    {
        private readonly ILoggerFactory _loggerFactory;
        private readonly IClientRpcRequestHandler _requestHandler;
        private readonly IJsonRpcPacketFactory _packetFactory;
        private readonly IJsonRpcPacketSerializer _packetSerializer;
        private readonly IJsonRpcPacketInspector _packetInspector;

        /// <summary>
        /// The Flipper-specific serializer is accepted here but stored under the general serializer
        /// interface that connections use.
        /// </summary>
        public DefaultClientRpcConnectionFactory(ILoggerFactory loggerFactory, IClientRpcRequestHandler requestHandler, IJsonRpcPacketFactory packetFactory, IFlipperJsonRpcPacketSerializer packetSerializer, IJsonRpcPacketInspector packetInspector)
        {
            _loggerFactory = loggerFactory;
            _requestHandler = requestHandler;
            _packetFactory = packetFactory;
            _packetSerializer = packetSerializer;
            _packetInspector = packetInspector;
        }

        public IClientRpcConnection CreateConnection(WebSocket socket)
        {
            return new Connection(_loggerFactory, _requestHandler, _packetFactory, _packetSerializer, _packetInspector, socket);
        }

        private class Connection : IClientRpcConnection
        {
            private readonly ILogger _logger;
            private readonly IJsonRpcPacketSerializer _rpcSerializer;
            private readonly IJsonRpcPacketInspector _packetInspector;
            private readonly IClientRpcRequestHandler _requestHandler;
            private readonly IJsonRpcPacketFactory _packetFactory;
            private readonly WebSocket _socket;
            // A WebSocket takes one send at a time; responses and broadcasts come from many tasks.
            private readonly SemaphoreSlim _sendLock = new SemaphoreSlim(1, 1);

            public Connection(ILoggerFactory loggerFactory, IClientRpcRequestHandler requestHandler, IJsonRpcPacketFactory packetFactory, IJsonRpcPacketSerializer rpcSerializer, IJsonRpcPacketInspector packetInspector, WebSocket socket)
            {
                // The logger category is the factory type, so every connection logs under the same
                // category.
                _logger = loggerFactory.CreateLogger<DefaultClientRpcConnectionFactory>();
                _rpcSerializer = rpcSerializer;
                _packetInspector = packetInspector;
                _requestHandler = requestHandler;
                _packetFactory = packetFactory;
                _socket = socket;
            }

            /// <summary>
            /// Every exception from the read loop is caught and logged as a warning, so the
            /// returned task completes normally even when the socket fails.
            /// </summary>
            public async Task Run()
            {
                try
                {
                    _logger.LogInformation("WebSocket connected");
                    await DoRun();
                }
                catch (Exception e)
                {
                    _logger.LogWarning(e, "WebSocket died badly");
                }
            }

            /// <summary>
            /// Assembles one whole message by calling ReceiveAsync repeatedly, each time into the
            /// space after the bytes already received, until EndOfMessage; returns the total byte
            /// count, or -1 as soon as a Close frame arrives. Example: frames of 4000 and 1200
            /// bytes give a first receive at offset 0 returning 4000, then a receive at offset 4000
            /// returning 1200 with EndOfMessage, so the result is 5200.
            /// </summary>
            private async Task<int> ReadFromSocketAsync(byte[] buffer, CancellationToken token)
            {
                var offset = 0;
                WebSocketReceiveResult r;
                do
                {
                    var b = new ArraySegment<byte>(buffer, offset, buffer.Length - offset);
                    r = await _socket.ReceiveAsync(b, token);
                    if (r.MessageType == WebSocketMessageType.Close)
                        return -1;

                    offset += r.Count;
                } while (!r.EndOfMessage);

                return offset;
            }

            private async Task DoRun()
            {
                var cts = new CancellationTokenSource();
                // One 16 MiB buffer (16,777,216 bytes) is reused for every message on this
                // connection and is the room available for a single incoming message.
                var buffer = new byte[1024 * 1024 * 16];

                while (true)
                {
                    var count = await ReadFromSocketAsync(buffer, cts.Token);
                    if (count < 0) // close detected - gentle close
                    {
                        _logger.LogInformation("Web closed socket connection");
                        break;
                    }

                    // Only the first count bytes are decoded, since the rest of the buffer can
                    // still hold bytes from an earlier, longer message.
                    var json = Encoding.UTF8.GetString(buffer, 0, count);
                    var req = _rpcSerializer.Deserialize(json);
                    _packetInspector.InspectRx(req);
                    // Not awaited: the loop goes straight back to reading, so a slow handler does
                    // not hold up later requests and replies can go out in a different order than
                    // requests arrived. Faults are only logged here.
                    _requestHandler.HandleRequestAsync(this, req).ContinueWith(t => _logger.LogWarning(t.Exception, "RPC request failed: " + req.Method), TaskContinuationOptions.OnlyOnFaulted);
                }
            }

            /// <summary>
            /// Writes are serialized by _sendLock because a WebSocket accepts one send at a time;
            /// if the socket is no longer Open, the message is dropped without an error. Each
            /// message goes out as one final text frame.
            /// </summary>
            private async Task SendAsync(string reqStr)
            {
                await _sendLock.WaitAsync();
                try
                {
                    if (_socket.State != WebSocketState.Open)
                        return;

                    var dataToSend = new ArraySegment<byte>(Encoding.UTF8.GetBytes(reqStr));
                    await _socket.SendAsync(dataToSend, WebSocketMessageType.Text, true, CancellationToken.None);
                }
                finally
                {
                    _sendLock.Release();
                }
            }

            /// <summary>
            /// Every outgoing packet passes InspectTx before serialization, matching InspectRx on
            /// the receive side.
            /// </summary>
            private Task SendAsync(IJsonRpcPacket pkg)
            {
                _packetInspector.InspectTx(pkg);
                return SendAsync(_rpcSerializer.Serialize(pkg));
            }

            /// <summary>
            /// The parms are passed to the packet factory as a JArray; a call with no parms passes
            /// an empty array.
            /// </summary>
            public Task SendNotificationAsync(string method, params JToken[] parms)
            {
                return SendAsync(_packetFactory.CreateNotification(method, new JArray(parms)));
            }

            public Task SendResponseAsync(IJsonRpcPacket request, params JToken[] parms)
            {
                return SendAsync(_packetFactory.CreateResponse(request, new JArray(parms)));
            }

            /// <summary>
            /// Errors are always created with code 0, the message, and the parms array.
            /// </summary>
            public Task SendErrorAsync(IJsonRpcPacket request, string errorMessage, params JToken[] parms)
            {
                return SendAsync(_packetFactory.CreateError(request, 0, errorMessage, new JArray(parms)));
            }
        }
    }
}
