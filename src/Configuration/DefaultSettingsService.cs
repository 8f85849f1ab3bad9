/*
 * Keeps user settings in a concurrent in-memory dictionary loaded once from an
 * ISettingsSerializer, and writes the whole dictionary back after every change. Each save is
 * followed by a call to every registered observer. Observer exceptions are logged, so one failing
 * observer does not stop the rest. The constructor normalises the stored language to one listed in
 * Options.AvailableLanguages, which itself causes a save. The update channel and the prod and
 * alpha flags come from the assembly's informational version, and the user's UpdateChannel setting
 * can override any channel except "latest".
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using Com.Lego.Flipper.Windows.Configuration.Types;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace Com.Lego.Flipper.Windows.Configuration
{
    internal class DefaultSettingsService : ISettingsService
    {
        public class Options
        {
            public bool IsDev { get; set; }
            public string AppId { get; set; }
            public string FallbackLanguage { get; set; }
            public string[] AvailableLanguages { get; set; }
        }
        
        
        private readonly ILogger _logger;
        private readonly ISettingsSerializer _settingSerializer;
        private readonly Options _opts;
        
        /// <summary>
        /// Keys map to raw values as loaded or set. GetUserSetting converts them on each read
        /// instead of storing typed values.
        /// </summary>
        private readonly ConcurrentDictionary<string, object?> _settingsValues;
        private readonly ConcurrentBag<ISettingsObserver> _observers = new ConcurrentBag<ISettingsObserver>();


        public DefaultSettingsService(ILogger<DefaultSettingsService> logger, IOptions<Options> options, ISettingsSerializer settingSerializer)
        {
            _logger = logger;
            _settingSerializer = settingSerializer;
            _opts = options.Value;
            _settingsValues = new ConcurrentDictionary<string, object?>(_settingSerializer.Load());
            // Runs after the load so the stored language is checked against the available list. A
            // missing or unknown language is replaced by the fallback and written to storage; no
            // observers are registered yet at this point.
            SetUserSetting(UserSettingsKey.Language, GetCurrentLanguage());
        }

        private void Save()
        {
            // The serializer gets a snapshot copy of the dictionary, and observers are notified
            // only after it returns.
            _settingSerializer.Save(_settingsValues.ToDictionary(s => s.Key, s => s.Value));
            NotifyObservers();
        }
        
        private void NotifyObservers()
        {
            foreach (var observer in _observers)
            {
                try
                {
                    observer.SettingsChanged();
                }
                catch (Exception e)
                {
                    _logger.LogError(e, "Error notifying observers");
                }
            }
        }

        public void AddObserver(ISettingsObserver observer)
        {
            _observers.Add(observer);
        }

        public T GetUserSetting<T>(string key, T fallback = default)
        {
            var valueObject = _settingsValues.GetValueOrDefault(key);
            if (valueObject != null)
            {
                try
                {
                    // Conversion uses the invariant culture, so a stored "1.5" read as double
                    // gives 1.5 whatever the system locale. A value that cannot convert, such as
                    // "abc" read as int, logs a warning and returns the fallback, as does a stored
                    // null.
                    return (T)Convert.ChangeType(valueObject, typeof(T), CultureInfo.InvariantCulture);
                }
                catch(Exception e)
                {
                    _logger.LogWarning(e, $"Failed to parse user setting {key}={valueObject} as {typeof(T)}");
                }
            }

            return fallback;
        }

        private void SetUserSettingValue(string key, object? value)
        {
            _settingsValues[key] = value;
        }

        public void SetUserSetting<T>(string key, T value)
        {
            SetUserSettingValue(key, value);
            Save();
        }

        /// <summary>
        /// Applies every entry before a single save, so observers are notified once per batch
        /// rather than once per key.
        /// </summary>
        public void SetUserSettings(Dictionary<string, object?> settings)
        {
            foreach (var entry in settings)
            {
                SetUserSettingValue(entry.Key, entry.Value);
            }
            Save();
        }
        #region WinSettings
        private string GetCurrentLanguage()
        {
            // A language not found in AvailableLanguages, for example a stored "xx-XX", yields
            // FallbackLanguage. The array lookup is case-sensitive, so "EN-US" does not match
            // "en-US".
            var lang = GetUserSetting(UserSettingsKey.Language, _opts.FallbackLanguage);
            if (!_opts.AvailableLanguages.Contains(lang))
            {
                return _opts.FallbackLanguage;
            }

            return lang;
        }

        #endregion

        #region ElectronCalls
        
        private class ChangedSettings
        {
            public Dictionary<string, DataValue> Settings { get; set; }
        }

        private class DataValue
        {
            public object Value { get; set; }
        }

        public string GetLongVersion()
        {
            var version = Assembly.GetExecutingAssembly().GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion;
            // Uses the executing assembly's informational version. When that attribute is absent,
            // the fixed string is returned, and GetUpdateChannelFromVersion maps it to alpha.
            return version ?? "4.0.4";
        }

        private string GetUpdateChannelFromVersion(string version)
        {
            // Checks run in order, so a version containing both alpha and beta reports alpha. A
            // version with neither, such as "4.1.0", is latest.
            if (version.Contains("alpha") || version == "4.0.4") // for legacy development version
                return "alpha";
            
            if (version.Contains("beta"))
                return "beta";
            
            return "latest";
        }

        public string GetCurrentUpdateChannel()
        {
            var fullVersionString = GetLongVersion();
            var channel = GetUpdateChannelFromVersion(fullVersionString);
            // Only non-latest builds consult the UpdateChannel setting. A latest build therefore
            // always reports latest, while an alpha or beta build reports whatever channel is
            // stored.
            if (channel != "latest")
            {
                channel = GetUserSetting(UserSettingsKey.UpdateChannel, channel);
            }

            _logger.LogInformation("Updater channel: " + channel);

            return channel;
        }

        public bool IsProd()
        {
            // Each call recomputes the channel and logs it. IsDev forces false here and true in
            // IsAlpha whatever the version says.
            return !_opts.IsDev && GetCurrentUpdateChannel() == "latest";
        }

        public bool IsAlpha()
        {
            return _opts.IsDev || GetCurrentUpdateChannel() == "alpha";
        }

        public Dictionary<string, UserSetting> GetCurrentSettings()
        {
            // Builds a new dictionary from the live one on each call, wrapping each raw value in a
            // UserSetting.
            return _settingsValues.ToDictionary(s => s.Key, s => new UserSetting { Value = s.Value });
        }

        public string[] GetSupportedLanguages()
        {
            return _opts.AvailableLanguages;
        }

        #endregion
    }
}
