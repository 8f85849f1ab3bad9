/*
 * Shape of the remote endpoint configuration JSON, deserialized with Newtonsoft in
 * DefaultConfigurationService. The app-specifics section goes into one private field through two
 * properties: a write-only AppSpecifics bound to the JSON key, and a read-only Appspecifics. Code
 * that reads the section must use Appspecifics.
 */
using System;
using Newtonsoft.Json;

namespace Com.Lego.Flipper.Windows.Configuration.Types
{
        public class EndpointConfiguration
        {
                public Defaults Defaults { get; set; }
                
                private AppSpecifics _appSpecifics;
                
                /// <summary>
                /// The attribute maps the hyphenated JSON key, which could not bind to the property
                /// name on its own.
                /// </summary>
                [JsonProperty("app-specifics")]
                public AppSpecifics AppSpecifics { set => _appSpecifics = value; }

                /// <summary>
                /// Read side of the same field. It is null when the JSON has no app-specifics key,
                /// and DefaultConfigurationService replaces that with an empty object.
                /// </summary>
                public AppSpecifics Appspecifics => _appSpecifics;

                public Globals Globals { get; set; }
        }

        public class AppSpecifics
        {
                public long AnalyticsEnabled { get; set; }
                public string AvailableAppVersion { get; set; }
                public string AvailableFirmwareVersion { get; set; }
                public Uri Cookiepolicy { get; set; }
                public Uri CustomerService { get; set; }
                /// <summary>
                /// Numeric flag. The built-in fallback sets it to 0 together with a Killswitchtext.
                /// </summary>
                public long Killswitch { get; set; }
                public string Killswitchtext { get; set; }
                public long Maximumcontentversion { get; set; }
                public string MinimumVersion { get; set; }
                public string Minimumversiontext { get; set; }
                public Uri Privacypolicy { get; set; }
                public long SentryEnabled { get; set; }
                public string ShowWhatsNewVersionmin { get; set; }
                public Uri Updatelink { get; set; }
                public string WhatsNewDontShowAgainText { get; set; }
                public string WhatsNewTitle { get; set; }
                public long WhatsNewUpdateVersion { get; set; }
                public string WhatsNewUrl { get; set; }
                public long UpdateAvailable { get; set; }
        }
        public class Defaults
        {
                public string AppId { get; set; }
                public string Locale { get; set; }
                public string Platform { get; set; }
                public string Version { get; set; }
        }
        /// <summary>
        /// Has no members, so any globals content in the JSON is dropped during deserialization.
        /// </summary>
        public class Globals
        {}
}
