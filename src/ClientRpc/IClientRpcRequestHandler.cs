/*
 * Each subsystem handler exposes a Delegates dictionary from action name to
 * ClientRpcRequestDelegate; a delegate receives the connection to answer on and the request
 * packet, and IClientRpcRequestHandler takes the same pair.
 */
using Com.Lego.Flipper.Windows.Rpc;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Com.Lego.Flipper.Windows.ClientRpc
{
    internal delegate Task ClientRpcRequestDelegate(IClientRpcConnection connection, IJsonRpcPacket req);

    internal interface IClientRpcRequestHandler
    {
        Task HandleRequestAsync(IClientRpcConnection connection, IJsonRpcPacket req);
    }

    internal interface IClientRpcSubsystemRequestHandler
    {
        Dictionary<string, ClientRpcRequestDelegate> Delegates { get; }
    }
}
