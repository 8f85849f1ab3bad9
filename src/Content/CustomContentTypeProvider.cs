/*
 * Maps a path's file extension to a content type, adding three extensions to the standard table.
 */
using Microsoft.AspNetCore.StaticFiles;


namespace Com.Lego.Flipper.Windows.Content {
internal class CustomContentTypeProvider: IContentTypeProvider
{
    private FileExtensionContentTypeProvider _primaryProvider =
        new FileExtensionContentTypeProvider();

    public CustomContentTypeProvider()
    {
        _primaryProvider.Mappings[".websrt"] = "text/plain; charset=utf-8";
        _primaryProvider.Mappings[".mkv"] = "video/x-matroska";
        _primaryProvider.Mappings[".py"] = "text/plain; charset=utf-8";
    }

    public bool TryGetContentType(string subpath, out string contentType)
    {
        // Always returns true: an unmapped extension such as .xyz falls back to
        // application/octet-stream instead of reporting failure.
        if (!_primaryProvider.TryGetContentType(subpath, out contentType))
        {
            contentType = "application/octet-stream";
        }

        return true;
    }
}

}
