/*
 * Exposes user settings keyed by the UserSettingsKey strings, along with build facts such as the
 * update channel, the long version, alpha or prod status and the supported languages.
 * GetUserSetting<T> reads one value and takes a fallback that is the default of T unless given.
 * SetUserSetting writes one value, SetUserSettings writes a map of them, and AddObserver registers
 * an ISettingsObserver.
 */
using System.Collections.Generic;
using Com.Lego.Flipper.Windows.Configuration.Types;

namespace Com.Lego.Flipper.Windows.Configuration
{
    /// <summary>
    /// Dotted strings passed as the key argument of GetUserSetting and SetUserSetting.
    /// </summary>
    public static class UserSettingsKey {
        public const string UpdateChannel = "electron.updater.channel";
        public const string DebugMode = "ui.debug";
        public const string Language = "ui.language";
        public const string IntroMode = "ui.intro";
        public const string UseLiveContentInAlpha = "content.useLiveContentInAlpha";
        public const string DownloadAll = "ui.downloadAll";
        public const string DeleteAll = "ui.deleteAll";
        public const string ShowAppUpdate = "ui.showAppUpdate";
        public const string ShowUnitPlanUpdates = "ui.showUnitPlanUpdates";
        public const string PythonEnabled = "ui.pythonEnabled";
    }

    internal interface ISettingsService
    {
        Dictionary<string, UserSetting> GetCurrentSettings();
        string GetCurrentUpdateChannel();
        string GetLongVersion();
        T GetUserSetting<T>(string key, T fallback = default);
        bool IsAlpha();
        bool IsProd();
        string[] GetSupportedLanguages();
        void SetUserSetting<T>(string key, T value);
        void SetUserSettings(Dictionary<string, object> settings);
        void AddObserver(ISettingsObserver observer);
    }
}
