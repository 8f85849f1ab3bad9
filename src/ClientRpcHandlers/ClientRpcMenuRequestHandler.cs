/*
 * Answers the two menu actions by switching the file save menu items on or off through IUIService,
 * then replying with an empty response.
 */
using Com.Lego.Flipper.Windows.ClientRpc;
using Com.Lego.Flipper.Windows.Content;
using Com.Lego.Flipper.Windows.Rpc;
using Com.Lego.Flipper.Windows.UI;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json.Linq;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Com.Lego.Flipper.Windows.ClientRpcHandlers
{
    internal class ClientRpcMenuRequestHandler : IClientRpcSubsystemRequestHandler
    {
        private readonly ILogger _logger;
        private readonly IUIService _uiService;

        public Dictionary<string, ClientRpcRequestDelegate> Delegates { get; }

        public ClientRpcMenuRequestHandler(
            ILogger<ClientRpcMenuRequestHandler> logger,
            IUIService uiService)
        {
            _logger = logger;
            _uiService = uiService;

            // Both actions share one method; each lambda fixes the enabled flag, true for show and
            // false for hide.
            Delegates = new Dictionary<string, ClientRpcRequestDelegate>()
            {
                {ClientRpcApiAction.MenuShowProjectItems, (conn, req) => SetFileSaveMenuEnabled(conn, req, true) },
                {ClientRpcApiAction.MenuHideProjectItems, (conn, req) => SetFileSaveMenuEnabled(conn, req, false)}
            };
        }

        /// <summary>
        /// The menu change is made before the reply, and the reply carries no parameters, so the
        /// client learns only that the call completed.
        /// </summary>
        private Task SetFileSaveMenuEnabled(IClientRpcConnection connection, IJsonRpcPacket req, bool enabled)
        {
            _uiService.MenuSetFileSaveEnabled(enabled);
            return connection.SendResponseAsync(req);
        }
    }
}
