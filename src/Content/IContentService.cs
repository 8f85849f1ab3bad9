/*
 * Manages content on disk: resources are written or deleted by relative path, and several methods
 * share a tmpId string that ties temporary writes and downloads to the confirm, cancel or clean
 * call given the same id. WriteTmpResource accepts either a string or a Stream.
 */
using Com.Lego.Flipper.Windows.Content.Providers;
using Microsoft.Extensions.FileProviders;
using System.IO;
using System.Threading.Tasks;

namespace Com.Lego.Flipper.Windows.Content
{
    public interface IContentService
    {
        Task CancelDownloadResource(string tmpId);
        Task CleanTmp(string tmpId);
        Task ConfirmDownloadResource(string tmpId);
        Task DeleteContent();
        Task DeleteResource(string relPath);
        Task DownloadResource(string tmpId, string relPath, string remoteUrl);
        Task OpenExternalLink(string link);
        Task RestoreContent();
        Task WriteTmpResource(string tmpId, string relPath, string content);
        Task WriteTmpResource(string tmpId, string relPath, Stream content);
        Task WriteResource(string relPath, string content);
    }
}
