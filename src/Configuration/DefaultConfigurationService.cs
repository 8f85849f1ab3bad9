/*
 * Builds the configuration objects the rest of the app reads: a remote endpoint configuration,
 * fetched once per language and cached, combined with user settings and content addresses. The
 * endpoint JSON comes from a URL built from the app id, platform, entry-assembly version and
 * language. If the download fails, the copy stored by the endpoint serializer is read instead, and
 * if nothing parses a built-in fallback is returned. Any JSON that parses, whether downloaded or
 * stored, is saved back through the serializer for later runs. The result stays in
 * _endpointConfiguration until GetGeneralConfiguration is called with forceRefresh, and both
 * public builders wrap that same cached object.
 */
using System;
using System.Reflection;
using System.Threading.Tasks;
using Com.Lego.Flipper.Windows.Configuration.Types;
using Com.Lego.Flipper.Windows.Util;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;

namespace Com.Lego.Flipper.Windows.Configuration
{
    internal class DefaultConfigurationService : IConfigurationService
    {
        private readonly ILogger _logger;
        private readonly ISettingsService _settingsService;
        private readonly IHttpHelper _httpHelper;
        private readonly IEndpointConfigurationSerializer _epSerializer;
        private readonly AppConfiguration _appCfg;

        /// <summary>
        /// Cached result of the first lookup; null means the next GetEndpointConfiguration call
        /// fetches again. Only GetGeneralConfiguration with forceRefresh clears it.
        /// </summary>
        private EndpointConfiguration? _endpointConfiguration;

        public DefaultConfigurationService(
            ILogger<DefaultConfigurationService> logger,
            ISettingsService settingsService,
            IHttpHelper httpHelper,
            IEndpointConfigurationSerializer epSerializer,
            AppConfiguration appCfg)
        {
            _logger = logger;
            _settingsService = settingsService;
            _httpHelper = httpHelper;
            _epSerializer = epSerializer;
            _appCfg = appCfg;
        }

        private string GetVersion()
        {
            var version = Assembly.GetEntryAssembly()!.GetName().Version;
            return $"{version.Major}.{version.Minor}.{version.Build}";
        }

        private string GetEndpointConfigurationUrl(string lang)
        {
            // The app id is lower-cased before it becomes a path segment, so ids "ABC" and "abc"
            // request the same configuration.
            var appId = _appCfg.AppId.ToLower();
            var platform = AppMode.Platform;
            var appVersion = GetVersion();
            return $"https://config.api.example/v1/{appId}/{platform}/{appVersion}/{lang}";
        }

        private async Task<string?> DownloadEndpointConfiguration(string lang)
        {
            try
            {
                var configUrl = GetEndpointConfigurationUrl(lang);
                _logger.LogInformation("Downloading EP cfg from " + configUrl);
                
                // The 10 is passed to the helper unchanged. Any exception, including one from
                // building the URL, becomes a logged warning and a null result, which makes the
                // caller try the stored copy.
                return await _httpHelper.DownloadFile(configUrl, 10);
            }
            catch (Exception e)
            {
                _logger.LogWarning(e, "Failed to download EP config");
                return null;
            }
        }

        /// <summary>
        /// Used when neither the download nor the stored copy parses. Killswitch is 0 and
        /// Killswitchtext is filled, so readers of those fields get values; Globals stays null.
        /// </summary>
        private EndpointConfiguration GetFallbackEndpointConfiguration()
        {
            return new EndpointConfiguration
            {
                Defaults = new Defaults
                {
                    AppId = "",
                    Locale = "en-US",
                    Platform = "windows",
                    Version = "1.0.0"
                },
                AppSpecifics = new AppSpecifics
                {
                    Killswitch = 0,
                    Killswitchtext = "This app is no longer being maintained by The LEGO Group. Please delete it from your device."
                }
            };
        }

