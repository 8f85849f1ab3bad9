/*
 * Registers the settings, configuration and endpoint-configuration services as singletons, with
 * their options built from the path helper and the app configuration. UseConfigurationService then
 * subscribes an adapter to settings changes. When the user's language setting changes, the adapter
 * fetches the general configuration again and broadcasts it to connected clients over client RPC.
 * AddConfigurationService must run before UseConfigurationService, because the latter resolves the
 * settings service and the adapter that it registers.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using Com.Lego.Flipper.Windows.ClientRpc;
using Com.Lego.Flipper.Windows.Configuration;
using Com.Lego.Flipper.Windows.Configuration.Types;
using Com.Lego.Flipper.Windows.Util;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;
using Newtonsoft.Json.Linq;

namespace Com.Lego.Flipper.Windows.ServiceConfiguration
{
    internal static class ConfigurationServiceConfiguration
    {
        public static IServiceCollection AddConfigurationService(this IServiceCollection services, bool isProduction)
        {
            // Every registration here is a singleton, so each service and each options object is
            // built once per provider and then shared by all consumers.
            return services.AddSingleton<IConfigurationService, DefaultConfigurationService>()
                .AddSingleton<ISettingsService, DefaultSettingsService>()
                .AddSingleton<ISettingsSerializer, JsonSettingsSerializer>()
                .AddSingleton<IEndpointConfigurationSerializer, DefaultEndpointConfigurationSerializer>()
                .AddSingleton(sp =>
                {
                    var pathHelper = sp.GetService<IPathHelper>();
                    // The serializer gets two files under UserDataPath: settings.json as the
                    // current path and config.json as the legacy path.
                    return Options.Create(new JsonSettingsSerializer.Options()
                    {
                        Path = Path.Combine(pathHelper.UserDataPath, "settings.json"),
                        LegacyPath = Path.Combine(pathHelper.UserDataPath, "config.json"),
                    });
                })
                .AddSingleton(sp =>
                {
                    var appConfiguration = sp.GetService<AppConfiguration>();
                    // IsDev is the inverse of the isProduction argument, which the lambda captures
                    // when AddConfigurationService is called.
                    return Options.Create(new DefaultSettingsService.Options()
                    {
                        AppId = appConfiguration.AppId,
                        AvailableLanguages = appConfiguration.AvailableLanguages.ToArray(),
                        FallbackLanguage = appConfiguration.DefaultLanguage,
                        IsDev = !isProduction,
                    });
                })
                .AddSingleton(sp =>
                {
                    var pathHelper = sp.GetService<IPathHelper>();
                    // Endpoint configurations live under an "epcfgs" folder inside UserDataPath.
                    return Options.Create(new DefaultEndpointConfigurationSerializer.Options()
                    {
                        BasePath = Path.Combine(pathHelper.UserDataPath, "epcfgs"),
                    });
                })
                .AddSingleton<NotifyWebOnSettingsChangedAdapter>();
        }

        public static IApplicationBuilder UseConfigurationService(this IApplicationBuilder app)
        {
            var settingsService = app.ApplicationServices.GetService<ISettingsService>();
            // The adapter is registered under its concrete type, so it is resolved by that type
            // rather than through ISettingsObserver.
            var observer = app.ApplicationServices.GetService<NotifyWebOnSettingsChangedAdapter>();
            settingsService.AddObserver(observer);
            return app;
        }

        private class NotifyWebOnSettingsChangedAdapter : ISettingsObserver
        {
            private readonly IConfigurationService _configurationService;
            private readonly IClientRpcConnectionManager _clientRpcConnectionManager;
            private readonly ISettingsService _settingsService;
            private readonly IJsonHelper _jsonHelper;

            /// <summary>
            /// Holds the last language seen, so a broadcast happens only when the language actually
            /// differs from it.
            /// </summary>
            private string _currentLanguage;

            public NotifyWebOnSettingsChangedAdapter(IConfigurationService configurationService,
                IClientRpcConnectionManager clientRpcConnectionManager, ISettingsService settingsService,
                IJsonHelper jsonHelper)
            {
                _configurationService = configurationService;
                _clientRpcConnectionManager = clientRpcConnectionManager;
                _settingsService = settingsService;
                _jsonHelper = jsonHelper;

                // The field is seeded at construction, so the first SettingsChanged call
                // broadcasts only if the language changed after this point; an unset language
                // reads as "en-US".
                _currentLanguage = settingsService.GetUserSetting(UserSettingsKey.Language, "en-US");
            }

            public void SettingsChanged()
            {
                var language = _settingsService.GetUserSetting(UserSettingsKey.Language, "en-US");
                // Settings changes that leave the language unchanged are ignored here.
                if (language != _currentLanguage)
                {
                    // The field is updated before the background task starts, so a repeated event
                    // carrying the same language does not start a second broadcast.
                    _currentLanguage = language;

                    // The work runs fire-and-forget: SettingsChanged returns at once, and the
                    // caller never sees the task's result or any exception from it.
                    Task.Run(async () =>
                    {
                        var config = await _configurationService.GetGeneralConfiguration(forceRefresh: true);
                        // The config is serialized with the helper and parsed back into a JObject,
                        // so the broadcast payload is a JSON object rather than a raw string.
                        var payload = JObject.Parse(_jsonHelper.Serialize(config, true, true));
                        await _clientRpcConnectionManager.BroadcastAsync(ClientRpcApiNotification.ConfigurationChanged, payload);
                    });
                }
            }
        }
    }
}
