/*
 * Adds GetText to any IEmbeddedResourceProvider, reading the whole resource as text and disposing
 * the stream; a null stream makes the reader throw.
 */
using System.IO;

namespace Com.Lego.Flipper.Windows.Util
{
    public static class EmbeddedResourceProviderExtensions
    {
        public static string GetText(this IEmbeddedResourceProvider self, string path)
        {
            using (var sr = new StreamReader(self.Get(path)))
            {
                return sr.ReadToEnd();
            }
        }
    }
}
