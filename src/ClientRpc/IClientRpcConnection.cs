/*
 * Defines one client RPC connection: Run drives it, and handlers answer through it, either
 * replying to a request packet with a result or an error message, or sending a notification by
 * method name that needs no request; calling SendResponseAsync with no params gives an empty
 * reply.
 */
using System.Collections.Concurrent;
using System.Threading.Tasks;
using Com.Lego.Flipper.Windows.Rpc;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Net.WebSockets;
using Serilog;
using Microsoft.Extensions.DependencyInjection;
using Com.Lego.Flipper.Windows.Configuration;
using Microsoft.Extensions.Options;
using System.Collections.Immutable;
using NanoidDotNet;

namespace Com.Lego.Flipper.Windows.ClientRpc
{
    public interface IClientRpcConnection {
        Task Run();
        Task SendResponseAsync(IJsonRpcPacket request, params JToken[] parms);
        Task SendNotificationAsync(string method, params JToken[] parms);
        Task SendErrorAsync(IJsonRpcPacket request, string message, params JToken[] parms);
    }
}
