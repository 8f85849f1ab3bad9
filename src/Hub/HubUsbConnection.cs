/*
 * Wraps a serial port named by the device id as a hub connection. Incoming bytes go through the
 * packetizer on the port's event thread, finished packets are queued, and RecvAsync takes them
 * from that queue with a timeout. Send and receive report a closed or failed port as 0 or null.
 * Disconnect is the shutdown path shared by the error event, send and receive.
 */
using System;
using System.IO.Ports;
using System.Threading.Tasks;
using Com.Lego.Flipper.Windows.Util;
using Microsoft.Extensions.Logging;

namespace Com.Lego.Flipper.Windows.Hub
{
    internal class HubUsbConnection : IHubConnection
    {
        private readonly IHubStreamPacketizer _streamPacketizer;
        private readonly ILogger _logger;
        private readonly SlimQueue<byte[]> _recvQueue = new SlimQueue<byte[]>();
        private SerialPort _serialPort;

        public bool IsDisconnected { get; private set; }

        public HubUsbConnection(ILoggerFactory loggerFactory, HubDeviceInfo deviceInfo,
            IHubStreamPacketizer streamPacketizer)
        {
            _logger = loggerFactory.CreateLogger<HubUsbConnection>();
            _streamPacketizer = streamPacketizer;
            // DTR and RTS are asserted while the port is open.
            _serialPort = new SerialPort(deviceInfo.id)
            {
                DtrEnable = true,
                RtsEnable = true
            };
            _serialPort.DataReceived += HandleDataReceived;
            _serialPort.ErrorReceived += (s, e) =>
            {
                _logger.LogError("Serial port error received " + e);
                Disconnect();
            };
        }

        public Task<bool> ConnectAsync()
        {
            // Open failures become false instead of an exception. After Disconnect the port is
            // null, so this call also ends with false.
            try
            {
                _serialPort.Open();
                return Task.FromResult(true);
            }
            catch (Exception e)
            {
                _logger.LogError(e, "Error opening USB Socket");
                return Task.FromResult(false);
            }
        }

        public void Disconnect()
        {
            if (IsDisconnected)
            {
                return;
            }

            // The flag is set before closing, so a second call, such as one from the error event
            // or a failed send during close, returns at once.
            IsDisconnected = true;
            try
            {
                _serialPort?.Close();
                _serialPort = null;
            }
            catch (Exception e)
            {
                _logger.LogError(e, "Error closing USB Socket");
            }
        }

        public Task<int> SendAsync(byte[] data, int offset, int len)
        {
            try
            {
                // A closed or already released port sends nothing and returns 0 without
                // disconnecting; only a failed write disconnects.
                if (_serialPort?.IsOpen ?? false)
                {
                    _serialPort.Write(data, offset, len);
                    return Task.FromResult(len);
                }
            }
            catch (Exception e)
            {
                _logger.LogError(e, "Error sending message through USB");
                Disconnect();
            }

            return Task.FromResult(0);
        }

        public Task<byte[]> RecvAsync(TimeSpan timeout)
        {
            if (_serialPort?.IsOpen ?? false)
            {
                return _recvQueue.DequeueAsync(timeout);
            }

            Disconnect();
            return Task.FromResult((byte[]) null);
        }

        private void HandleDataReceived(object sender, SerialDataReceivedEventArgs e)
        {
            // The event's own port: Disconnect may clear _serialPort on another thread meanwhile.
            var port = (SerialPort) sender;
            try
            {
                // Reads exactly what is buffered now; the packetizer keeps any partial packet
                // until later events complete it.
                var available = port.BytesToRead;
                var data = new byte[available];
                var read = port.Read(data, 0, data.Length);
                _streamPacketizer.Push(data, 0, read);

                foreach (var packet in _streamPacketizer.GetPackets())
                {
                    _recvQueue.Enqueue(packet);
                }
            }
            catch (Exception ex)
            {
                // A port closed by Disconnect while this event ran; an exception here would end the
                // process.
                _logger.LogError(ex, "Error receiving message through USB");
                Disconnect();
            }
        }
    }
}
