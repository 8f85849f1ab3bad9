/*
 * Keeps a content folder on disk for its callers. Downloads and written files first land in a
 * temporary subfolder for each task id; ConfirmDownloadResource then moves them into the content
 * folder itself, and CleanTmp discards them. Every caller-supplied path goes through GetDocPath,
 * which rejects any part that leaves the content folder. Running downloads are tracked by task id
 * and URL, so CancelDownloadResource can stop all of a task's downloads at once. Restoring or
 * wiping content is handed to the prepacked-content synchronizer on a worker thread.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Com.Lego.Flipper.Windows.Content;

namespace Com.Lego.Flipper.Windows.Content {
class DefaultContentService : IContentService
{
    /// <summary>
    /// Folder where downloaded resources are stored when task is not complete.
    /// When a task completes the downloaded files are moved to the resource folder.
    /// </summary>
    private const string _tmpPath = "tmp";

    private readonly ILogger _logger;
    private readonly IPrepackedContentSynchronizer _contentSynchronizer;
    private readonly Options _options;
    
    private readonly HttpClient _httpClient = new HttpClient();
    /// <summary>
    /// An entry exists only while its download runs. Either the download's own finally block or a
    /// cancel removes it.
    /// </summary>
    private readonly ConcurrentDictionary<string, CancellationTokenSource> _activeDownloads = new ConcurrentDictionary<string, CancellationTokenSource>();

    public DefaultContentService(
        ILogger<DefaultContentService> logger,
        IOptions<Options> options,
        IPrepackedContentSynchronizer contentSynchronizer)
    {
        _logger = logger;
        _contentSynchronizer = contentSynchronizer;
        _options = options.Value;
    }

    /// <summary>
    /// Builds the path one part at a time, starting from ContentFolder. After each Path.Combine it
    /// checks that the result stays inside the path built so far, so a rooted part, or one whose ..
    /// climbs out, throws ArgumentException. With no parts it returns ContentFolder itself.
    /// </summary>
    private string GetDocPath(params string[] subPaths)
    {
        var path = _options.ContentFolder;
        foreach (var subPath in subPaths)
        {
            var next = Path.Combine(path, subPath);
            if (!IsWithin(path, next))
            {
                throw new ArgumentException("Path is outside of the content folder: " + subPath, nameof(subPaths));
            }
            path = next;
        }
        return path;
    }

    /// <summary>
    /// Both paths are fully resolved and given a trailing separator, so C:\content2 is not inside
    /// C:\content, while the base itself counts as within. The ordinal comparison is
    /// case-sensitive.
    /// </summary>
    private static bool IsWithin(string baseDir, string path)
    {
        var fullBase = Path.GetFullPath(Path.Combine(baseDir, "."));
        var fullPath = Path.GetFullPath(Path.Combine(path, "."));
        if (!fullBase.EndsWith(Path.DirectorySeparatorChar))
        {
            fullBase += Path.DirectorySeparatorChar;
        }
        return (fullPath + Path.DirectorySeparatorChar).StartsWith(fullBase, StringComparison.Ordinal);
    }

    public async Task DownloadResource(string tmpId, string relPath, string remoteUrl) 
    {
        var dest = GetDocPath(_tmpPath, tmpId, relPath);
        _logger.LogInformation("Downloading " + remoteUrl + " to " + dest);

        var cancellationTokenSource = new CancellationTokenSource();
        // Adding the URL to the key lets one task run several downloads at once. A second download
        // with the same task and URL replaces the entry, and the pair-matched removal in finally
        // then leaves the newer entry alone.
        var key = tmpId + "#" + remoteUrl;
        _activeDownloads[key] = cancellationTokenSource;

        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(dest));
            using (var response = await _httpClient.GetAsync(remoteUrl, cancellationTokenSource.Token))
            {
                // An error answer fails the download before the file is written, so neither its
                // body nor an empty file becomes the resource.
                response.EnsureSuccessStatusCode();
                // FileMode.Create truncates an existing file, so a repeated download overwrites
                // the earlier copy.
                using (var sw = new BufferedStream(File.Open(dest, FileMode.Create)))
                {
                    await response.Content.CopyToAsync(sw);
                }
            }
        }
        finally
        {
            // A cancelled download was already taken out, and its source belongs to the canceller.
            if (_activeDownloads.TryRemove(new KeyValuePair<string, CancellationTokenSource>(key, cancellationTokenSource)))
            {
                cancellationTokenSource.Dispose();
            }
        }
    }

    public Task CancelDownloadResource(string tmpId)
    {
        _logger.LogInformation("Cancelling " + tmpId);

        // The keys are copied to a list first, so removing entries does not disturb the
        // enumeration. The # suffix keeps task abc from matching the downloads of task abcd.
        foreach (var k in _activeDownloads.Keys.Where(k => k.StartsWith(tmpId + "#")).ToList())
        {
            // TryRemove can fail if the download finished and removed its own entry after the
            // snapshot; that source is then not cancelled.
            if (_activeDownloads.TryRemove(k, out var cts))
            {
                cts.Cancel();
            }
        }

        return Task.CompletedTask;
    }

    public Task WriteTmpResource(string tmpId, string relPath, string content)
    {
        var dest = GetDocPath(_tmpPath, tmpId, relPath);
        _logger.LogInformation("Writing tmp resource to " + dest);

        Directory.CreateDirectory(Path.GetDirectoryName(dest));

        return File.WriteAllTextAsync(dest, content);
    }

    /// <summary>
    /// The caller keeps ownership of content: it is read from its current position to the end and
    /// is not disposed here.
    /// </summary>
    public async Task WriteTmpResource(string tmpId, string relPath, Stream content)
    {
        var dest = GetDocPath(_tmpPath, tmpId, relPath);
        _logger.LogInformation("Writing tmp resource to " + dest);

        Directory.CreateDirectory(Path.GetDirectoryName(dest));

        using (var f = File.Open(dest, FileMode.Create))
        {
            await content.CopyToAsync(f);
        }
    }

    /// <summary>
    /// Writes straight into the content folder, skipping the temporary stage, and overwrites any
    /// existing file.
    /// </summary>
    public Task WriteResource(string relPath, string content)
    {
        var dest = GetDocPath(relPath);
        _logger.LogInformation("Writing resource to " + dest);

        Directory.CreateDirectory(Path.GetDirectoryName(dest));

        return File.WriteAllTextAsync(dest, content);
    }

    // https://stackoverflow.com/questions/229372/how-do-i-move-a-directory-programmatically-in-c-sharp
    private void RecursiveMove(string srcdir, string destdir) {
        // Moves each file, replacing any file of the same name at the destination. It then
        // recurses into each subfolder and deletes that subfolder once it is emptied, so
        // tmp/t1/a/b.txt ends up at a/b.txt. The caller must delete srcdir itself.
        Directory.CreateDirectory(destdir);

        {
            var files = Directory.GetFiles(srcdir);
            for (int i = 0, n = files.Length; i < n; i++) {
                var srcpath = files[i];
                var destpath = Path.Combine(destdir, Path.GetFileName(srcpath));
                _logger.LogInformation("Move file " + srcpath + " -> " + destpath);
                File.Move(srcpath, destpath, true);
            }
        }

        {
            var dirs = Directory.GetDirectories(srcdir);
            for (int i = 0, n = dirs.Length; i < n; i++) {
                var srcpath = dirs[i];
                var relname = Path.GetRelativePath(srcdir, srcpath);
                RecursiveMove(srcpath, Path.Combine(destdir, relname));
                // This non-recursive Delete succeeds only because the recursive call has just
                // emptied the folder.
                Directory.Delete(srcpath);
            }
        }
    }

    public Task ConfirmDownloadResource(string tmpId)
    {
        // Paths are resolved before Task.Run, so a bad tmpId throws to the caller directly instead
        // of faulting the returned task.
        var src = GetDocPath(_tmpPath, tmpId);
        var dest = GetDocPath();

        return Task.Run(() => {
            RecursiveMove(src, dest);
            Directory.Delete(src);
        });
    }

    public Task CleanTmp(string tmpId)
    {
        var src = GetDocPath(_tmpPath, tmpId);

        return Task.Run(() => {
            // A missing folder is not an error, so cleaning twice does no harm.
            if (Directory.Exists(src)) {
                _logger.LogInformation("Deleting directory " + src);
                Directory.Delete(src, true);
            }
        });
    }

    public Task DeleteResource(string relPath)
    {
        var src = GetDocPath(relPath);

        return Task.Run(() => {
            // relPath may name a folder or a file; both checks run, and the one that does not
            // match does nothing.
            if (Directory.Exists(src)) {
                _logger.LogInformation("Deleting res dir " + src);
                Directory.Delete(src, true);
            }

            if (File.Exists(src)) {
                _logger.LogInformation("Deleting res file " + src);
                File.Delete(src);
            }
        });
    }

    public Task OpenExternalLink(string link)
    {
        _logger.LogInformation("Opening link " + link);
        // Only web links are opened: the shell would run a local program or file just the same.
        if (!Uri.TryCreate(link, UriKind.Absolute, out var uri) || (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps))
        {
            throw new ArgumentException("Not a web link: " + link, nameof(link));
        }

        (new Process()
        {
            StartInfo = new ProcessStartInfo(link)
            {
                UseShellExecute = true,
                Verb = "open"
            }
        }).Start();

        return Task.CompletedTask;
    }

    /// <summary>
    /// With overwrite set, every prepacked file is copied again, while files that have no prepacked
    /// counterpart stay.
    /// </summary>
    public Task RestoreContent()
    {
        return Task.Run(() => {
            _contentSynchronizer.CopyPrepackedContent(overwrite: true);
        });
    }

    /// <summary>
    /// The synchronizer deletes its destination folder first, so only prepacked content remains
    /// afterwards.
    /// </summary>
    public Task DeleteContent()
    {
        return Task.Run(() => {
            _contentSynchronizer.CopyPrepackedContent(overwrite: true, deleteCurrentContent: true);
        });
    }

    public class Options
    {
        public string ContentFolder { get; set; }
    }
}
}