        private async Task<EndpointConfiguration> GetEndpointConfiguration(string lang)
        {
            var json = await DownloadEndpointConfiguration(lang);

            // A null download falls back to the file saved for this language. The serializer
            // returns null when no such file exists or reading fails, and that leads straight to
            // the fallback.
            if (json == null)
            {
                json = await _epSerializer.Load(lang);
            }

            if (json != null)
            {
                try
                {
                    // Saving comes after a successful parse, so only JSON that deserialized is
                    // stored. A downloaded response replaces the stored copy for this language,
                    // and a reloaded copy is written back unchanged.
                    var retval = JsonConvert.DeserializeObject<EndpointConfiguration>(json);
                    await _epSerializer.Save(lang, json);
                    return retval;
                }
                catch (Exception e)
                {
                    // A parse failure skips the save, so the stored copy is kept. Control then
                    // goes to the built-in fallback without trying the stored copy.
                    _logger.LogWarning(e, "Failed to deserialize ep cfg");
                }
            }

            return GetFallbackEndpointConfiguration();
        }

        public async Task<EndpointConfiguration> GetEndpointConfiguration()
        {
            // The language is read only when nothing is cached, so a changed language setting has
            // no effect here until a forced refresh clears the cache.
            if (_endpointConfiguration == null)
            {
                var lang = _settingsService.GetUserSetting(UserSettingsKey.Language, "en-US");
                _endpointConfiguration = await GetEndpointConfiguration(lang);
            }

            // Checks through the Appspecifics getter because AppSpecifics has no getter. A
            // document without an app-specifics section gets an empty AppSpecifics, so callers can
            // read its fields without a null check.
            if (_endpointConfiguration.Appspecifics == null)
            {
                _endpointConfiguration.AppSpecifics = new AppSpecifics();
            }

            return _endpointConfiguration;
        }

        private string GetCdnUrl(string extraUrl = "")
        {
            // Live content is used in production, or in alpha when the user has
            // UseLiveContentInAlpha set; every other case uses the QA URL.
            var cdnUrl = _settingsService.IsProd() ||
                         (_settingsService.GetUserSetting(UserSettingsKey.UseLiveContentInAlpha, false) &&
                          _settingsService.IsAlpha())
                ? _appCfg.Content.Url.Prod
                : _appCfg.Content.Url.Qa;

            // Exactly one slash joins the two parts: base "root" with extra "/a.json" gives
            // "root/a.json". Only one leading slash is removed from extraUrl.
            if (!cdnUrl.EndsWith("/"))
            {
                cdnUrl += "/";
            }

            if (extraUrl.StartsWith("/"))
            {
                extraUrl = extraUrl.Substring(1);
            }

            return cdnUrl + extraUrl;
        }


        public async Task<GeneralConfiguration> GetGeneralConfiguration(bool forceRefresh)
        {
            // Clearing the cache makes the next lookup download again, which also picks up a
            // changed language setting.
            if (forceRefresh)
            {
                _endpointConfiguration = null;
            }

            // Read separately from the fetch, so Currentlanguage reflects the current setting even
            // when the cached configuration was fetched for an earlier language.
            var currentLang = _settingsService.GetUserSetting<string>(UserSettingsKey.Language, "en-US");
            var configuration = await GetEndpointConfiguration();

            var flipperConfig = new GeneralConfiguration
            {
                Configuration = configuration,
                Currentlanguage = currentLang,
                UserSettings = _settingsService.GetCurrentSettings(),
                Content = new ConfigurationContent
                {
                    CdnUrl = GetCdnUrl(""),
                    Channel = _settingsService.GetCurrentUpdateChannel()
                },
                SupportedLanguages = _settingsService.GetSupportedLanguages(),
                IsProd = _settingsService.IsProd(),
                SupportsReleaseChannels = true
            };

            return flipperConfig;
        }

        public async Task<InjectConfiguration> GetInjectConfiguration()
        {
            // Uses the same cache, so this never triggers a download once one lookup has
            // completed.
            var configuration = await GetEndpointConfiguration();

            // The production flag decides which content stack environment InjectConfiguration
            // copies into its Content.
            return new InjectConfiguration(
                _appCfg,
                configuration,
                _settingsService.IsProd()
            );
        }
    }
}
