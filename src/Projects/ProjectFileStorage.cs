/*
 * Stores projects as files in a configured folder with a configured extension, and persists the
 * project list as a JSON file. Every IProjectFile that these methods receive is cast to the
 * private MyProjectFile, which carries the real path, so handles must come from this class. The
 * list is written to a ".tmp" file and then moved over the real one. LoadList reads the real file,
 * then the ".tmp" file, then falls back to an empty list, so an interrupted save can still be
 * recovered. Both loading and saving drop entries whose files no longer exist.
 */
using System;
using System.IO;
using System.Collections.Generic;
using Microsoft.Extensions.Options;
using System.Linq;
using Serilog.Sinks.File;
using Serilog;
using Microsoft.Extensions.Logging;
using Serilog.Debugging;
using Serilog.Sinks.Debug;
using Microsoft.AspNetCore.Hosting;
using Com.Lego.Flipper.Windows.Util;

namespace Com.Lego.Flipper.Windows.Projects
{
    public class ProjectFileStorage : IProjectStorage
    {
        /// <summary>
        /// Id, Name and the dates are filled from JSON, while Size is always read from disk.
        /// </summary>
        private class MyProjectFile : IProjectFile
        {
            public string Id { get; set; }
            public string Name { get; set; }
            public DateTime Created { get; set; }
            public DateTime LastSaved { get; set; }

            /// <summary>
            /// Reads the file length on each access and returns 0 on any error, for example when
            /// the file is missing.
            /// </summary>
            public long Size
            {
                get
                {
                    try
                    {
                        return new System.IO.FileInfo(FilePath).Length;
                    }
                    catch
                    {
                        return 0;
                    }
                }
            }

            public string FilePath { get; set; }

            /// <summary>
            /// Returning the path makes log messages that format a project file show where it
            /// lives.
            /// </summary>
            public override string ToString()
            {
                return FilePath;
            }
        }

        private readonly ILogger<ProjectFileStorage> _logger;
        private readonly IJsonHelper _jsonHelper;
        private readonly Options _opts;

        public ProjectFileStorage(
            ILogger<ProjectFileStorage> logger,
            IOptions<Options> opts,
            IJsonHelper jsonHelper
        )
        {
            _logger = logger;
            _jsonHelper = jsonHelper;
            _opts = opts.Value;
        }

        public class Options
        {
            public string Extension { get; set; }
            public string ProjectFolder { get; set; }
            public string ProjectListPath { get; set; }
        }

        private string FilePath(IProjectFile projectFile)
        {
            // Throws InvalidCastException for any IProjectFile that was not created by this class.
            return ((MyProjectFile)projectFile).FilePath;
        }

