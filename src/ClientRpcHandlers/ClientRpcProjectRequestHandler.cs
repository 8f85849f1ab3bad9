/*
 * Serves the project actions of the client RPC API by routing six ClientRpcApiAction names to
 * methods that call IProjectService for storage work and IUIService for file dialogs. Move,
 * save-as and delete read projectId from the first object in the JArray payload and send "No
 * project id" as an error when it is absent. Blocking service calls run under Task.Run.
 * ProjectMove and ProjectShowOpenDialog reply before showing their dialog, so the client's request
 * finishes at once. The dialog's result then goes a separate way: a ProjectMoved notification, or
 * HandleFilesDropped.
 */
using Com.Lego.Flipper.Windows.ClientRpc;
using Com.Lego.Flipper.Windows.Content;
using Com.Lego.Flipper.Windows.Projects;
using Com.Lego.Flipper.Windows.Rpc;
using Com.Lego.Flipper.Windows.UI;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace Com.Lego.Flipper.Windows.ClientRpcHandlers
{
    internal class ClientRpcProjectRequestHandler : IClientRpcSubsystemRequestHandler
    {
        private readonly ILogger _logger;
        private readonly IProjectService _projectService;
        private readonly IUIService _uiService;

        public Dictionary<string, ClientRpcRequestDelegate> Delegates { get; }

        public ClientRpcProjectRequestHandler(
            ILogger<ClientRpcProjectRequestHandler> logger,
            IProjectService projectService,
            IUIService uiService)
        {
            _logger = logger;
            _projectService = projectService;
            _uiService = uiService;

            Delegates = new Dictionary<string, ClientRpcRequestDelegate>()
            {
                {ClientRpcApiAction.ProjectsRequestInitialProjects, InitialProjects },
                {ClientRpcApiAction.ProjectsRequestAll, ProjectList},
                {ClientRpcApiAction.ProjectsMove, ProjectMove},
                {ClientRpcApiAction.ProjectsSaveAs, ProjectSaveAs},
                {ClientRpcApiAction.ProjectsDelete, ProjectDelete},
                {ClientRpcApiAction.ProjectsShowOpenDialog, ProjectShowOpenDialog},
            };
        }

        private Task InitialProjects(IClientRpcConnection connection, IJsonRpcPacket req)
        {
            // A null InitialProjects list is sent as an empty array.
            var paths = _projectService.InitialProjects ?? new List<string>();
            return connection.SendResponseAsync(req, new JArray(paths));
        }


        private async Task ProjectList(IClientRpcConnection connection, IJsonRpcPacket req)
        {
            // Only these five fields of each project are copied, so other members of the list
            // items never reach the client; both the listing and the serializing run on the thread
            // pool.
            var list = await Task.Run(() => _projectService.GetProjectList()
                .Select(x => new
                {
                    x.Created,
                    x.Id,
                    x.LastSaved,
                    x.Name,
                    x.Size,
                })
                .ToList()
                .Select(x => JObject.FromObject(x))
                .ToList());

            await connection.SendResponseAsync(req, new JArray(list));
        }

        private async Task ProjectMove(IClientRpcConnection connection, IJsonRpcPacket req)
        {
            var payload = req.Payload as JArray;
            // The chain yields null when the first element is not an object or has no projectId
            // property, and that leads to the error branch.
            var projId = (payload[0] as JObject)?.Property("projectId")?.Value?.ToString();

            if(projId != null)
            {
                // Success here only means the request was accepted; if the dialog returns a null
                // directory, nothing else is sent.
                await connection.SendResponseAsync(req, JObject.FromObject(new {success = true}));

                // The dialog opens in the folder that holds the project's current physical file.
                var oldDir = Path.GetDirectoryName(_projectService.GetPhysicalPath(projId));
                var newdir = await this._uiService.ShowMoveToDialogAsync(oldDir);

                if (newdir != null)
                {
                    await Task.Run(() => _projectService.MoveTo(projId, newdir));
                    await connection.SendNotificationAsync(ClientRpcApiNotification.ProjectMoved);
                }
            }
            else
            {
                await connection.SendErrorAsync(req, "No project id");
            }
        }

        private async Task ProjectSaveAs(IClientRpcConnection connection, IJsonRpcPacket req)
        {
            var payload = req.Payload as JArray;
            var projId = (payload[0] as JObject)?.Property("projectId")?.Value?.ToString();

            if (projId != null)
            {
                var defaultName = this._projectService.GetPhysicalPath(projId);
                // The dialog starts from the project's physical path, and the path it returns is
                // the whole reply; nothing is saved in this method.
                var newPath = await _uiService.ShowSaveAsDialogAsync(defaultName);
                await connection.SendResponseAsync(req, new JValue(newPath));
            }
            else
            {
                await connection.SendErrorAsync(req, "No project id");
            }
        }

        private async Task ProjectDelete(IClientRpcConnection connection, IJsonRpcPacket req)
        {
            var payload = req.Payload as JArray;
            var projId = (payload[0] as JObject)?.Property("projectId")?.Value?.ToString();

            if (projId != null)
            {
                // The delete finishes before the success reply is sent.
                await Task.Run(() => _projectService.Delete(projId));
                await connection.SendResponseAsync(req, JObject.FromObject(new { success = true }));
            }
            else
            {
                await connection.SendErrorAsync(req, "No project id");
            }
        }

        private async Task ProjectShowOpenDialog(IClientRpcConnection connection, IJsonRpcPacket req)
        {
            // The empty reply goes first; paths picked in the open dialog go to
            // HandleFilesDropped, and a null result does nothing.
            await connection.SendResponseAsync(req);

            var paths = await this._uiService.ShowOpenDialogAsync();
            if(paths!= null)
            {
                _projectService.HandleFilesDropped(paths);
            }
        }
    }
}
