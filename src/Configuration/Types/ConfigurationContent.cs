/*
 * Content settings carried by the general configuration: the CDN base URL and the update channel
 * name.
 */
namespace Com.Lego.Flipper.Windows.Configuration.Types
{
    public class ConfigurationContent
    {
        public string CdnUrl { get; set; }
        public string Channel { get; set; }
    }
}
