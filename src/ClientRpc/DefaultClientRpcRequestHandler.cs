/*
 * Routes each incoming request to the first subsystem handler whose Delegates map contains the
 * request's method name, in the order the handlers were injected. An exception from a delegate is
 * logged and turned into an error reply carrying the exception message, and an unknown method gets
 * a "Not implemented" error reply. At construction it compares the action names declared on
 * ClientRpcApiAction with those the handlers register and logs any that none covers.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Com.Lego.Flipper.Windows.Rpc;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json.Linq;

namespace Com.Lego.Flipper.Windows.ClientRpc
{
    internal class DefaultClientRpcRequestHandler : IClientRpcRequestHandler
    {
        private readonly ILogger _logger;
        private readonly List<IClientRpcSubsystemRequestHandler> _handlers;

        public DefaultClientRpcRequestHandler(ILogger<DefaultClientRpcRequestHandler> logger, IEnumerable<IClientRpcSubsystemRequestHandler> handlers)
        {
            _logger = logger;
            _handlers = handlers.ToList();
            ValidateApiActionConfiguration();
        }

        private void ValidateApiActionConfiguration()
        {
            // Reads the values of ClientRpcApiAction's public fields by reflection, as strings, to
            // get the full list of declared action names.
            var apiActionFields = typeof(ClientRpcApiAction).GetFields().Select(f => f.GetValue(null)?.ToString()).ToList();
            var observedApiActions = _handlers.SelectMany(h => h.Delegates.Keys).ToList();
            var unhandledObservedActions = apiActionFields.Except(observedApiActions).ToList();

            // Missing actions are only logged at Debug level; startup goes on and such requests
            // get "Not implemented" when they arrive.
            if (unhandledObservedActions.Any())
                _logger.LogDebug("Missing RPC Actions: " + string.Join(", ", unhandledObservedActions));
        }

        private ClientRpcRequestDelegate GetDelegate(string method)
        {
            // If two handlers register the same method, the earlier one in _handlers wins;
            // handlers without the key yield null and are skipped.
            return _handlers.Select(h => h.Delegates.GetValueOrDefault(method)).Where(d => d != null).FirstOrDefault();
        }

        public async Task HandleRequestAsync(IClientRpcConnection connection, IJsonRpcPacket req)
        {
            var handlerDelegate = GetDelegate(req.Method);
            if (handlerDelegate != null)
            {
                try
                {
                    await handlerDelegate(connection, req);
                }
                catch (System.Exception e)
                {
                    _logger.LogError(e, "RPI call failed: " + req.Method);
                    await connection.SendErrorAsync(req, e.Message);
                }
            }
            else
            {
                _logger.LogWarning("Unhandled request: " + req.Method);
                await connection.SendErrorAsync(req, "Not implemented");
            }
        }
    }
}
