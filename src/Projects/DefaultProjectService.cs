/*
 * Keeps an in-memory index of projects by id, where each entry pairs a storage file handle with
 * metadata parsed from that file's content. Initialize fills the index from the stored project
 * list. Save, SaveAs, MoveTo and Delete run under _mutex, change the files through
 * IProjectStorage, and then persist the list. Saves and moves go through DoSaveProject, which
 * writes the content, parses its metadata back, and copies the manifest fields onto the file
 * handle. Files dropped on the app or given on the command line enter through AddFileFromPath,
 * which settles id collisions between paths.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Com.Lego.Flipper.Windows.Util;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Newtonsoft.Json;
using NanoidDotNet;

namespace Com.Lego.Flipper.Windows.Projects
{
    internal class DefaultProjectService : IProjectService
    {
        private readonly ILogger _logger;
        private readonly IProjectEventHandler _projectEventHandler;
        private readonly IJsonHelper _jsonHelper;
        private readonly IProjectStorage _projectStorage;
        private readonly IProjectFileLoader _projectFileLoader;

        /// <summary>
        /// Ids added from the command line, kept so they can be read later. It stays unchanged if
        /// adding them throws.
        /// </summary>
        public List<string> InitialProjects { get; private set; }

        private readonly ConcurrentDictionary<string, ProjectWrapper> _projects =
            new ConcurrentDictionary<string, ProjectWrapper>();

        private class ProjectWrapper
        {
            public IProjectFile File { get; set; }

            public ProjectMetaData Meta { get; set; }
        }

        private object _mutex = new object();

        public DefaultProjectService(
            ILogger<DefaultProjectService> logger,
            IProjectFileLoader projectFileLoader,
            IProjectStorage projectStorage,
            IProjectEventHandler projectEventHandler,
            IJsonHelper jsonHelper
        )
        {
            _logger = logger;
            _projectFileLoader = projectFileLoader;
            _projectStorage = projectStorage;
            _projectEventHandler = projectEventHandler;
            _jsonHelper = jsonHelper;
        }

        public void Initialize()
        {
            try
            {
                // Clearing first means that calling Initialize again does not keep entries for
                // files that have left the list.
                _projects.Clear();
                foreach (var file in _projectStorage.LoadList())
                {
                    // Blocks on the load. Files whose metadata cannot be read return null and are
                    // left out of the index, but they are not removed from storage.
                    var meta = LoadMetaDataAsync(file).Result;
                    if (meta != null)
                    {
                        _projects[file.Id] = new ProjectWrapper
                        {
                            File = file,
                            Meta = meta
                        };
                    }
                }
            }
            catch (Exception ex)
            {
                // A failure part way through leaves whatever entries were already added.
                _logger.LogCritical(ex, "Failed to load project list");
            }
        }

        private void RemoveProjectsNoLongerOnDisk()
        {
            lock (_projects)
            {
                // ToList takes a snapshot, so entries are removed after the scan rather than while
                // the dictionary is being enumerated.
                _projects.Values.Where(p => !_projectStorage.Exists(p.File)).ToList()
                    .ForEach(p => _projects.Remove(p.File.Id, out var v));
            }
        }

        private async Task<ProjectMetaData> LoadMetaDataAsync(IProjectFile file)
        {
            // Every load or parse error becomes null, which callers read as "no usable metadata".
            try
            {
                using (var s = _projectStorage.Load(file))
                {
                    return await _projectFileLoader.LoadMetaDataAsync(s);
                }
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Failed to load project meta data");
                return null;
            }
        }

        private void CopyManifestDataToFile(IProjectFile target, string manifest)
        {
            // Fills the handle's properties from the manifest JSON with matching names. Files
            // created through storage carry only a path, so this is where their Id and Name get
            // set.
            JsonConvert.PopulateObject(manifest, target);
        }

        private object CreateManifestOverride(IProjectFile file)
        {
            // The id, name and current file size from the index, handed to the JSON helper and the
            // file loader together with the stored manifest.
            return new
            {
                id = file.Id,
                name = file.Name,
                size = file.Size
            };
        }

        private void SaveProjectList()
        {
            lock (_projects)
            {
                try
                {
                    // Errors are logged and not thrown, so a failed list write does not undo a
                    // project file that has already been saved.
                    _projectStorage.SaveList(_projects.Values.Select(w => w.File).ToList());
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "Failed to save project list");
                }
            }
        }

        public IEnumerable<IProjectFile> GetProjectList()
        {
            // Drops entries whose files are gone before listing, so the result reflects the disk
            // at the time of the call.
            RemoveProjectsNoLongerOnDisk();
            return _projects.Values.Select(p => p.File).ToList();
        }

        public string GetIcon(string id)
        {
            // Null for an unknown id.
            return _projects.GetValueOrDefault(id)?.Meta.Icon;
        }

        public string GetManifest(string id)
        {
            if (_projects.GetValueOrDefault(id) is ProjectWrapper proj)
            {
                return _jsonHelper.Merge(proj.Meta.Manifest, CreateManifestOverride(proj.File));
            }

            return null;
        }

        public string GetName(string id)
        {
            return _projects.GetValueOrDefault(id)?.File.Name;
        }

        public async Task<bool> GetProgramAsync(string id, Stream stream)
        {
            if (_projects.GetValueOrDefault(id) is ProjectWrapper proj)
            {
                using (var s = _projectStorage.Load(proj.File))
                {
                    return await _projectFileLoader.CopyProgramToAsync(s, stream);
                }
            }
            else
            {
                return false;
            }
        }

        public async Task<bool> GetProjectAsync(string id, Stream stream)
        {
            if (_projects.GetValueOrDefault(id) is ProjectWrapper proj)
            {
                using (var s = _projectStorage.Load(proj.File))
                {
                    var manifestOverride = CreateManifestOverride(proj.File);
                    // Returns true once the copy finishes. Unlike GetProgramAsync, it does not
                    // pass on a result from the loader.
                    await _projectFileLoader.CopyProjectToAsync(s, stream, manifestOverride);
                    return true;
                }
            }
            else
            {
                return false;
            }
        }

        private string GetIdOfProjectOnPath(string path)
        {
            var pf = _projectStorage.GetFileForPath(path);
            // Matches by full path, ignoring case, through the storage's IsSameFile.
            return _projects.Values.FirstOrDefault(p => _projectStorage.IsSameFile(pf, p.File)
            )?.File.Id;
        }

        /// <summary>
        /// Clears the index entry for whatever project already occupies the path, and returns its
        /// id or null.
        /// </summary>
        private string RemoveProjectOnPath(string path)
        {
            if (path != null)
            {
                var oldId = GetIdOfProjectOnPath(path);
                if (oldId != null)
                {
                    _projects.TryRemove(oldId, out _);
                }

                return oldId;
            }
            else
            {
                return null;
            }
        }

        private void DoSaveProject(ProjectWrapper proj, Stream contentStream)
        {
            _projectStorage.Save(proj.File, contentStream);
            // Re-reads the file that was just written, so the index reflects what is on disk
            // rather than the caller's stream.
            var meta = LoadMetaDataAsync(proj.File).Result;
            // Throws NullReferenceException when the saved content has unreadable meta data, since
            // LoadMetaDataAsync then returned null; the indexed wrapper keeps its meta data.
            CopyManifestDataToFile(proj.File, meta.Manifest);
            proj.Meta = meta;
            // Stored under the id that the manifest supplied, which may differ from the key the
            // caller used to find the wrapper.
            _projects[proj.File.Id] = proj;
            SaveProjectList();

            _logger.LogDebug($"Saved {proj.File.Id} ({proj.File.Name}) to {proj.File}");
        }

        public void Save(string id, string name, Stream contentStream)
        {
            lock (_mutex)
            {
                // The id argument only serves to find an existing entry. A new project's index key
                // comes from the saved content's manifest.
                var proj = _projects.GetValueOrDefault(id);
                if (proj == null)
                {
                    proj = new ProjectWrapper
                    {
                        File = _projectStorage.GetUniqueFile(name, null)
                    };
                }
                else
                {
                    // The old file is deleted before the new one is written, and it goes into the
                    // same directory under the new name. For example, saving as "Robot" when
                    // Robot.ext already exists there writes Robot-0.ext.
                    _projectStorage.Delete(proj.File);
                    proj.File = _projectStorage.GetUniqueFile(name, _projectStorage.GetPhysicalDir(proj.File));
                }

                DoSaveProject(proj, contentStream);
            }
        }

        public string SaveAs(string id, string path, Stream contentStream)
        {
            lock (_mutex)
            {
                // The id that is returned lets the caller know which open project the file at this
                // path used to belong to.
                var oldId = RemoveProjectOnPath(path);
                var proj = new ProjectWrapper
                {
                    File = _projectStorage.GetFileForPath(path)
                };

                DoSaveProject(proj, contentStream);
                return oldId;
            }
        }

        public void MoveTo(string id, string newdir)
        {
            lock (_mutex)
            {
                var proj = _projects.GetValueOrDefault(id);
                if (proj != null)
                {
                    // The content is buffered in memory because the source file is deleted before
                    // the new copy is written.
                    MemoryStream temp = new MemoryStream();
                    using (var s = _projectStorage.Load(proj.File))
                    {
                        s.CopyTo(temp);
                    }

                    // Rewinds the buffer so that DoSaveProject copies it from the start.
                    temp.Position = 0;

                    _projectStorage.Delete(proj.File);
                    // proj.File.Name is read before the new handle replaces it, so the moved file
                    // keeps the project's name.
                    proj.File = _projectStorage.GetUniqueFile(proj.File.Name, newdir);

                    DoSaveProject(proj, temp);
                }
            }
        }

        /// <summary>
        /// An unknown id does nothing. A known one is removed from the index, its file is deleted,
        /// and the list is saved.
        /// </summary>
        public void Delete(string id)
        {
            lock (_mutex)
            {
                var proj = _projects.GetValueOrDefault(id);
                if (proj != null && _projects.TryRemove(id, out proj))
                {
                    _projectStorage.Delete(proj.File);
                    SaveProjectList();
                }
            }
        }

        /// <summary>
        /// Finds a display name that no indexed project uses yet. For example, with "Car" and
        /// "Car-1" taken, the base name "Car" gives "Car-2". The suffix starts at 1, while storage
        /// file names start at 0.
        /// </summary>
        private string GetNameFromFileName(IProjectFile file)
        {
            var basename = _projectStorage.GetPhysicalFileNameNoExt(file);
            var num = 1;
            var retval = basename;
            while (_projects.Values.Any(p => p.File.Name == retval))
            {
                retval = $"{basename}-{num++}";
            }

            return retval;
        }

        private string AddFileFromPath(string path)
        {
            // Returns null for a missing file, so AddFilesFromPaths can skip it.
            if (!File.Exists(path))
            {
                return null;
            }

            RemoveProjectsNoLongerOnDisk();
            var pf = _projectStorage.GetFileForPath(path);
            var meta = LoadMetaDataAsync(pf).Result;
            CopyManifestDataToFile(pf, meta.Manifest);
            // pf.Id here is the id read from the file's manifest. If that id is already indexed
            // for this same file, the index is left as it is and only the list is saved.
            if (_projects.GetValueOrDefault(pf.Id) is ProjectWrapper existingMatch)
            {
                if (!_projectStorage.IsSameFile(existingMatch.File, pf))
                {
                    // Same Id collision -- path changed
                    if (_projectStorage.Exists(existingMatch.File))
                    {
                        // Duplicate project
                        pf.Id = GetNanoId();
                        pf.Name = GetNameFromFileName(pf);
                        _projects[pf.Id] = new ProjectWrapper
                        {
                            File = pf,
                            Meta = meta
                        };
                    }
                    else
                    {
                        // Same project, different path
                        pf.Name = GetNameFromFileName(pf);
                        // The old file is gone, so the entry under the same id is replaced and now
                        // points at the new path.
                        _projects[pf.Id] = new ProjectWrapper
                        {
                            File = pf,
                            Meta = meta
                        };
                    }
                }
            }
            else
            {
                pf.Name = GetNameFromFileName(pf);
                _projects[pf.Id] = new ProjectWrapper
                {
                    File = pf,
                    Meta = meta
                };
            }

            SaveProjectList();
            return pf.Id;
        }

        private List<string> AddFilesFromPaths(string[] paths)
        {
            // Paths run in order. An exception on one path stops the rest of the batch, and
            // callers catch it.
            return paths.Select(p => AddFileFromPath(p)).Where(p => p != null).ToList();
        }

        public void HandleFilesDropped(string[] validPaths)
        {
            try
            {
                var initial = AddFilesFromPaths(validPaths);
                // Only projects that were actually added are opened. If a batch throws, none of
                // its files are opened.
                if (initial.Any())
                {
                    _projectEventHandler.OpenProjects(initial);
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Failed to drop files");
            }
        }

        public void HandleFilesFromCmdLine(string[] validPaths)
        {
            try
            {
                InitialProjects = AddFilesFromPaths(validPaths);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Failed to open files from command line");
            }
        }

        private string GetNanoId()
        {
            String projId;
            do
            {
                // Draws 12 characters from a 64-character alphabet and draws again while the
                // result is already an index key.
                projId = Nanoid.Generate(alphabet: "_-0123456789abcdefghijklmnopqrstuvwxyzABCDEFGHIJKLMNOPQRSTUVWXYZ", size: 12);
            } while (_projects.ContainsKey(projId));
            return projId;
        }

        /// <summary>
        /// Null for an unknown id. Otherwise the path of the file on disk.
        /// </summary>
        public string GetPhysicalPath(string id)
        {
            if (!_projects.TryGetValue(id, out var proj))
            {
                return null;
            }

            return _projectStorage.GetPhysicalPath(proj.File);
        }
    }
}
