/*
 * Tracks client connections by add and remove, reports how many are held in Count, and sends a
 * notification through BroadcastAsync, which takes a method name and parameters as
 * SendNotificationAsync does.
 */
using Com.Lego.Flipper.Windows.Rpc;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Serilog;
using System.Collections.Immutable;
using System.Threading.Tasks;

namespace Com.Lego.Flipper.Windows.ClientRpc
{
    public interface IClientRpcConnectionManager
    {
        Task BroadcastAsync(string method, params JToken[] parms);
        void AddConnection(IClientRpcConnection connection);
        void RemoveConnection(IClientRpcConnection connection);
        int Count { get; }
    }
}
