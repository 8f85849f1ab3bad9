/*
 * Copies the bundled prepacked tree from a content provider into a destination folder, one folder
 * at a time. A _version file in the destination holds the serialized VersionConfiguration. When
 * that file is missing or differs, every file is overwritten; otherwise only missing files are
 * copied. The version is written after the copy, so a copy that throws leaves the old stamp, and
 * the next run overwrites everything again.
 */
using System.IO;
using System.Linq;
using Com.Lego.Flipper.Windows.Configuration.Types;
using Microsoft.Extensions.FileProviders;
using Microsoft.Extensions.Options;
using Newtonsoft.Json;
using Com.Lego.Flipper.Windows.Content.Providers;

namespace Com.Lego.Flipper.Windows.Content {
class DefaultPrepackedContentSynchronizer : IPrepackedContentSynchronizer
{
    private const string VersionFileName = "_version";
    /// <summary>
    /// Provider paths use forward slashes and end with one; SyncFolders extends this prefix with
    /// each subfolder name plus a slash.
    /// </summary>
    private const string PrepackedPath = "app/main/content/prepacked/";

    private readonly IPrepackedContentProvider _contentProvider;
    private readonly VersionConfiguration _version;
    private readonly Options _opts;

    public DefaultPrepackedContentSynchronizer(
        IPrepackedContentProvider contentProvider,
        IOptions<Options> opts,
        VersionConfiguration version)
    {
        _contentProvider = contentProvider;
        _version = version;
        _opts = opts.Value;
    }

    private string VersionFilePath
    {
        get
        {
            return Path.Combine(_opts.DestDir, VersionFileName);
        }
    }

    private bool IsNewVersion()
    {
        // Compares the stored text with a fresh serialization, so any change in the version values
        // counts as a new version.
        return !File.Exists(VersionFilePath) ||
            File.ReadAllText(VersionFilePath) != JsonConvert.SerializeObject(_version);
    }

    private void StoreNewVersion()
    {
        File.WriteAllText(VersionFilePath, JsonConvert.SerializeObject(_version));
    }

    public void CopyPrepackedContent(bool overwrite = false, bool deleteCurrentContent = false)
    {
        // Will inspect if version is new and overwritte configured resources if still not coherent with new version
        var isNewVersion = IsNewVersion();

        // An explicit overwrite request is kept; a new version can only turn overwriting on.
        overwrite |= isNewVersion;

        // Force overwritting current content
        if (deleteCurrentContent)
        {
            Directory.Delete(_opts.DestDir, true);
        }

        SyncFolders(PrepackedPath, _opts.DestDir, overwrite);

        // We store new version only when all resource mapping have been done without errors to glitch non-retrocompatible version mapping
        StoreNewVersion();
    }

    private void CopyFile(IFileInfo src, string dest)
    {
        // FileMode.Create truncates an existing destination file before the copy.
        using (var f = new BufferedStream(File.Open(dest, FileMode.Create)))
        using (var s = src.CreateReadStream())
        {
            s.CopyTo(f);
        }
    }

    private void SyncFolders(string src, string dest, bool overwrite)
    {
        // The destination is created even when the source folder is unknown, because the provider
        // then returns an empty listing.
        Directory.CreateDirectory(dest);

        var contents = _contentProvider.GetDirectoryContents(src);

        foreach (var f in contents.Where(f => !f.IsDirectory))
        {
            var fname = Path.Combine(dest, f.Name);
            if (overwrite || !File.Exists(fname))
            {
                CopyFile(f, fname);
            }
        }

        foreach (var f in contents.Where(f => f.IsDirectory))
        {
            var fsrc = src + f.Name + "/";
            var fdest = Path.Combine(dest, f.Name);
            SyncFolders(fsrc, fdest, overwrite: overwrite);
        }
    }

    public class Options
    {
        public string DestDir { get; set; }
    }
}
}
