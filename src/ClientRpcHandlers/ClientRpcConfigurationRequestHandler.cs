/*
 * Serves configuration requests (ping, configuration request, update-availability check and
 * settings save), registering them in Delegates for the dispatcher to find by method name. A
 * configuration request or a settings save leads to a ConfigurationChanged notification holding
 * the general configuration, serialized and reparsed into a JObject. Saving settings first
 * compares one content setting before and after the save and, when it changed and IsAlpha reports
 * true, re-copies prepacked content and tells the client the content was restored. Any exception
 * thrown here reaches the dispatcher, which turns it into an error reply.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Com.Lego.Flipper.Windows.ClientRpc;
using Com.Lego.Flipper.Windows.Configuration;
using Com.Lego.Flipper.Windows.Configuration.Types;
using Com.Lego.Flipper.Windows.Content;
using Com.Lego.Flipper.Windows.Rpc;
using Com.Lego.Flipper.Windows.Util;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json.Linq;

namespace Com.Lego.Flipper.Windows.ClientRpcHandlers
{
    class ClientRpcConfigurationRequestHandler : IClientRpcSubsystemRequestHandler
    {
        private readonly ILogger _logger;
        private readonly IConfigurationService _configurationService;
        private readonly IJsonHelper _jsonHelper;
        private readonly ISettingsService _settingsService;
        private readonly IPrepackedContentSynchronizer _prepackedContent;

        public Dictionary<string, ClientRpcRequestDelegate> Delegates { get; }

        public ClientRpcConfigurationRequestHandler(ILogger<ClientRpcConfigurationRequestHandler> logger, IConfigurationService configurationService, IJsonHelper jsonHelper, ISettingsService settingsService, IPrepackedContentSynchronizer prepackedContent)
        {
            _logger = logger;
            _configurationService = configurationService;
            _jsonHelper = jsonHelper;
            _settingsService = settingsService;
            _prepackedContent = prepackedContent;

            // "/ping" is registered by a literal string rather than a ClientRpcApiAction constant.
            Delegates = new Dictionary<string, ClientRpcRequestDelegate>
            {
                { "/ping", Ping },
                { ClientRpcApiAction.ConfigurationRequest, ConfigurationRequest },
                { ClientRpcApiAction.AppUpdateCheckIfAvailable, CheckIfAvailable },
                { ClientRpcApiAction.SettingsSave, SaveSettings },
            };
        }

        private async Task SendConfigurationChangedNotification(IClientRpcConnection connection)
        {
            var cfg = await _configurationService.GetGeneralConfiguration(false);
            // The configuration is serialized with the JSON helper and parsed back so it can be
            // sent as a JToken argument.
            var cfgobj = JObject.Parse(_jsonHelper.Serialize(cfg, true, true));

            await connection.SendNotificationAsync(ClientRpcApiNotification.ConfigurationChanged, cfgobj);
        }

        private async Task ConfigurationRequest(IClientRpcConnection connection, IJsonRpcPacket req)
        {
            // The empty acknowledgement goes out before the notification, so the client gets the
            // reply first and the configuration after it.
            await connection.SendResponseAsync(req);
            await SendConfigurationChangedNotification(connection);
        }

        private static async Task Ping(IClientRpcConnection connection, IJsonRpcPacket req)
        {
            await connection.SendResponseAsync(req);
        }

        /// <summary>
        /// Only replies with fixed text; no check is made here.
        /// </summary>
        private static async Task CheckIfAvailable(IClientRpcConnection connection, IJsonRpcPacket req)
        {
            await connection.SendResponseAsync(req, new JValue("Checking if available"));
        }

        /// <summary>
        /// Expects an array whose first element has a "settings" object mapping each setting name
        /// to an object with a "value" field; e.g. [{"settings":{"theme":{"value":"dark"}}}] gives
        /// {"theme": "dark"}. Any other shape throws.
        /// </summary>
        private Dictionary<string, object> UnpackSettingsPayload(JToken payload)
        {
            var array = payload as JArray;
            var json = array[0].SelectToken("$.settings") as JObject;
            return json.Properties().ToDictionary(p => p.Name, p => (p.Value as JObject).Value<object>("value"));
        }

        private async Task FlushContent(IClientRpcConnection connection)
        {
            // The copy runs on the thread pool, and ContentRestored is sent only after it
            // finishes.
            await Task.Run(() => _prepackedContent.CopyPrepackedContent(true, true));
            await connection.SendNotificationAsync(ClientRpcApiNotification.ContentRestored);
        }

        private async Task SaveSettings(IClientRpcConnection connection, IJsonRpcPacket req)
        {
            // The old value is read before saving so a change can be detected; an unset value
            // counts as false.
            bool useLiveContentWas = _settingsService.GetUserSetting(UserSettingsKey.UseLiveContentInAlpha, false);
            _settingsService.SetUserSettings(UnpackSettingsPayload(req.Payload));

            if (_settingsService.GetUserSetting(UserSettingsKey.UseLiveContentInAlpha, false) != useLiveContentWas)
            {
                if (_settingsService.IsAlpha())
                {
                    await FlushContent(connection);
                }
            }

            // The notification precedes the empty-array reply.
            await SendConfigurationChangedNotification(connection);
            await connection.SendResponseAsync(req, new JArray());

        }
    }
}
