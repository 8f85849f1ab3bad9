/*
 * Wraps one hub connection so that it can be connected with a timeout, sent to, and read from on a
 * background loop. Each received buffer goes to the message handler together with the hub's id.
 * ConnectAsync starts the receive loop only after a successful connect. The loop ends when the
 * connection reports that it is disconnected or a receive throws, and then it calls Disconnect,
 * which clears the handler so no later message is delivered.
 */
using System;
using System.IO.Ports;
using System.Linq;
using System.Threading.Tasks;
using HidSharp;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Options;
using Com.Lego.Flipper.Windows.Util;

namespace Com.Lego.Flipper.Windows.Hub
{
    class HubActiveConnection
    {
        /// <summary>
        /// Receives the id from Info and the raw bytes of each received buffer.
        /// </summary>
        public delegate Task MessageHandler(string hubId, byte[] message);

        private readonly ILogger _logger;
        private readonly IHubConnection _connection;

        /// <summary>
        /// Not readonly because Disconnect sets it to null, which stops the receive loop from
        /// dispatching any buffer that arrives during or after shutdown.
        /// </summary>
        private MessageHandler _messageHandler;

        public bool IsDisconnected => _connection.IsDisconnected;
        public HubDeviceInfo Info { get; }

        public HubActiveConnection(ILogger logger, HubDeviceInfo deviceInfo, IHubConnection connection, MessageHandler messageHandler)
        {
            _logger = logger;
            Info = deviceInfo;
            _connection = connection;
            _messageHandler = messageHandler;
        }

        public async Task<bool> ConnectAsync(TimeSpan timeout)
        {
            try
            {
                // A connect that has not finished within the timeout counts as failed.
                var connect = _connection.ConnectAsync();
                // Counts as connected only if the connect task finished first and also returned
                // true. A connect that returns false or throws ends in Disconnect.
                if (await Task.WhenAny(connect, Task.Delay(timeout)) == connect && await connect)
                {
                    _logger.LogInformation("Connected to " + Info.id);
                    // Not awaited, so ConnectAsync returns at once while the loop keeps running
                    // until the connection drops.
                    RunReceiveLoopAsync().ConfigureAwait(false);
                    return true;
                }
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Connect failed");
            }
            // Also runs after a timeout, even though the abandoned connect task may still be
            // running.
            Disconnect();
            return false;
        }

        public void Disconnect()
        {
            _logger.LogInformation("Disconnecting from " + Info.id);
            try
            {
                _messageHandler = null;
                _connection.Disconnect();
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Disconnect failed");
            }
        }

        private async Task RunReceiveLoopAsync()
        {
            try
            {
                // Each receive waits at most 500 ms, so a disconnect is noticed within about that
                // long even when no data arrives. A null result means nothing was received and the
                // loop simply polls again.
                while (!(_connection?.IsDisconnected ?? false))
                {
                    var recvbuf = await _connection?.RecvAsync(TimeSpan.FromMilliseconds(500));
                    if (recvbuf != null)
                    {
                        _messageHandler?.Invoke(Info.id, recvbuf);
                    }
                }
            }
            catch (Exception ex)
            {
                _logger.LogInformation(ex, "Falling out of receive loop");
            }
            Disconnect();
        }

        public Task<int> SendAsync(byte[] payload)
        {
            return _connection.SendAsync(payload, 0, payload.Length);
        }
    }
}
