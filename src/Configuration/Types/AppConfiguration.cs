/*
 * Plain data classes for the app's static configuration: name and languages, content URLs and
 * content stack settings, updater and packaging settings, and the local Web and Ws ports. Apart
 * from the fixed Platform value and the ToString overrides on Web and Ws, every member is an
 * auto-property. Other code reads these objects directly and, through InjectConfiguration, can
 * change the port values in place.
 */
using System;
using System.Collections.Generic;

namespace Com.Lego.Flipper.Windows.Configuration.Types
{
        /// <summary>
        /// Root object. DefaultConfigurationService reads AppId and Content.Url from it.
        /// InjectConfiguration reads Name, ShortName, AppId, DefaultLanguage, RtlLanguages,
        /// Platform, Web, Ws and Content.
        /// </summary>
        public class AppConfiguration
        {
                public string Name { get; set; }
                public List<string> Firmwares { get; set; }
                /// <summary>
                /// GetCdnUrl chooses between Content.Url.Prod and Qa, and InjectConfiguration
                /// chooses between ContentStack.Aws.Prod and Dev.
                /// </summary>
                public WelcomeContent Content { get; set; }
                public Updater Updater { get; set; }
                /// <summary>
                /// InjectConfiguration.SetAllPorts writes to this object and Web through shared
                /// references, so after that call both hold the same port here too.
                /// </summary>
                public Ws Ws { get; set; }
                public Web Web { get; set; }
                public string DefaultLanguage { get; set; }
                public List<string> RtlLanguages { get; set; }
                /// <summary>
                /// Always returns the same fixed string and discards any assigned value, so a
                /// configured Platform never takes effect. InjectConfiguration exposes this string
                /// as both Platform and Model.
                /// </summary>
                public string Platform { get => "win10i"; set {} }
                /// <summary>
                /// Lower-cased by DefaultConfigurationService before it becomes part of the
                /// endpoint configuration URL.
                /// </summary>
                public string AppId { get; set; }
                public bool PreferHidDevices { get; set; }
                public string ProjectFolder { get; set; }
                public string ContentFolder { get; set; }
                public string AppWindowBackground { get; set; }
                public Electron Electron { get; set; }
                public bool IsHeadless { get; set; }
                public string ShortName { get; set; }
                public string WebPackage { get; set; }
                public string PrepackedPackage { get; set; }
                public string DistTagPostfix { get; set; }
                public string ElectronAppId { get; set; }
                public string ProductName { get; set; }
                public string MacCategory { get; set; }
                public Protocols Protocols { get; set; }
                public List<FileAssociationElement> FileAssociations { get; set; }
                public List<string> AvailableLanguages { get; set; }
                public string UserDataFolder { get; set; }
        }

        /// <summary>
        /// ProjectsInLobby is copied into InjectConfiguration.Content; the other members are not
        /// read by that class.
        /// </summary>
        public class WelcomeContent
        {
                public AssetQuality AssetQuality { get; set; }
                public Url Url { get; set; }
                public Unitplans Unitplans { get; set; }
                public int ProjectsInLobby { get; set; }
                public ContentStack ContentStack { get; set; }
        }
        
        public class ContentStack
        {
                public ContentStackEnv Aws { get; set; }
        }
        
        /// <summary>
        /// Two environments of the same shape. InjectConfiguration takes Prod when the settings
        /// service reports production and Dev otherwise.
        /// </summary>
        public class ContentStackEnv
        {
                public ContentStackAws Dev { get; set; }
                public ContentStackAws Prod { get; set; }
        }

        /// <summary>
        /// Values for one content stack environment, passed on unchanged as
        /// InjectConfiguration.Content.Aws.
        /// </summary>
        public class ContentStackAws
        {
                public string AccessKeyId { get; set; }
                public string SecretAccessKey { get; set; }
                public string Prefix { get; set; }
                public string Bucket { get; set; }
                public string Url { get; set; }
        }

        public class AssetQuality
        {
                public string Hd { get; set; }
                public string Medium { get; set; }
                public string ImageDownsize { get; set; }
        }

