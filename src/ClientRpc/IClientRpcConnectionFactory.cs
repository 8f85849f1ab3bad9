/*
 * Makes an IClientRpcConnection for an accepted WebSocket.
 */
using Com.Lego.Flipper.Windows.Rpc;
using Newtonsoft.Json.Linq;
using System.Net.WebSockets;

namespace Com.Lego.Flipper.Windows.ClientRpc
{
    internal interface IClientRpcConnectionFactory
    {
        IClientRpcConnection CreateConnection(WebSocket socket);
    }

}
