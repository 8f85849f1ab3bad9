/*
 * Tracks live connections in a concurrent dictionary used as a set (the byte values are ignored),
 * so adding, removing and broadcasting can happen from different tasks; adding the same connection
 * twice keeps one entry.
 */
using System.Collections.Concurrent;
using System.Linq;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;

namespace Com.Lego.Flipper.Windows.ClientRpc
{
    class DefaultClientRpcConnectionManager : IClientRpcConnectionManager
    {
        private ConcurrentDictionary<IClientRpcConnection, byte> _connections = new ConcurrentDictionary<IClientRpcConnection, byte>();
        public int Count => _connections.Count;

        public void AddConnection(IClientRpcConnection connection)
        {
            _connections.TryAdd(connection, 0);
        }

        public void RemoveConnection(IClientRpcConnection connection)
        {
            _connections.TryRemove(connection, out var _);
        }

        /// <summary>
        /// Sends the same notification to every connection present when Keys is read and completes
        /// when all sends finish; if any send faults, the returned task faults.
        /// </summary>
        public Task BroadcastAsync(string method, params JToken[] parms)
        {
            var tasks = _connections.Keys.Select(c => c.SendNotificationAsync(method, parms)).ToList();
            return Task.WhenAll(tasks);
        }
    }
}
