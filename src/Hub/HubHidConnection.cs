/*
 * Opens a USB HID hub with HidSharp, locating it by a vendor:product hex id. Incoming reports
 * arrive through an input-receiver event and are queued for RecvAsync. SendAsync writes each
 * payload as one report with a leading zero byte. Reads and writes share one lock. A change in the
 * system device list, or an error on either a send or a receive, marks the connection disconnected
 * and closes the stream.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Com.Lego.Flipper.Windows.Util;
using HidSharp;
using HidSharp.Reports;
using HidSharp.Reports.Input;
using Microsoft.Extensions.Logging;

namespace Com.Lego.Flipper.Windows.Hub
{
  internal class HubHidConnection : IHubConnection
  {
    public bool IsDisconnected { get; private set; }

    private readonly SlimQueue<byte[]> _recvQueue = new SlimQueue<byte[]>();
    private readonly ILogger _logger;
    private readonly HubDeviceInfo _deviceInfo;
    private HidDevice _device;
    private HidStream _stream;
    private readonly object _lock = new object();

    public HubHidConnection(ILoggerFactory loggerFactory, HubDeviceInfo deviceInfo)
    {
      _logger = loggerFactory.CreateLogger<HubHidConnection>();
      _deviceInfo = deviceInfo;
    }
    
    public Task<bool> ConnectAsync()
    {
      try
      {
        // For example, the id "1A2B:3C4D" gives 0x1A2B and 0x3C4D; an id without a colon fails on
        // the second index and ends up in the catch, which returns false.
        var vendorProduct = _deviceInfo.id.Split(':').Select(x => Convert.ToInt32(x, 16)).ToArray();
        _device = DeviceList.Local.GetHidDevices(vendorProduct[0], vendorProduct[1]).FirstOrDefault();
        if (_device != null)
        {
          var reportDescriptor = _device.GetReportDescriptor();
          // A device whose output reports are under 1024 bytes is refused before the stream is
          // opened.
          if (reportDescriptor.MaxOutputReportLength < 1024)
          {
            _logger.LogWarning("HID connection is bad - try a better cable");
            return Task.FromResult(false);
          }

          _device.TryOpen(out _stream);
          _stream.ReadTimeout = -1; // infinite
          var receiver = reportDescriptor.CreateHidDeviceInputReceiver();
          receiver.Received += DataReceived;
          receiver.Start(_stream);
          
          // Any change to the local device list, including one for an unrelated device,
          // disconnects this connection.
          DeviceList.Local.Changed += HandleDeviceListChanged;
          
          return Task.FromResult(true);
        }
        _logger.LogWarning("HID device not ready yet");
        return Task.FromResult(false);
      }
      catch (Exception e)
      {
        _logger.LogError(e, "Error opening HID device");
        return Task.FromResult(false);
      }
    }

    private void HandleDeviceListChanged(object sender, DeviceListChangedEventArgs e)
    {
      Disconnect();
    }
    
    public void Disconnect()
    {
      // Repeated calls, such as one from an error and one from a device-list change, do nothing
      // after the first.
      if (IsDisconnected)
      {
        return;
      }
      IsDisconnected = true;
      DeviceList.Local.Changed -= HandleDeviceListChanged;
      try
      {
        _stream?.Close();
      }
      catch (Exception e)
      {
        _logger.LogError(e, "Error closing USB Socket");
      }
    }
    
    public Task<int> SendAsync(byte[] data, int offset, int len)
    {
      if (IsDisconnected) return Task.FromResult(0);

      try
      {
        // A zero byte goes in front of the payload slice; for example, offset 2 and len 3 on a
        // 10-byte array write [0, data[2], data[3], data[4]], while the return value stays 3.
        var buf = new byte[] {0}.Concat(data.Skip(offset).Take(len)).ToArray();
        // The same lock guards reads in DataReceived, so writes and reads never overlap.
        lock (_lock)
        {
          _stream.Write(buf);
          _stream.Flush();
        }

        return Task.FromResult(len);
      }
      catch (Exception e)
      {
        _logger.LogError(e, "Error sending message through HID");
        Disconnect();
      }

      return Task.FromResult(0);
    }
    
    public Task<byte[]> RecvAsync(TimeSpan timeout) => _recvQueue.DequeueAsync(timeout);

    private void DataReceived(object sender, EventArgs e)
    {
      var receiver = (HidDeviceInputReceiver) sender;
      try
      {
        lock (_lock)
        {
          // The buffer holds one full input report, and each report is read into it in turn before
          // being copied out.
          var buffer = new byte[_device.GetMaxInputReportLength()];
          while (receiver.TryRead(buffer, 0, out Report report))
          {
            // The payload length comes from the first data item's element count, and the leading
            // report-id byte is skipped; a report with no data items throws and leads to a
            // disconnect.
            var dataLen = report.DataItems.First().ElementCount;
            var data = buffer.Skip(1).Take(dataLen).ToArray();
            _recvQueue.Enqueue(data);
          }
        }
      }
      catch (Exception ex)
      {
        _logger.LogError(ex, "HID receive error");
        Disconnect();
      }
    }
  }
}