        /// <summary>
        /// Two lists of identifiers typed as Guid.
        /// </summary>
        public class Unitplans
        {
                public List<Guid> Full { get; set; }
                public List<Guid> Light { get; set; }
        }

        /// <summary>
        /// Base content URLs. GetCdnUrl appends a trailing slash when one is missing, so either
        /// form works.
        /// </summary>
        public class Url
        {
                public string Prod { get; set; }
                public string Qa { get; set; }
        }

        /// <summary>
        /// Portable reuses the AppImage shape, which holds only an artifact name.
        /// </summary>
        public class Electron
        {
                public List<string> Files { get; set; }
                public Dmg Dmg { get; set; }
                public AppImage AppImage { get; set; }
                public Win Win { get; set; }
                public Nsis Nsis { get; set; }
                public AppImage Portable { get; set; }
                public Directories Directories { get; set; }
                public string AppId { get; set; }
                public string ProductName { get; set; }
                public Appx Appx { get; set; }
                public Protocols Protocols { get; set; }
                public List<FileAssociationElement> FileAssociations { get; set; }
                /// <summary>
                /// Publish reuses Updater, so each entry has the same provider, region, bucket, acl
                /// and channel fields as the top-level Updater.
                /// </summary>
                public List<Updater> Publish { get; set; }
        }

        public class AppImage
        {
                public string ArtifactName { get; set; }
        }

        public class Appx
        {
                public string ArtifactName { get; set; }
                public string IdentityName { get; set; }
                public string Publisher { get; set; }
                public string PublisherDisplayName { get; set; }
                public string ApplicationId { get; set; }
                public string DisplayName { get; set; }
        }

        public class Directories
        {
                public string BuildResources { get; set; }
        }

        public class Dmg
        {
                public long IconSize { get; set; }
                public List<ContentElement> Contents { get; set; }
                public string ArtifactName { get; set; }
        }

        /// <summary>
        /// One entry of Dmg.Contents, with X and Y as longs plus a Type and a Path string.
        /// </summary>
        public class ContentElement
        {
                public long X { get; set; }
                public long Y { get; set; }
                public string Type { get; set; }
                public string Path { get; set; }
        }

        public class FileAssociationElement
        {
                public string Ext { get; set; }
                public string Name { get; set; }
                public string Description { get; set; }
                public string Role { get; set; }
        }

        /// <summary>
        /// Element type of Win.Target, pairing TargetTarget with a list of Arch strings.
        /// </summary>
        public class Target
        {
                public string TargetTarget { get; set; }
                public List<string> Arch { get; set; }
        }

        public class Nsis
        {
                public string ArtifactName { get; set; }
                public bool AllowElevation { get; set; }
                public bool PerMachine { get; set; }
        }

        public class Protocols
        {
                public string Name { get; set; }
                public List<string> Schemes { get; set; }
        }

        public class Updater
        {
                public string Provider { get; set; }
                public string Region { get; set; }
                public string Bucket { get; set; }
                public string Acl { get; set; }
                public string Channel { get; set; }
        }

        public class Win
        {
                public List<ExtraFile> ExtraFiles { get; set; }
                public string PublisherName { get; set; }
                public bool GenerateUpdatesFilesForAllChannels { get; set; }
                public bool DetectUpdateChannel { get; set; }
                public List<Target> Target { get; set; }
        }

        public class ExtraFile
        {
                public string From { get; set; }
        }

        public class Web
        {
                public long Port { get; set; }

                /// <summary>
                /// Builds the localhost http address for Port with a trailing slash, so port 8080
                /// gives an address ending in ":8080/".
                /// </summary>
                public override string ToString() => $"http://localhost:{Port}/";
        }

        public class Ws
        {
                public long Port { get; set; }
                public string Protocol { get; set; }
                public string Hostname { get; set; }

                /// <summary>
                /// Builds an http address from Hostname and Port, ending in a slash.
                /// </summary>
                public override string ToString() => $"http://{Hostname}:{Port}/";
        }
}
