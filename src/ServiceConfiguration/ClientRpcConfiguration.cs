/*
 * Registers the client RPC services in the dependency container and adds middleware that turns
 * WebSocket requests into RPC connections. AddClientRpcApi has to run during service setup so that
 * UseClientRpcApi can resolve the connection factory, connection manager and hub connection
 * service when the pipeline is built. The manager tracks each accepted socket's connection while
 * it runs, and all hubs are disconnected once the last one ends.
 */
using System;
using System.Linq;
using Com.Lego.Flipper.Windows.ClientRpc;
using Com.Lego.Flipper.Windows.ClientRpcHandlers;
using Com.Lego.Flipper.Windows.Hub;
using Com.Lego.Flipper.Windows.Rpc;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace Com.Lego.Flipper.Windows.ServiceConfiguration
{
    internal static class ClientRpcConfiguration
    {
        public static IServiceCollection AddClientRpcApi(this IServiceCollection services, bool useDetailedLogging, bool isEv3)
        {
            // With detailed logging off, the no-op inspector is used. With it on, the EV3 flag
            // picks the inspector: isEv3 false gives MicroJsonRpcPacketInspector.
            var packetInspector = typeof(NopJsonRpcPacketInspector);

            if (useDetailedLogging)
            {
                packetInspector = isEv3
                    ? typeof(Ev3RpcPacketInspector)
                    : typeof(MicroJsonRpcPacketInspector);
            }

            services
                .AddSingleton<IClientRpcConnectionFactory, DefaultClientRpcConnectionFactory>()
                .AddSingleton<IJsonRpcPacketFactory, SimpleJsonRpcPacketFactory>()
                .AddSingleton<IFlipperJsonRpcPacketSerializer>(sp => new FlipperJsonRpcPacketSerializer(
                    sp.GetService<ILoggerFactory>().CreateLogger<FlipperJsonRpcPacketSerializer>(),
                    sp.GetService<IJsonRpcPacketFactory>(),
                    new JsonRpc20PacketSerializer()))
                .AddSingleton<IJsonRpcMicroPacketSerializer, JsonRpcMicroPacketSerializer>()
                .AddSingleton<IOptions<ClientRpcHubRequestHandler.Options>>(sp => Options.Create(new ClientRpcHubRequestHandler.Options
                {
                    IsEv3 = isEv3
                }))
                .AddSingleton(typeof(IJsonRpcPacketInspector), packetInspector)
                .AddSingleton<IClientRpcConnectionManager, DefaultClientRpcConnectionManager>()
                .AddSingleton<IClientRpcRequestHandler, DefaultClientRpcRequestHandler>();

            // Every class in this interface's assembly that implements it is registered as a
            // singleton under the interface, so all of them resolve together as an enumerable.
            var iface = typeof(IClientRpcSubsystemRequestHandler);
            iface.Assembly.GetTypes()
                .Where(t => t.IsClass && iface.IsAssignableFrom(t))
                .ToList()
                .ForEach(t => services.AddSingleton(iface, t));

            return services;
        }

        public static IApplicationBuilder UseClientRpcApi(this IApplicationBuilder app)
        {
            var services = app.ApplicationServices;
            var factory = services.GetService<IClientRpcConnectionFactory>();
            var connectionMgr = services.GetService<IClientRpcConnectionManager>();
            var hubservice = services.GetService<IHubConnectionService>();

            app.Use(async (context, next) =>
            {
                // The null check covers a request with no WebSocket feature, which goes on to the
                // next middleware.
                if (context.WebSockets?.IsWebSocketRequest ?? false)
                {
                    var ws = await context.WebSockets.AcceptWebSocketAsync();
                    var connection = factory.CreateConnection(ws);

                    connectionMgr.AddConnection(connection);

                    // Awaiting Run holds this request open for the connection's whole lifetime.
                    await connection.Run();

                    // Removing before the count check leaves the ending connection out of the
                    // count.
                    connectionMgr.RemoveConnection(connection);

                    if (connectionMgr.Count == 0)
                    {
                        hubservice.DisconnectFromAllHubs();
                    }
                }
                else
                {
                    await next();
                }
            });

            return app;
        }
    }
}
