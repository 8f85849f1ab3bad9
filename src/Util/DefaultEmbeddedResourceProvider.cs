/*
 * Reads resources embedded in the executing assembly: a slash path becomes a manifest name under
 * the assembly namespace, and GetFromJson deserializes the whole stream.
 */
using System.IO;
using System.Reflection;
using Newtonsoft.Json;

namespace Com.Lego.Flipper.Windows.Util
{
    public class DefaultEmbeddedResourceProvider : IEmbeddedResourceProvider
    {
        public Stream Get(string path)
        {
            // "VariantSelector/a.json" becomes the namespace prefix plus "VariantSelector.a.json".
            // An unknown name yields a null stream, which makes the StreamReader in GetFromJson
            // throw.
            var entryName = "Com.Lego.Flipper.Windows." + path.Replace("/", ".");
            return Assembly.GetExecutingAssembly().GetManifestResourceStream(entryName);
        }

        public T GetFromJson<T>(string path)
        {
            string readToEnd;
            using (var reader = new StreamReader(Get(path)))
            {
                readToEnd = reader.ReadToEnd();
            }

            return JsonConvert.DeserializeObject<T>(readToEnd);
        }
    }
}
