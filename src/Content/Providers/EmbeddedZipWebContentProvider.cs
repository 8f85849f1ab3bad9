/*
 * Serves the files of a zip archive embedded in the assembly through IFileProvider. The
 * constructor opens the archive once, for the provider's lifetime, and indexes its entries into a
 * file table keyed by full path and a directory table keyed by folder path with a trailing slash.
 * A read decompresses the whole entry into a byte array and hands out a MemoryStream over it. The
 * latest arrays are held in a short list and each entry also points to its array weakly, so
 * repeated reads can skip decompression until the collector reclaims the array.
 */
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using Microsoft.Extensions.FileProviders;
using Microsoft.Extensions.Primitives;

namespace Com.Lego.Flipper.Windows.Content.Providers {
class EmbeddedZipWebContentProvider : IWebContentProvider, IFileProvider
{
    private readonly string _resourceName;
    private readonly ZipArchive _archive;

    private readonly Dictionary<string, EntryWrapper> _files; 
    private readonly Dictionary<string, List<EntryWrapper>> _dirs;
    // NB: Private members specific to GetStream:
    private readonly LinkedList<byte[]> _streamCache = new LinkedList<byte[]>();

    public EmbeddedZipWebContentProvider(string name)
    {
        var assembly = Assembly.GetExecutingAssembly();
        // The archive is found by suffix: the first manifest resource name that ends with name is
        // used.
        _resourceName = assembly.GetManifestResourceNames().FirstOrDefault(n => n.EndsWith(name));

        _archive = new ZipArchive(
            Assembly.GetExecutingAssembly().GetManifestResourceStream(_resourceName),
            ZipArchiveMode.Read);

        var zipEntries = _archive.Entries;
        // Explicit directory entries, which have an empty Name, seed the table under their full
        // path, for example "css/".
        _dirs = zipEntries
                // System.IO.Compression.ZipArchiveEntry.Name: "Gets the file name of the entry in the ZIP archive. [...] An empty string if it is a directory entry"
                .Where(e => e.Name.Length == 0)
                .ToDictionary(
                    d => d.FullName,
                    d => new List<EntryWrapper>());
        _files = new Dictionary<string, EntryWrapper>();
        foreach (var f in zipEntries
                .Where(f => f.Name.Length > 0))
        {
            // The folder path keeps its trailing slash, so css/site.css gives "css/". A file at
            // the root has no slash, so lastSlash is -1 and the folder key is the empty string.
            int lastSlash = f.FullName.LastIndexOf('/');
            string dirpath = f.FullName.Substring(0, lastSlash + 1);
            // An archive need not contain directory entries, so a folder is also created from the
            // first file found in it. Only the file's immediate folder is added, not its parents.
            if (!_dirs.ContainsKey(dirpath))
            {
                _dirs.Add(dirpath, new List<EntryWrapper>());
            }
            var e = new EntryWrapper(f, GetStream);
            _files.Add(f.FullName, e);
            _dirs[dirpath].Add(e);
        }
    }

    /// Simple cache for stream reading with bounds
    private Stream GetStream(EntryWrapper wrapper)
    {
        byte[] data = null;

        if (
            wrapper.Data == null ||
            !wrapper.Data.TryGetTarget(out data))
        {
            data = new byte[wrapper.Entry.Length];
            // All entries share the one archive stream, so decompression is serialized on the
            // archive.
            lock (_archive)
            using (var z = wrapper.Entry.Open())
            {
                int offset = 0;
                int read;
                // Read may return fewer bytes than asked for, so the loop continues until the
                // array is full or the stream ends.
                while (offset < data.Length &&
                    (read = z.Read(data, offset, data.Length - offset)) > 0)
                {
                    offset += read;
                }
            }

            lock (_streamCache)
            {
                // The list is trimmed to ten arrays before adding, so at most eleven stay strongly
                // held. Older arrays live on only through weak references until they are
                // collected.
                while (_streamCache.Count > 10)
                {
                    _streamCache.RemoveFirst();
                }

                _streamCache.AddLast(data);
                wrapper.Data = new WeakReference<byte[]>(data);
            }
        }

        // Each call gets its own MemoryStream over the shared array, so readers keep separate
        // positions.
        return new MemoryStream(data);
    }

    public IDirectoryContents GetDirectoryContents(string subpath)
    {
        // Lookups need the exact key: folders end with a slash, and root files are listed under
        // the empty string.
        if (_dirs.TryGetValue(subpath, out var files))
        {
            return new DirectoryWrapper(true, files);
        }
        else
        {
            return new DirectoryWrapper(false);
        }
    }

    public IFileInfo GetFileInfo(string subpath)
    {
        if (_files.TryGetValue(subpath, out var fileinfo))
        {
            return fileinfo;
        }
        else
        {
            return new EntryWrapper(null, null);
        }
    }

    public IChangeToken Watch(string filter)
    {
        return NullChangeToken.Singleton;
    }

    private class EntryWrapper : IFileInfo
    {
        public EntryWrapper(
            ZipArchiveEntry entry,
            Func<EntryWrapper, Stream> streamFactory)
        {
            Entry = entry;
            _streamFactory = streamFactory;
        }

        public ZipArchiveEntry Entry { get; }

        public bool Exists => Entry != null;

        public long Length => Entry.Length;

        // A zip entry has no file on disk; a path here would make the static-file middleware send
        // a file of that name from the working folder.
        public string PhysicalPath => null;

        public string Name => Entry.Name;

        public DateTimeOffset LastModified => Entry.LastWriteTime;

        /// <summary>
        /// The null-conditional makes a missing entry report false instead of throwing.
        /// </summary>
        public bool IsDirectory => Entry?.Name.Length == 0;

        // This is specific for the caching scheme in GetStream
        // It's a weak reference so the garbage collector can clear it whenever it needs
        public WeakReference<byte[]> Data { get; set; }

        public Stream CreateReadStream() 
        {
            return _streamFactory(this);
        }

        private readonly Func<EntryWrapper, Stream> _streamFactory;
    }

    private class DirectoryWrapper : IDirectoryContents
    {
        public DirectoryWrapper(
            bool exists,
            IEnumerable<EntryWrapper> files = null)
        {
            Exists = exists;
            _files = files ?? Array.Empty<EntryWrapper>();
        }

        public bool Exists {get; private set;}

        public IEnumerator<IFileInfo> GetEnumerator()
        {
            return _files.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return _files.GetEnumerator();
        }

        private readonly IEnumerable<EntryWrapper> _files;
    }
}
}
