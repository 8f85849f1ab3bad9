/*
 * Persists the settings dictionary as JSON at Options.Path. When Path is missing, it reads values
 * from an older file at LegacyPath, and the next Save writes them to Path. Load never throws: any
 * failure is logged and yields an empty dictionary. When an IO error occurs while the file exists,
 * Save stays disabled for the rest of this instance's life, so the unread file is not replaced by
 * empty settings.
 */
using System.Collections.Generic;
using System.IO;
using Com.Lego.Flipper.Windows.Util;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Newtonsoft.Json.Linq;

namespace Com.Lego.Flipper.Windows.Configuration
{
    internal class JsonSettingsSerializer : ISettingsSerializer
    {
        public class Options
        {
            public string Path { get; set; }
            public string LegacyPath { get; set; }
        }

        private readonly ILogger _logger;
        private readonly IJsonHelper _jsonHelper;
        
        private readonly Options _opts;
        // Set when Path exists but could not be read; Save then keeps the file rather than
        // overwriting the stored settings with what was loaded in their place.
        private bool _keepFile;
        
        public JsonSettingsSerializer(ILogger<JsonSettingsSerializer> logger, IOptions<Options> options, IJsonHelper jsonHelper)
        {
            _logger = logger;
            _jsonHelper = jsonHelper;
            _opts = options.Value;
        }
        
        
        public Dictionary<string, object> Load()
        {
            try
            {
                if(File.Exists(_opts.Path))
                {
                    var settingsdata = File.ReadAllText(_opts.Path);
                    return _jsonHelper.Deserialize<Dictionary<string, object>>(settingsdata);
                }
                
                // Path takes precedence, and the legacy file is read only when Path is absent. If
                // neither file exists, the result is empty settings.
                if (!File.Exists(_opts.LegacyPath)) 
                    return new Dictionary<string, object>();

                return ReadLegacySettings();

            }
            catch (IOException e)
            {
                _logger.LogWarning(e, "Failed to read " + _opts.Path);
                // Only IO errors set the flag. A parse error in an existing file goes to the
                // general handler below and leaves Save enabled, so the next save replaces that
                // file.
                _keepFile = File.Exists(_opts.Path);
            }
            catch (System.Exception e)
            {
                _logger.LogWarning(e, "Failed to load " + _opts.Path);
            }

            
            return new Dictionary<string, object>();
        }

        public void Save(Dictionary<string, object> settings)
        {
            if (_keepFile)
            {
                _logger.LogWarning("Not writing " + _opts.Path + ", which could not be read");
                return;
            }

            try
            {
                // The two flags are passed to the JSON helper as given, and the write replaces the
                // whole file.
                var json = _jsonHelper.Serialize(settings, true, true);
                File.WriteAllText(_opts.Path, json);
            }
            catch (System.Exception e)
            {
                _logger.LogWarning(e, "Failed to write " + _opts.Path);
            }
        }

        private Dictionary<string, object> ReadLegacySettings()
        {
            var result = new Dictionary<string, object>();
            
            var data = File.ReadAllText(_opts.LegacyPath);
            // Settings in the legacy file sit under a top-level usersettings object, and each
            // property wraps its value in a value field. So
            // {"usersettings":{"language":{"value":"en-US"}}} yields language = en-US. A missing
            // section or a non-object entry throws, and Load turns that into empty settings.
            var settings = JObject.Parse(data)
                .SelectToken("$.usersettings")
                 as JObject;

            foreach (var item in settings.Properties())
            {
                result.Add(item.Name, (item.Value as JObject).Value<object>("value"));
            }

            return result;
        }
    }
}
