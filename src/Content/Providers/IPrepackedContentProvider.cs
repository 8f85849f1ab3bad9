/*
 * Looks up prepacked files and folders by subpath, returning the IFileProvider result types.
 */
using Microsoft.Extensions.FileProviders;

namespace Com.Lego.Flipper.Windows.Content.Providers
{
    public interface IPrepackedContentProvider {
        IDirectoryContents GetDirectoryContents(string subpath);
        IFileInfo GetFileInfo(string subpath);
    }
}
