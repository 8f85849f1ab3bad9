/*
 * Stores endpoint configuration JSON as one file per language, named endpoint.{lang}.json under
 * Options.BasePath, so the configuration service can reuse it when a download fails. Both methods
 * swallow every exception. Load returns null for a missing or unreadable file, and Save does
 * nothing on failure.
 */
using System.IO;
using System.Threading.Tasks;
using Microsoft.Extensions.Options;

namespace Com.Lego.Flipper.Windows.Configuration
{
    internal class DefaultEndpointConfigurationSerializer : IEndpointConfigurationSerializer
    {
        public class Options
        {
            public string BasePath { get; set; }
        }

        private readonly Options _opts;
        
        public DefaultEndpointConfigurationSerializer(IOptions<Options> opts)
        {
            _opts = opts.Value;
        }

        private string GetPath(string lang)
        {
            return Path.Join(_opts.BasePath, $"endpoint.{lang}.json");
        }

        public async Task<string> Load(string lang)
        {
            try
            {
                var path = GetPath(lang);
                if (File.Exists(path))
                {
                    return await File.ReadAllTextAsync(path);
                }
            }
            catch
            {
            }

            return null;
        }

        public async Task Save(string lang, string json)
        {
            try
            {
                // Creates the base directory first so the first save succeeds when it does not yet
                // exist; the call does nothing when the directory is already there.
                Directory.CreateDirectory(_opts.BasePath);
                await File.WriteAllTextAsync(GetPath(lang), json);
            }
            catch
            {
            }
        }
    }
}
