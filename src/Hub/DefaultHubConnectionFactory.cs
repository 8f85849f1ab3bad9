/*
 * Builds a connection object for a discovered hub in two steps. It first picks a stream packetizer
 * from the device's hub type, then picks a transport class from its connection kind and passes the
 * packetizer to that transport. Bluetooth transports also get the retry count and the PIN-pairing
 * flag from these options. An unknown hub type gives a null packetizer, and an unknown connection
 * kind gives a null connection.
 */
using Com.Lego.Flipper.Windows.Hub;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace Com.Lego.Flipper.Windows.Hub
{
  internal class DefaultHubConnectionFactory : IHubConnectionFactory
  {
    public class Options
    {
      public bool BtUsePinPairing { get; set; }
      /// <summary>
      /// Used only for Bluetooth connections and passed to them unchanged; three attempts unless
      /// configured otherwise.
      /// </summary>
      public int BtConnectionRetry { get; set; } = 3;
    }

    private readonly ILoggerFactory _loggerFactory;
    private readonly ILogger _logger;
    private readonly Options _opts;

    public DefaultHubConnectionFactory (ILoggerFactory loggerFactory, IOptions<Options> options)
    {
      _loggerFactory = loggerFactory;
      _logger = loggerFactory.CreateLogger<DefaultHubConnectionFactory> ();
      _opts = options.Value;
    }

    IHubStreamPacketizer GetPacketizer(HubDeviceInfo deviceInfo)
    {
      switch (deviceInfo.type)
      {
        case HubType.Flipper: return new FlipperHubStreamPacketizer();
        case HubType.EV3: return new Ev3HubStreamPacketizer();
        // A null packetizer is still handed on, so a USB or Bluetooth connection can be built for
        // an unknown hub type without one.
        default: return null;
      }
    }

    IHubConnection CreateConnection(HubDeviceInfo deviceInfo, IHubStreamPacketizer packetizer)
    {
      switch (deviceInfo.connection)
      {
        case HubConnectionType.USB: return new HubUsbConnection (_loggerFactory, deviceInfo, packetizer);
        case HubConnectionType.BTC: return new HubBluetoothConnection (_loggerFactory, deviceInfo, packetizer, 
        _opts.BtConnectionRetry, _opts.BtUsePinPairing);
        // The HID transport takes no packetizer, so the one chosen by hub type is discarded here.
        case HubConnectionType.HID: return new HubHidConnection(_loggerFactory, deviceInfo);
        // Callers get null for an unrecognised connection kind and must handle it themselves.
        default: return null;
      }
    }

    public IHubConnection CreateConnection (HubDeviceInfo deviceInfo)
    {
      var packetizer = GetPacketizer (deviceInfo);
      return CreateConnection (deviceInfo, packetizer);
    }
  }
}