        /// <summary>
        /// Returns null when the file is missing or cannot be opened. Open errors are logged, not
        /// thrown.
        /// </summary>
        public Stream Load(IProjectFile projectFile)
        {
            var file = projectFile as MyProjectFile;
            try
            {
                if (File.Exists(file.FilePath))
                {
                    return File.OpenRead(file.FilePath);
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error loading project from disk: " + file.FilePath);
            }

            return null;
        }

        private string RemoveIllegalPathChars(string filename)
        {
            // Replaces each invalid file-name character with a space, for example "a:b" becomes "a
            // b".
            return string.Join(" ", filename.Split(Path.GetInvalidFileNameChars()));
        }

        /// <summary>
        /// Tries "name.ext" first, then "name-0.ext", "name-1.ext" and so on until a free path is
        /// found. The returned handle has only its path set.
        /// </summary>
        private IProjectFile GetUnique(string folder, string name)
        {
            name = RemoveIllegalPathChars(name);
            var destpath = Path.Combine(folder, $"{name}.{_opts.Extension}");
            var num = 0;
            while (File.Exists(destpath))
            {
                destpath = Path.Combine(folder, $"{name}-{num++}.{_opts.Extension}");
            }

            return new MyProjectFile
            {
                FilePath = destpath
            };
        }

        /// <summary>
        /// Makes no check that the file exists and does not fill in Id or Name.
        /// </summary>
        public IProjectFile GetFileForPath(string path)
        {
            return new MyProjectFile
            {
                FilePath = path
            };
        }

        public IProjectFile GetUniqueFile(string name, string dir)
        {
            return GetUnique(dir ?? _opts.ProjectFolder, name);
        }

        public void Save(IProjectFile projectFile, Stream content)
        {
            // Creates the default project folder even when this file's path is somewhere else.
            Directory.CreateDirectory(_opts.ProjectFolder);

            try
            {
                // FileMode.Create truncates an existing file. Write errors are logged and thrown
                // on, so the caller does not take a partly written project as saved.
                using (var f = File.Open(FilePath(projectFile), FileMode.Create))
                {
                    content.CopyTo(f);
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error saving project to disk: " + FilePath(projectFile));
                throw;
            }
        }

        public bool IsSameFile(IProjectFile a, IProjectFile b)
        {
            var fa = Path.GetFullPath(FilePath(a));
            var fb = Path.GetFullPath(FilePath(b));
            // Paths are compared in full form and case-insensitively, so relative paths and paths
            // that differ only in case count as the same file.
            return string.Equals(fa, fb, StringComparison.OrdinalIgnoreCase);
        }

        public bool Exists(IProjectFile file)
        {
            return File.Exists(FilePath(file));
        }

        public string GetPhysicalPath(IProjectFile file)
        {
            return FilePath(file);
        }

        public string GetPhysicalDir(IProjectFile file)
        {
            return Path.GetDirectoryName(FilePath(file));
        }

        public string GetPhysicalFileNameNoExt(IProjectFile file)
        {
            return Path.GetFileNameWithoutExtension(FilePath(file));
        }

        public void Delete(IProjectFile file)
        {
            // A missing file is a no-op, not an error.
            if (File.Exists(FilePath(file)))
            {
                File.Delete(FilePath(file));
            }
        }

        /// <summary>
        /// Returns null both when the file is missing and when it cannot be read or parsed, so
        /// LoadList can try its next source.
        /// </summary>
        private IList<IProjectFile> TryLoadProjectList(string path)
        {
            try
            {
                if (File.Exists(path))
                {
                    var txt = File.ReadAllText(path);
                    return _jsonHelper.Deserialize<Dictionary<string, MyProjectFile>>(txt).Values.Cast<IProjectFile>().ToList();
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Failed to load project list");
            }

            return null;
        }

        private void ScanProjectDir(IList<IProjectFile> dest)
        {
            foreach (var f in Directory.GetFiles(_opts.ProjectFolder, $"*.{_opts.Extension}"))
            {
                var pf = GetFileForPath(f);
                if (!dest.Any(_f => IsSameFile(pf, _f)))
                {
                    dest.Add(pf);
                }
            }
        }

        public IList<IProjectFile> LoadList()
        {
            var ret = TryLoadProjectList(_opts.ProjectListPath);
            if (ret == null)
            {
                // The ".tmp" copy exists when a save stopped after writing it but before moving it
                // into place.
                ret = TryLoadProjectList($"{_opts.ProjectListPath}.tmp");
            }

            if (ret == null)
            {
                ret = new List<IProjectFile>();
            }

            // Filter out missing files
            ret = ret.Where(f => File.Exists(FilePath(f))).ToList();
            return ret;
        }

        public void SaveList(IList<IProjectFile> projectList)
        {
            try
            {
                int cnt = 0;
                var d = projectList
                   .Where(f => File.Exists(FilePath(f))) // Filter out missing files
                   .ToDictionary(p => $"I{cnt++}", p => p); // Add I before integer values for keys to make sure numbers become strings
                // Each entry keeps its Id, Name, dates and path. Size is a read-only property
                // computed from the file.
                var json = _jsonHelper.Serialize(d, true, true);
                File.WriteAllText(_opts.ProjectListPath + ".tmp", json);
                // File.Delete does not throw when the file is missing, so the first save works
                // with no existing list. If the process stops between the delete and the move,
                // LoadList still finds the ".tmp" copy.
                File.Delete(_opts.ProjectListPath);
                File.Move(_opts.ProjectListPath + ".tmp", _opts.ProjectListPath);
            }
            catch (Exception ex)
            {
                // List save errors are only logged, and the previous list or its ".tmp" copy stays
                // on disk.
                _logger.LogError(ex, "Failed to save project list");
            }
        }
    }
}
