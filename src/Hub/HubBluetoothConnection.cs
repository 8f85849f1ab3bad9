/*
 * Connects to a hub over a Bluetooth RFCOMM serial-port service and exchanges byte packets with
 * it. ConnectAsync queues connection attempts on the WPF dispatcher: each attempt pairs
 * (confirm-only or PIN), opens a StreamSocket and builds little-endian reader and writer on it. On
 * success a background loop reads bytes one at a time into the packetizer and queues each finished
 * packet for RecvAsync. SendAsync and RecvAsync rely on a connection having succeeded first.
 * Disconnect marks the connection closed and disposes the socket; a send error or a read error
 * triggers it as well.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Threading.Tasks;

using Windows.Devices.Bluetooth;
using Windows.Networking.Sockets;
using Windows.Storage.Streams;
using System.Windows;

using Windows.Devices.Enumeration;
using Windows.Devices.Bluetooth.Rfcomm;
using Com.Lego.Flipper.Windows.Util;
using Microsoft.Extensions.Logging;

namespace Com.Lego.Flipper.Windows.Hub
{
    class HubBluetoothConnection : IHubConnection
    {
        private readonly HubDeviceInfo _deviceInfo;
        private readonly ILogger _logger;
        private readonly IHubStreamPacketizer _streamPacketizer;
        private readonly int _connectionRetry;
        private readonly bool _usePinPairing;

        private StreamSocket _stream;

        private DataWriter _dataWriter;
        private DataReader _dataReader;

        public bool IsDisconnected { get; private set; }

        /// <summary>
        /// Filled only by the receive loop and drained by RecvAsync, so it decouples reading from
        /// the socket and consuming packets.
        /// </summary>
        private readonly SlimQueue<byte[]> _recvQueue = new SlimQueue<byte[]>();

        public HubBluetoothConnection(ILoggerFactory loggerFactory, HubDeviceInfo deviceInfo, IHubStreamPacketizer streamPacketizer, int connectionRetry, bool usePinPairing)
        {
            _deviceInfo = deviceInfo;
            _streamPacketizer = streamPacketizer;
            _connectionRetry = connectionRetry;
            _usePinPairing = usePinPairing;
            _logger = loggerFactory.CreateLogger<HubBluetoothConnection>();
        }

        /// <summary>
        /// The returned task is completed from inside the dispatcher callback: true after the first
        /// successful attempt, false once every attempt fails. If _connectionRetry is zero or
        /// negative, no attempt is made and the result is false.
        /// </summary>
        public Task<bool> ConnectAsync()
        {
            var retval = new TaskCompletionSource<bool>();

            RunInUIContext(async () =>
            {
                int retries = _connectionRetry;
                {
                    // The post-decrement makes the count exact: with _connectionRetry = 3 the
                    // checks are 3>0, 2>0, 1>0, then 0>0 fails, giving three attempts.
                    while (retries-- > 0)
                    {
                        if (await ConnectToDeviceAsync())
                        {
                            // The receive loop is started but not awaited, so it keeps running
                            // after the task reports true.
                            RunRecvLoopAsync().ConfigureAwait(false);
                            retval.SetResult(true);
                            return;
                        }
                    }
                }
                retval.SetResult(false);
            });

            return retval.Task;
        }

        async private Task<bool> ConnectToDeviceAsync()
        {
            try
            {
                // Don't use FromIdAsync(), since we don't want to require the "paired devices" capability

                var devTask = BluetoothDevice.FromBluetoothAddressAsync(Convert.ToUInt64(_deviceInfo.id.Replace(":", ""), 16));
                var dev = await devTask;

                // The chosen kind is what PairAsync requests; HandlePairingRequest then answers
                // whichever kind the device actually asks for.
                DevicePairingKinds pairingKind = _usePinPairing ? DevicePairingKinds.ProvidePin : DevicePairingKinds.ConfirmOnly;

                var status = await Pair(dev, pairingKind);

                _logger.LogInformation($"Pairing result: {status}");
                // Any other pairing status returns false, so ConnectAsync moves on to its next
                // attempt.
                if (status == DevicePairingResultStatus.Paired || status == DevicePairingResultStatus.AlreadyPaired)
                {
                    var rfcommDeviceServicesResult = await dev.GetRfcommServicesForIdAsync(RfcommServiceId.SerialPort);

                    // For some reason, when the app is running as a packaged app, multiple services come back.
                    // Instead of calling .FirstOrDefault() on the ServiceId, enumerate the services and
                    // pick the first one since the list should only contain Rfcomm services that implement Serial Port
                    // (since we filtered on RfcommServiceId.SerialPort).
                    var firstService = rfcommDeviceServicesResult.Services.First();

                    // Kept in a field so that Disconnect can dispose it later.
                    _stream = new StreamSocket();
                    await _stream.ConnectAsync(firstService.ConnectionHostName, firstService.ConnectionServiceName);

                    _dataWriter = new DataWriter(_stream.OutputStream);
                    _dataWriter.ByteOrder = ByteOrder.LittleEndian;

                    _dataReader = new DataReader(_stream.InputStream);
                    // Partial lets LoadAsync finish as soon as some bytes are available rather
                    // than waiting for the full requested count.
                    _dataReader.InputStreamOptions = InputStreamOptions.Partial;
                    _dataReader.ByteOrder = ByteOrder.LittleEndian;

                    return true;
                }
                return false;
            }
            catch (Exception ex)
            {
                // Every failure in an attempt ends up here and becomes false, which keeps the
                // retry loop in ConnectAsync going.
                _logger.LogError(ex, "Error Connecting to BT");
                // The next attempt makes a socket of its own.
                _stream?.Dispose();
                _stream = null;
                return false;
            }
        }

        private async Task<DevicePairingResultStatus> Pair(BluetoothDevice dev, DevicePairingKinds pairingKind)
        {
            var customPairing = dev.DeviceInformation.Pairing.Custom;
            // The handler is attached before PairAsync, because pairing raises PairingRequested
            // during that call and expects it to be answered.
            customPairing.PairingRequested += HandlePairingRequest;
            var result = await customPairing.PairAsync(pairingKind);
            return result.Status;
        }

        /// <summary>
        /// Accepts a confirm-only request directly; for any other pairing kind it answers with a
        /// fixed PIN, taking a deferral around the accept.
        /// </summary>
        private void HandlePairingRequest(DeviceInformationCustomPairing sender, DevicePairingRequestedEventArgs args)
        {
            // hub requests just confirmation
            if (args.PairingKind == DevicePairingKinds.ConfirmOnly)
            { 
                args.Accept();
                return;
            }

            // hub wants pin pairing - return the default pin "1234"
            var deferral = args.GetDeferral();
            string pinCode = "1234"; 
            args.Accept(pinCode);
            deferral.Complete();
        }

        public void Disconnect()
        {
            // Only the first call does any work; once the flag is set, the receive loop also stops
            // at its next check.
            if (IsDisconnected)
                return;

            IsDisconnected = true;

            try
            {
                _stream?.Dispose();
                _stream = null;
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Error disconnecting BT");
            }
        }

        /// <summary>
        /// On success it returns len; on failure it logs, disconnects and returns 0, so a caller
        /// can detect failure from the count.
        /// </summary>
        async public Task<int> SendAsync(byte[] data, int offset, int len)
        {
            try
            {
                _dataWriter.WriteBytes(data);
                // StoreAsync commits the buffered bytes to the socket's output stream, and
                // FlushAsync then flushes that stream.
                await _dataWriter.StoreAsync();
                await _dataWriter.FlushAsync();
                return len;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error Sending message through BT");
                Disconnect();
                return 0;
            }
        }

        /// <summary>
        /// Waits up to the timeout for the next complete packet queued by the receive loop.
        /// </summary>
        public Task<byte[]> RecvAsync(TimeSpan timeout)
        {
            return _recvQueue.DequeueAsync(timeout);
        }

        async private Task RunRecvLoopAsync()
        {
            try
            {
                byte[] oneByte = new byte[1];
                while (!IsDisconnected)
                {
                    // One byte per read, so the packetizer sees the stream byte by byte and may
                    // emit zero or more packets after each push.
                    await _dataReader.LoadAsync(1);

                    oneByte[0] = _dataReader.ReadByte();

                    _streamPacketizer.Push(oneByte, 0, 1);
                    foreach (var packet in _streamPacketizer.GetPackets())
                    {
                        _recvQueue.Enqueue(packet);
                    }
                }
            }
            catch
            {
                // Any read or packetizer error ends the loop and marks the connection
                // disconnected.
                Disconnect();
            }
        }

        private void RunInUIContext(Func<Task> action)
        {
            // BeginInvoke queues the action on the WPF dispatcher and returns at once; exceptions
            // from the action are logged here rather than passed to the caller.
            Application.Current.Dispatcher.BeginInvoke(new Action(async () => {
                try
                {
                    await action();
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "Run in UI context failed");
                }
            }), new object[] { });
        }
    }
}
