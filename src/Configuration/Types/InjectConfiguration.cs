/*
 * Read-only view built from the static AppConfiguration, the endpoint configuration and a
 * production flag. Most properties read through to the AppConfiguration on each access. Content is
 * built once in the constructor, with isProd choosing the Prod or Dev content stack. HostVersion
 * and Region are recomputed on each read from the entry assembly and the current region.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;

namespace Com.Lego.Flipper.Windows.Configuration.Types
{
    public class InjectConfiguration
    {
        private readonly AppConfiguration _appSettings;
        public string Name => _appSettings.Name;
        public string ShortName => _appSettings.ShortName;
        public string AppId => _appSettings.AppId;
        public string DefaultLanguage => _appSettings.DefaultLanguage;
        public List<string> RtlLanguages => _appSettings.RtlLanguages;

        public class InjectContentConfig
        {
            public int ProjectsInLobby { get; set; }
            public ContentStackAws Aws { get; set; }
        }

        public InjectContentConfig Content { get; }
        public string Platform => _appSettings.Platform;
        public Web Web => _appSettings.Web;
        public Ws Ws => _appSettings.Ws;
        public EndpointConfiguration EndPoint { get; }
        public string Model => _appSettings.Platform;
        public string HostVersion => Assembly.GetEntryAssembly().GetName().Version.ToString();
        public string Region => RegionInfo.CurrentRegion.TwoLetterISORegionName;
        
        public InjectConfiguration(AppConfiguration appSettings, EndpointConfiguration endpointSettings, bool isProd)
        {
            _appSettings = appSettings;
            EndPoint = endpointSettings;

            Content = new InjectContentConfig
            {
                ProjectsInLobby = appSettings.Content.ProjectsInLobby,
                Aws = isProd ? appSettings.Content.ContentStack?.Aws.Prod : appSettings.Content.ContentStack?.Aws.Dev
            };
        }

        /// <summary>
        /// Writes the same port to the Ws and Web objects owned by the AppConfiguration, so every
        /// holder of that configuration sees the change.
        /// </summary>
        internal void SetAllPorts(long port)
        {
            Ws.Port = port;
            Web.Port = port;
        }
    }
}
