/*
 * Maps content actions onto IContentService calls. Most handlers read the first element of the
 * payload array into a ResourceDesc, pass the fields that action needs to the content service, and
 * send the reply only after that call completes. Restore and delete also send a notification to
 * the requesting connection before their reply. A payload that is not an array, or an exception
 * from the service, propagates to the dispatcher, which sends an error reply instead.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Com.Lego.Flipper.Windows.ClientRpc;
using Com.Lego.Flipper.Windows.Content;
using Com.Lego.Flipper.Windows.Rpc;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json.Linq;

namespace Com.Lego.Flipper.Windows.ClientRpcHandlers
{
    class ClientRpcContentRequestHandler : IClientRpcSubsystemRequestHandler
    {
        private readonly ILogger _logger;
        private readonly IContentService _contentService;

        public Dictionary<string, ClientRpcRequestDelegate> Delegates { get; }

        /// <summary>
        /// Properties are matched by name to the keys of the payload object; keys that are absent
        /// stay null.
        /// </summary>
        private class ResourceDesc
        {
            public string tmpId { get; set; }
            public string remoteUrl { get; set; }
            public string localPath { get; set; }
            public string resource { get; set; }
        }

        public ClientRpcContentRequestHandler(ILogger<ClientRpcContentRequestHandler> logger, IContentService contentService)
        {
            _logger = logger;
            _contentService = contentService;

            Delegates = new Dictionary<string, ClientRpcRequestDelegate>
            {
                { ClientRpcApiAction.ContentCancelDownloadResources, CancelDownloadResource },
                { ClientRpcApiAction.ContentCleanTemp, CleanTmp },
                { ClientRpcApiAction.ContentConfirmDownloadResource, ConfirmDownloadResource },
                { ClientRpcApiAction.ContentDeleteResource, DeleteResource },
                { ClientRpcApiAction.ContentDownloadResource, DownloadResource },
                { ClientRpcApiAction.ContentOpenExternalLink, OpenExternalLink },
                { ClientRpcApiAction.ContentWriteResource, WriteResource },
                { ClientRpcApiAction.ContentWriteTmpResource, WriteTmpResource },
                { ClientRpcApiAction.ContentDeleteContent, DeleteContent },
                { ClientRpcApiAction.ContentRestoreContent, RestoreContent },
            };
        }

        private async Task DownloadResource(IClientRpcConnection connection, IJsonRpcPacket req)
        {
            var r = (req.Payload as JArray)[0].ToObject<ResourceDesc>();
            // The same tmpId is what the cancel, confirm and clean-temp actions pass on, so it
            // links those calls to this download.
            await _contentService.DownloadResource(r.tmpId, r.localPath, r.remoteUrl);
            await connection.SendResponseAsync(req);
        }

        private async Task CancelDownloadResource(IClientRpcConnection connection, IJsonRpcPacket req)
        {
            var r = (req.Payload as JArray)[0].ToObject<ResourceDesc>();
            await _contentService.CancelDownloadResource(r.tmpId);
            // The reply carries fixed text rather than a result from the service.
            await connection.SendResponseAsync(req, new JValue("Download cancelled"));
        }

        private async Task WriteTmpResource(IClientRpcConnection connection, IJsonRpcPacket req)
        {
            var r = (req.Payload as JArray)[0].ToObject<ResourceDesc>();
            // The temp write takes tmpId, localPath and resource, while WriteResource below uses
            // only localPath and resource.
            await _contentService.WriteTmpResource(r.tmpId, r.localPath, r.resource);
            await connection.SendResponseAsync(req);
        }

        private async Task WriteResource(IClientRpcConnection connection, IJsonRpcPacket req)
        {
            var r = (req.Payload as JArray)[0].ToObject<ResourceDesc>();
            await _contentService.WriteResource(r.localPath, r.resource);
            await connection.SendResponseAsync(req);
        }

        private async Task ConfirmDownloadResource(IClientRpcConnection connection, IJsonRpcPacket req)
        {
            var r = (req.Payload as JArray)[0].ToObject<ResourceDesc>();
            await _contentService.ConfirmDownloadResource(r.tmpId);
            await connection.SendResponseAsync(req);
        }

        private async Task CleanTmp(IClientRpcConnection connection, IJsonRpcPacket req)
        {
            // Only tmpId is used from the deserialized payload.
            var r = (req.Payload as JArray)[0].ToObject<ResourceDesc>();
            await _contentService.CleanTmp(r.tmpId);
            await connection.SendResponseAsync(req);
        }

        private async Task DeleteResource(IClientRpcConnection connection, IJsonRpcPacket req)
        {
            var r = (req.Payload as JArray)[0].ToObject<ResourceDesc>();
            await _contentService.DeleteResource(r.localPath);
            await connection.SendResponseAsync(req);
        }

        private async Task OpenExternalLink(IClientRpcConnection connection, IJsonRpcPacket req)
        {
            // Reads just the "link" string from the first payload element instead of a
            // ResourceDesc.
            var link = (req.Payload as JArray)[0].Value<string>("link");
            await _contentService.OpenExternalLink(link);
            await connection.SendResponseAsync(req, new JValue("Link opened"));
        }

        private async Task RestoreContent(IClientRpcConnection connection, IJsonRpcPacket req)
        {
            await _contentService.RestoreContent();
            // The notification goes out before the reply, so the client learns of the restore
            // before the request completes.
            await connection.SendNotificationAsync(ClientRpcApiNotification.ContentRestored);
            await connection.SendResponseAsync(req, new JValue("Content restored"));
        }

        private async Task DeleteContent(IClientRpcConnection connection, IJsonRpcPacket req)
        {
            await _contentService.DeleteContent();
            // Same order as restore: the ContentDeleted notification first, then the reply text.
            await connection.SendNotificationAsync(ClientRpcApiNotification.ContentDeleted);
            await connection.SendResponseAsync(req, new JValue("Content deleted"));
        }
    }
}
