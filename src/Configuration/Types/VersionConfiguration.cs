/*
 * Holds three version strings: Prepacked, Web and Webbase.
 */
namespace Com.Lego.Flipper.Windows.Configuration.Types
{
    public class VersionConfiguration
    {
        public string Prepacked { get; set; }
        public string Web { get; set; }
        public string Webbase { get; set; }
    }
}
