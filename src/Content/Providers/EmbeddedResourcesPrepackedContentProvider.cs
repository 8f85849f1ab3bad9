/*
 * Serves files compiled into the assembly as manifest resources, both as an IFileProvider and as
 * the source of prepacked content. A map.json resource lists each entry's directory, name, size
 * and resource name. The constructor indexes it once into a file table keyed by directory plus
 * name and a directory table of child lists. Lookups use those exact keys with no normalizing, and
 * each CreateReadStream opens a fresh stream from the assembly.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using Microsoft.Extensions.FileProviders;
using Newtonsoft.Json;
using Microsoft.Extensions.Primitives;

namespace Com.Lego.Flipper.Windows.Content.Providers {
public class EmbeddedResourcesPrepackedContentProvider: IWebContentProvider, IFileProvider, IPrepackedContentProvider
{
    private readonly string _namespace;

    private readonly Dictionary<string, EntryWrapper> _files; 
    private readonly Dictionary<string, List<EntryWrapper>> _dirs;

    public EmbeddedResourcesPrepackedContentProvider()
    {
        // Every resource name is looked up as the program's namespace followed by .resources. and
        // the name, so map.json is read under that prefix.
        _namespace = typeof(Program).Namespace + ".resources.";

        _dirs = new Dictionary<string, List<EntryWrapper>>();
        _files = new Dictionary<string, EntryWrapper>();
        // Only directories that hold at least one listed entry get a key. A repeated
        // directory-plus-name pair makes Dictionary.Add throw and stops construction.
        foreach (var rle in LoadResourceList("map.json"))
        {
            if (!_dirs.ContainsKey(rle.Dir))
            {
                _dirs.Add(rle.Dir, new List<EntryWrapper>());
            }
            var e = new EntryWrapper(rle, GetStream);
            // Dir and Name are joined as they are, so Dir "app/" and Name "a.js" give the key
            // "app/a.js".
            _files.Add(rle.Dir + rle.Name, e);
            _dirs[rle.Dir].Add(e);
        }
    }

    /// <summary>
    /// Return resource stream or null if not found.
    /// </summary>
    private Stream GetResource(string name)
    {
        var fullname = _namespace + name;

        return Assembly.GetExecutingAssembly()
                .GetManifestResourceStream(fullname);
    }

    private class ResourceListEntry
    {
        public string Name { get; set; }
        public string Dir { get; set; }
        public bool IsDir { get; set; }
        public int Size { get; set; }
        public string Resource { get; set; }
    }

    private List<ResourceListEntry> LoadResourceList(string mapname)
    {
        // Disposing the reader also disposes the resource stream.
        using (var resourceMapStream = new StreamReader(GetResource(mapname)))
        {
            var jsonSerializer = new JsonSerializer();
            return jsonSerializer.Deserialize(resourceMapStream, typeof(List<ResourceListEntry>)) as List<ResourceListEntry>;
        }
    }

    /// <summary>
    /// Each wrapper gets this as its stream factory, so every read opens a new resource stream,
    /// which the caller must dispose.
    /// </summary>
    private Stream GetStream(EntryWrapper wrapper)
    {
        return GetResource(wrapper.ResourceName);
    }

    public IDirectoryContents GetDirectoryContents(string subpath)
    {
        // subpath must equal a map Dir exactly, trailing slash and case included. An unknown path
        // gets an empty, non-existent listing rather than null.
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
            // A wrapper with no entry reports Exists as false, which IFileProvider callers check
            // to detect a missing file.
            return new EntryWrapper(null, null);
        }
    }

    /// <summary>
    /// The resource set is fixed inside the assembly, so a change token that never fires is enough.
    /// </summary>
    public IChangeToken Watch(string filter)
    {
        return NullChangeToken.Singleton;
    }

    private class EntryWrapper : IFileInfo
    {
        public EntryWrapper(
            ResourceListEntry entry,
            Func<EntryWrapper, Stream> streamFactory)
        {
            _entry = entry;
            _streamFactory = streamFactory;
        }

        public bool Exists => _entry != null;

        /// <summary>
        /// Length comes from the size recorded in the map, not from the resource stream.
        /// </summary>
        public long Length => _entry.Size;

        // An embedded resource has no file on disk; a path here would make the static-file
        // middleware send a file of that name from the working folder.
        public string PhysicalPath => null;

        public string Name 
        {
            get
            {
                return _entry.Name;
            }
        }

        /// <summary>
        /// Reports midnight of the current day, so the value changes once per day.
        /// </summary>
        public DateTimeOffset LastModified => DateTime.Today;

        public bool IsDirectory 
        {
            get 
            {
                return _entry.IsDir;
            } 
        }

        public Stream CreateReadStream() 
        {
            return _streamFactory(this);
        }

        public string ResourceName 
        {
            get
            {
                return _entry.Resource;
            } 
        }

        private readonly ResourceListEntry _entry;
        private readonly Func<EntryWrapper, Stream> _streamFactory;
    }

    private class DirectoryWrapper : IDirectoryContents
    {
        public DirectoryWrapper(
            bool exists,
            IEnumerable<EntryWrapper> files = null)
        {
            Exists = exists;
            // A missing directory gets an empty sequence, so enumerating never meets null.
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
