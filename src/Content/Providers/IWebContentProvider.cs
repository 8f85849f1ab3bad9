using Microsoft.Extensions.FileProviders;

namespace Com.Lego.Flipper.Windows.Content.Providers
{
    /// <summary>
    /// A source of web content that the static-file middleware serves, through IFileProvider.
    /// </summary>
    public interface IWebContentProvider : IFileProvider
    {
    }
}
