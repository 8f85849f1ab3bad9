using Microsoft.Extensions.FileProviders;
using Microsoft.Extensions.Options;
using Microsoft.Extensions.Primitives;

namespace Com.Lego.Flipper.Windows.Content.Providers
{
    /// <summary>
    /// Serves the documents content folder at its own paths. A file missing from the folder of the
    /// requested language, "/<language>/rest", is looked up as "/<DefaultLanguage>/rest".
    /// </summary>
    public class FlipperContentWebContentProvider : IWebContentProvider
    {
        public class Options
        {
            public string DefaultLanguage { get; set; }
        }

        private readonly Options _opts;
        private readonly IFileProvider _files;

        public FlipperContentWebContentProvider(IOptions<Options> opts, IFileProvider files)
        {
            _opts = opts.Value;
            _files = files;
        }

        public IFileInfo GetFileInfo(string subpath)
        {
            var file = _files.GetFileInfo(subpath);
            var parts = subpath.TrimStart('/').Split('/', 2);
            if (!file.Exists && parts.Length == 2 && parts[0] != _opts.DefaultLanguage)
            {
                return _files.GetFileInfo("/" + _opts.DefaultLanguage + "/" + parts[1]);
            }

            return file;
        }

        public IDirectoryContents GetDirectoryContents(string subpath) => _files.GetDirectoryContents(subpath);

        public IChangeToken Watch(string filter) => _files.Watch(filter);
    }
}
