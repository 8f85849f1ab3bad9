/*
 * Tests the hub services with test doubles in place of hubs and bus scanners. TestHubFactory hands
 * the app the TestHub registered for a device id, and TestScanner reports fixed devices and counts
 * how often it is polled. The RPC cases connect through a TestApp and check the answers, the
 * notifications and the bytes each TestHub was sent. The scanner cases use poll counts and
 * availabledevices notifications to show which scanners run and when they pause. The last cases
 * call the Bluetooth device filter and the two stream packetizers directly.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Com.Lego.Flipper.Windows.Hub;
using Com.Lego.Flipper.Windows.Util;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.Extensions.Options;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Com.Lego.Flipper.Windows.Tests
{
    public class HubTests
    {
        /// <summary>A hub on the other end of a connection: it keeps what is sent and receives what a test gives it.</summary>
        private class TestHub : IHubConnection
        {
            /// <summary>
            /// Receive puts bytes here, and RecvAsync takes them out, passing its timeout along.
            /// </summary>
            private readonly SlimQueue<byte[]> _incoming = new SlimQueue<byte[]>();
            public bool Accepts = true;
            public int ConnectMs;
            public bool Connecting;
            public List<byte[]> Sent = new List<byte[]>();
            public bool IsDisconnected { get; private set; }
            /// <summary>
            /// Connecting turns true as soon as a connect begins; the method then waits ConnectMs
            /// milliseconds and answers Accepts, so a test can hold a connect open for a while.
            /// </summary>
            public async Task<bool> ConnectAsync()
            {
                Connecting = true;
                await Task.Delay(ConnectMs);
                return Accepts;
            }
            public void Disconnect() => IsDisconnected = true;
            public Task<byte[]> RecvAsync(TimeSpan timeout) => _incoming.DequeueAsync(timeout);
            public void Receive(byte[] data) => _incoming.Enqueue(data);

            /// <summary>
            /// Keeps a copy of just the len bytes from offset on, and reports all of them as sent.
            /// </summary>
            public Task<int> SendAsync(byte[] data, int offset, int len)
            {
                Sent.Add(data.Skip(offset).Take(len).ToArray());
                return Task.FromResult(len);
            }
        }

        private class TestHubFactory : IHubConnectionFactory
        {
            public Dictionary<string, TestHub> Hubs = new Dictionary<string, TestHub>();
            /// <summary>
            /// The dictionary indexer throws for an id that has no TestHub, so each test adds its
            /// hubs before connecting.
            /// </summary>
            public IHubConnection CreateConnection(HubDeviceInfo deviceInfo) => Hubs[deviceInfo.id];
        }

        private class TestScanner : IHubBusScanner
        {
            public TestScanner(string connectionType, params string[] ids)
            {
                ConnectionType = connectionType;
                // Each id becomes a device named "hub <id>" on this scanner's connection type, in
                // the order given.
                Devices = ids.Select(id => new HubDeviceInfo { id = id, name = "hub " + id, connection = connectionType }).ToArray();
            }

            public HubDeviceInfo[] Devices;
            public bool Scanning;
            public int Polls;
            public string ConnectionType { get; }
            public void StartScan() => Scanning = true;
            public void StopScan() => Scanning = false;

            /// <summary>
            /// Each call counts as one poll whether or not StartScan was called, so Polls shows how
            /// often the service asked.
            /// </summary>
            public IEnumerable<HubDeviceInfo> GetDevices()
            {
                Polls++;
                return Devices;
            }
        }

        /// <summary>
        /// Each scanner is registered as IHubBusScanner, the element type of the params array, so
        /// the app receives all of them as one set of scanners.
        /// </summary>
        private static (TestApp, TestHubFactory) App(bool isEv3 = false, params IHubBusScanner[] scanners)
        {
            var factory = new TestHubFactory();
            var app = new TestApp(services =>
            {
                services.AddSingleton<IHubConnectionFactory>(factory);
                foreach (var scanner in scanners)
                    services.AddSingleton(scanner);
            }, isEv3);
            return (app, factory);
        }

        private static object Device(string id) => new { id, name = "hub " + id, type = "flipper", connection = "bluetooth-classic" };

        [Fact]
        public async Task ConnectSendReceiveAndDisconnect()
        {
            var (app, factory) = App();
            using var _ = app;
            var hub = factory.Hubs["h1"] = new TestHub();
            factory.Hubs["h2"] = new TestHub();
            var rpc = await app.ConnectAsync();

            Assert.Equal("Successfully connected", (string)(await rpc.ResultAsync("/hub/connect", Device("h1")))[0]);
            Assert.Equal("h1", (string)(await rpc.NotificationAsync("/hub/connected"))["params"][0]["id"]);
            // h2's TestHub accepts by default, so this refusal comes from the service while h1 is
            // connected, and h1 stays the only connection.
            Assert.Equal("Connection failed", (string)(await rpc.CallAsync("/hub/connect", Device("h2")))["error"]["message"]);
            Assert.Equal(new[] { "h1" }, (await rpc.ResultAsync("/hub/connections")).Select(c => (string)c["id"]));

            // The result is the number of bytes sent: "hi" in utf8 is 2 bytes, and "AQID" in
            // base64 decodes to the 3 bytes 1, 2, 3.
            Assert.Equal(2, (int)(await rpc.ResultAsync("/hub/send", new { hubId = "h1", message = "hi", encoding = "utf8" }))[0]);
            Assert.Equal(3, (int)(await rpc.ResultAsync("/hub/send", new { hubId = "h1", message = "AQID", encoding = "base64" }))[0]);
            Assert.Equal(new[] { "aGk=", "AQID" }, hub.Sent.Select(Convert.ToBase64String));

            hub.Receive(new byte[] { 1, 2, 3 });
            var received = (await rpc.NotificationAsync("/hub/didReceiveMessage"))["params"][0];
            Assert.Equal(("h1", "AQID", "base64"), ((string)received["hubId"], (string)received["message"], (string)received["encoding"]));

            Assert.Equal("Connection closed", (string)(await rpc.ResultAsync("/hub/disconnect", new { hubId = "h1" }))[0]);
            Assert.True(hub.IsDisconnected);
            Assert.Equal("h1", (string)(await rpc.NotificationAsync("/hub/disconnected", 3000))["params"][0]);
            Assert.Empty(await rpc.ResultAsync("/hub/connections"));
        }

        [Fact]
        public async Task SendDecodesByEncodingAndAnswersErrorsAndUnknownHubs()
        {
            var (app, factory) = App();
            using var _ = app;
            var hub = factory.Hubs["h1"] = new TestHub();
            var rpc = await app.ConnectAsync();
            await rpc.ResultAsync("/hub/connect", Device("h1"));

            // utf-8 works like utf8, and base64ToRaw works like base64; "é" is the 2 bytes C3 A9,
            // which is "w6k=" in base64.
            await rpc.ResultAsync("/hub/send", new { hubId = "h1", message = "é", encoding = "utf-8" });
            await rpc.ResultAsync("/hub/send", new { hubId = "h1", message = "AQID", encoding = "base64ToRaw" });
            Assert.Equal(new[] { "w6k=", "AQID" }, hub.Sent.Select(Convert.ToBase64String));
            Assert.Equal("Unknown encoding latin1", (string)(await rpc.CallAsync("/hub/send", new { hubId = "h1", message = "x", encoding = "latin1" }))["error"]["message"]);
            Assert.Equal(0, (int)(await rpc.ResultAsync("/hub/send", new { hubId = "nope", message = "x", encoding = "utf8" }))[0]);

            var (ev3, ev3Factory) = App(isEv3: true);
            using var __ = ev3;
            var brick = ev3Factory.Hubs["e1"] = new TestHub();
            var ev3Rpc = await ev3.ConnectAsync();
            await ev3Rpc.ResultAsync("/hub/connect", Device("e1"));
            // In EV3 mode the message is decoded as base64 whatever the encoding says: "AQID" as
            // utf8 would be 4 bytes, yet the brick gets 1, 2, 3.
            await ev3Rpc.ResultAsync("/hub/send", new { hubId = "e1", message = "AQID", encoding = "utf8" });
            Assert.Equal(new byte[] { 1, 2, 3 }, brick.Sent.Single());
        }

        [Fact]
        public async Task ClosingTheLastWebSocketDisconnectsEveryHub()
        {
            var (app, factory) = App();
            using var _ = app;
            var hub = factory.Hubs["h1"] = new TestHub();
            var first = await app.ConnectAsync();
            var second = await app.ConnectAsync();
            await first.ResultAsync("/hub/connect", Device("h1"));

            await first.CloseAsync();
            await Task.Delay(300);
            Assert.False(hub.IsDisconnected);
            await second.CloseAsync();
            // Closing the first connection left the hub connected for 300 ms; after the last one
            // closes, the test waits up to 50 rounds of 100 ms, about 5 s, for the disconnect.
            for (var i = 0; i < 50 && !hub.IsDisconnected; i++)
                await Task.Delay(100);
            Assert.True(hub.IsDisconnected);
        }

        [Fact]
        public async Task RealFactoryConnectToAMissingSerialPortFails()
        {
            using var app = new TestApp();
            var rpc = await app.ConnectAsync();
            // No factory is replaced here, so the app's own factory tries a port that does not
            // exist.
            var answer = await rpc.CallAsync("/hub/connect", new { id = "/dev/no-such-port", name = "usb hub", type = "flipper", connection = "usb" });
            Assert.Equal("Connection failed", (string)answer["error"]["message"]);
        }

        [Fact]
        public async Task ScanningReportsActiveScannersSortedAndPausesWhileConnected()
        {
            var usb = new TestScanner("usb", "u2", "u1");
            var bt = new TestScanner("bluetooth-classic", "b1");
            var (app, factory) = App(false, usb, bt);
            using var _ = app;
            // u1 takes 3000 ms to connect, long enough to watch the polling while a connect is
            // under way.
            var slow = factory.Hubs["u1"] = new TestHub { ConnectMs = 3000 };
            var rpc = await app.ConnectAsync();
            string[] Ids(JObject n) => n["params"][0].Select(d => (string)d["id"]).ToArray();

            // Before startscan only the usb devices are listed, and lists come sorted by id, so
            // the scanner's u2, u1 shows as u1, u2.
            Assert.Equal(new[] { "u1", "u2" }, Ids(await rpc.NotificationAsync("/hub/availabledevices", 3000)));
            Assert.Equal("Scanning started", (string)(await rpc.ResultAsync("/hub/startscan"))[0]);
            Assert.True(bt.Scanning);
            await rpc.WaitForAsync(n => (string)n["method"] == "/hub/availabledevices" && Ids(n).SequenceEqual(new[] { "b1", "u1", "u2" }), 3000);

            Assert.Equal("Scanning stopped", (string)(await rpc.ResultAsync("/hub/stopscan"))[0]);
            Assert.False(bt.Scanning);
            // After stopscan, the next list holds only the usb ids and bt.Polls has not moved.
            var btPolls = bt.Polls;
            rpc.Forget();
            Assert.Equal(new[] { "u1", "u2" }, Ids(await rpc.NotificationAsync("/hub/availabledevices", 3000)));
            Assert.Equal(btPolls, bt.Polls);

            var connect = rpc.ResultAsync("/hub/connect", new { id = "u1", name = "hub u1", type = "flipper", connection = "usb" });
            while (!slow.Connecting)
                await Task.Delay(10);
            await Task.Delay(100);
            // This count is taken 100 ms into the 3000 ms connect; since it is unchanged once the
            // connect ends, usb was not polled during the connect.
            var usbPolls = usb.Polls;
            await connect;
            Assert.Equal(usbPolls, usb.Polls);
            await Task.Delay(200);
            rpc.Forget();
            // After the connect, no device list arrives for 2.5 s, so scanning stays paused while
            // a hub is connected.
            await Task.Delay(2500);
            Assert.False(rpc.HasReceived("/hub/availabledevices"));
        }

        /// <summary>A thread of its own that runs what it is given, one call at a time.</summary>
        private class Actor
        {
            private readonly System.Collections.Concurrent.BlockingCollection<Action> _work = new System.Collections.Concurrent.BlockingCollection<Action>();

            /// <summary>
            /// The consuming loop blocks while the queue is empty, and IsBackground keeps this
            /// thread from holding the process open.
            /// </summary>
            public Actor() => new System.Threading.Thread(() => { foreach (var a in _work.GetConsumingEnumerable()) a(); }) { IsBackground = true }.Start();

            /// <summary>
            /// Waits for the event that the wrapped action sets after running, so the caller is
            /// blocked until its call is done; calls made one after another keep their order across
            /// actors.
            /// </summary>
            public void Run(Action action)
            {
                using var done = new System.Threading.ManualResetEventSlim();
                _work.Add(() => { action(); done.Set(); });
                done.Wait();
            }
        }

        [Fact]
        public async Task StoppingAScanFromAnotherThreadDropsThatScannerOnly()
        {
            var usb = new TestScanner("usb", "u1");
            var bt = new TestScanner("bluetooth-classic", "b1");
            var service = new DefaultHubScannerService(NullLogger<DefaultHubScannerService>.Instance, new IHubBusScanner[] { usb, bt },
                new DefaultJsonHelper(), new ErrorLoggingObserverableHelperFactory(NullLoggerFactory.Instance));
            var (first, second, third) = (new Actor(), new Actor(), new Actor());

            // The last enable of BTC comes from the third thread and the last disable from the
            // second, so the two come from different threads.
            first.Run(() => service.EnableBusses(HubBusType.USB));
            second.Run(() => service.EnableBusses(HubBusType.BTC));
            second.Run(() => service.DisableBusses(HubBusType.BTC));
            third.Run(() => service.EnableBusses(HubBusType.BTC));
            second.Run(() => service.DisableBusses(HubBusType.BTC));

            service.Start();
            await Task.Delay(1500);
            // Within 1.5 s of Start, usb was polled but bluetooth never was, so the final disable
            // held and left usb alone.
            Assert.True(usb.Polls > 0);
            Assert.Equal(0, bt.Polls);
        }

        [Fact]
        public void BluetoothDeviceFilterMatchesByNameOrByEv3Address()
        {
            // The name prefix holds the maker's name, as the namespace does.
            var prefix = typeof(HubTests).Namespace.Split('.')[1] + " Hub";
            using var app = new TestApp();
            var filter = app.Get<IOptions<HubBluetoothScanner.Options>>().Value.DeviceFilter;
            // The name match ignores case, since the prefix in upper case still passes; another
            // name, or no name, fails.
            Assert.True(filter(new HubDeviceInfo { id = "00:16:53:01", name = prefix.ToUpper() + " A" }));
            Assert.False(filter(new HubDeviceInfo { id = "00:16:53:01", name = "Other" }));
            Assert.False(filter(new HubDeviceInfo { id = "00:16:53:01", name = null }));

            using var ev3 = new TestApp(isEv3: true);
            var ev3Filter = ev3.Get<IOptions<HubBluetoothScanner.Options>>().Value.DeviceFilter;
            // In EV3 mode the filter goes by address: an id beginning 00:16:53 passes with no
            // name, and one beginning 00:17:53 fails even with the prefix name.
            Assert.True(ev3Filter(new HubDeviceInfo { id = "00:16:53:AB:CD:EF", name = null }));
            Assert.False(ev3Filter(new HubDeviceInfo { id = "00:17:53:AB:CD:EF", name = prefix }));
        }

        [Fact]
        public void PacketizersCutFlipperLinesAndEv3LengthPrefixedPackets()
        {
            var flipper = new FlipperHubStreamPacketizer();
            flipper.Push(Encoding.UTF8.GetBytes("xa\rb\u0004c"), 1, 5);
            Assert.Equal(new[] { "a\r", "b\u0004" }, flipper.GetPackets().Select(Encoding.UTF8.GetString));
            flipper.Push(Encoding.UTF8.GetBytes("d\r"), 0, 2);
            // The held "c" starts the next packet, which "d\r" completes as "cd\r", and packets
            // are not returned twice.
            Assert.Equal(new[] { "cd\r" }, flipper.GetPackets().Select(Encoding.UTF8.GetString));
            Assert.Empty(flipper.GetPackets());
            var packets = 0;
            // 200000 pushes of "x\r" (bytes 120, 13) race the loop that drains packets; the total
            // checks that no packet is lost or doubled between Push and GetPackets.
            var pusher = Task.Run(() => { for (var i = 0; i < 200000; i++) flipper.Push(new byte[] { 120, 13 }, 0, 2); });
            while (!pusher.IsCompleted)
                packets += flipper.GetPackets().Count();
            Assert.Equal(200000, packets + flipper.GetPackets().Count());

            var ev3 = new Ev3HubStreamPacketizer();
            // An EV3 packet starts with its body length in two little-endian bytes: 3, 0 asks for
            // 3 body bytes, and only 1, 2 have come.
            ev3.Push(new byte[] { 3, 0, 1, 2 }, 0, 4);
            Assert.Empty(ev3.GetPackets());
            // The 3 completes the first packet, returned with its length bytes; then 1, 0, 9 makes
            // a second packet of 1 body byte, and the final 1 waits for its second length byte.
            ev3.Push(new byte[] { 3, 1, 0, 9, 1 }, 0, 5);
            Assert.Equal(new[] { new byte[] { 3, 0, 1, 2, 3 }, new byte[] { 1, 0, 9 } }, ev3.GetPackets());
        }
    }
}
