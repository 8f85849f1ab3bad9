/*
 * Combined view built by GetGeneralConfiguration: the cached endpoint configuration, content URL
 * and channel, current language, all user settings, supported languages and the production flag.
 * SupportsReleaseChannels is nullable but is set to true there.
 */
using System.Collections.Generic;

namespace Com.Lego.Flipper.Windows.Configuration.Types
{
    public class GeneralConfiguration
    {
        public EndpointConfiguration Configuration { get; set; }
        public ConfigurationContent Content { get; set; }
        public string Currentlanguage { get; set; }
        public Dictionary<string, UserSetting> UserSettings { get; set; }
        public string[] SupportedLanguages { get; set; }
        public bool IsProd { get; set; }
        public bool? SupportsReleaseChannels { get; set; }
    }
}
