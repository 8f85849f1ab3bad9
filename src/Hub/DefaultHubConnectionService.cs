/*
 * Keeps a table of live hub connections keyed by device id and relays their traffic and lifecycle
 * to observers. ConnectToHubAsync pauses scanning, gets a connection from the factory and waits up
 * to 15 seconds for it. A successful connection is kept only if the table is still empty at that
 * point; otherwise it is closed and reported as failed. The loop begun by Start removes
 * connections that report disconnected, notifies observers, and lets scanning resume once nothing
 * is connected or connecting. Hub messages reach observers only while the sender's id is in the
 * table.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Com.Lego.Flipper.Windows.Util;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace Com.Lego.Flipper.Windows.Hub
{
  internal class DefaultHubConnectionService : IHubConnectionService
  {
    private readonly ILogger _logger;
    private readonly IObserverableHelper<IHubConnectionServiceObserver> _observers;
    private readonly IHubConnectionFactory _connectionFactory;
    private readonly IHubScannerService _scannerService;
    private readonly ConcurrentDictionary<string, HubActiveConnection> _activeConnections =
          new ConcurrentDictionary<string, HubActiveConnection> ();

    private readonly StateHelper<State> _state;
    // Connect attempts under way; scanning stays paused while there is one.
    private int _connecting;

    private enum State
    {
      Disconnected,
      Idle,
      Connecting,
      Connected,
    }

    public DefaultHubConnectionService (ILogger<DefaultHubConnectionService> logger,
                                        IHubConnectionFactory connectionFactory,
                                        IObserverableHelperFactory observerableHelperFactory,
                                        IHubScannerService scannerService)
    {
      _logger = logger;
      _connectionFactory = connectionFactory;
      _scannerService = scannerService;
      _observers = observerableHelperFactory.Create<DefaultHubConnectionService, IHubConnectionServiceObserver> ();
      _state = new StateHelper<State> (logger, State.Disconnected, () => "DefaultHubConnectionService");
    }

    /// <summary>
    /// Copies into an array, so callers get a snapshot that later changes to the table do not
    /// affect.
    /// </summary>
    public IEnumerable<HubDeviceInfo> ActiveConnections => _activeConnections.Values.Select ( c => c.Info).ToArray ();

    public void Start ()
    {
      // Once a second, drops connections that report disconnected, notifies observers, then pauses
      // scanning only if a connection remains or one is being made. The loop has no exit condition.
      Task.Run ( async () => {
        while (true)
        {
          // Collecting into a list first means the removals below do not run during the Where
          // enumeration.
          var disconnected = _activeConnections.Values.Where (c => c.IsDisconnected).ToList ();
          foreach (var c in disconnected)
          {
            _activeConnections.TryRemove (c.Info.id, out _);
            _observers?.Notify (o => o.OnDeviceDisconnectedAsync (c.Info));
          }

          // Scanning resumes only when the table is empty and no connect attempt is counted; for
          // example, one pending attempt with an empty table keeps it paused.
          _scannerService.IsPaused = _activeConnections.Any () || _connecting > 0;
          await Task.Delay (1000);
        }
      }).ConfigureAwait (false);
    }

    public async Task<bool> ConnectToHubAsync (HubDeviceInfo deviceInfo)
    {
      _logger.LogInformation ("Connect to " + deviceInfo.id + " - " + deviceInfo.name);
      _scannerService.IsPaused = true;

      // This check only logs; the attempt still goes ahead, and the existing connection decides
      // the outcome after the connect finishes.
      if (_activeConnections.Any ())
      {
        _logger.LogInformation ("Already connected - skipping");
      }

      var conn = _connectionFactory.CreateConnection (deviceInfo);

      var activeConnection = new HubActiveConnection (_logger, deviceInfo, conn, HandleMessageFromHub) ;
      // While the counter is raised, the background loop will not unpause scanning during the
      // 15-second wait.
      Interlocked.Increment (ref _connecting);
      var connected = await activeConnection.ConnectAsync (TimeSpan.FromSeconds (15));
      Interlocked.Decrement (ref _connecting);
      if (connected)
      {
        // Checked again because another connect may have succeeded during the wait; the newer
        // connection is then closed and reported as failed.
        if (_activeConnections.Any ())
        {
          activeConnection.Disconnect ();
        }
        else
        {
          _activeConnections.TryAdd (deviceInfo.id, activeConnection);
          _observers?.Notify (o => o.OnDeviceConnectedAsync (deviceInfo));
          return true;
        }
      }

      // Reached both when the connect fails and when a successful connection was dropped above.
      _observers?.Notify (o => o.OnDeviceConnectFailedAsync (deviceInfo));
      return false;
    }

    public void DisconnectFromHub(string deviceId)
    {
      _logger.LogInformation ("Disconnect from " + deviceId);
      if (_activeConnections.TryGetValue (deviceId, out var a))
      {
        // Only marks the connection closed; the background loop removes it from the table and
        // notifies observers within about a second.
        a.Disconnect ();
      }
      else
      {
        _logger.LogWarning ("Trying to disconnect unknown device " + deviceId);
      }
    }

    public void DisconnectFromAllHubs()
    {
      // Iterates a copy of the keys, since entries can be removed by the background loop at the
      // same time.
      _activeConnections.Keys.ToList ().ForEach ( k => DisconnectFromHub (k));
    }

    private Task HandleMessageFromHub(string deviceId, byte[] data)
    {
      // Messages arriving before the connection is added, or after it is removed, are dropped.
      if (_activeConnections.TryGetValue (deviceId, out var _))
      {
        _observers.Notify (s => s.OnMessageReceivedAsync (deviceId, data));
      }
      return Task.CompletedTask;
    }

    /// <summary>
    /// An unknown hub id gives a completed result of zero bytes sent rather than an error.
    /// </summary>
    public Task<int> SendMessageToHubAsync(string hubId, byte[] payload) => _activeConnections.TryGetValue (hubId, out var conn) ? conn.SendAsync (payload) : Task.FromResult (0);

    public void AddObserver(IHubConnectionServiceObserver observer) => _observers.Add (observer);
  }
}
