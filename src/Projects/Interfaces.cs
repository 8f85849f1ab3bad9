/*
 * Declares the contracts for handling projects. IFileDropHandler decides whether dropped paths are
 * accepted and then handles them. IProjectService addresses projects by string id for listing,
 * saving, moving, deleting and reading. IProjectStorage works on IProjectFile objects, maps them
 * to physical paths and loads and saves the project list. IProjectFileLoader reads a project
 * stream to get metadata, or copies its program or the whole project into a destination stream.
 */
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;

namespace Com.Lego.Flipper.Windows.Projects
{
    // Project Service
    public interface IFileDropHandler
    {
        bool AllowDrop(string[] paths);
        void HandleFilesDropped(string[] paths);
    }

    public interface IProjectEventHandler
    {
        void OpenProjects(List<string> ids);
    }

    // File Loader & Related
    public interface IProjectFile
    {
        string Id { get; set; }
        string Name { get; set; }
        System.DateTime Created { get; set; }
        System.DateTime LastSaved { get; set; }
        /// <summary>
        /// Read-only, unlike the other members, which are all settable.
        /// </summary>
        long Size { get; }
    }

    public interface IProjectFileLoader
    {
        Task<ProjectMetaData> LoadMetaDataAsync(Stream projstream);
        /// <summary>
        /// Writes into the caller's destination stream; the bool result reports whether a program
        /// was copied.
        /// </summary>
        Task<bool> CopyProgramToAsync(Stream projstream, Stream dest);
        /// <summary>
        /// The overrides are an untyped object, so any shape can be passed in.
        /// </summary>
        Task CopyProjectToAsync(Stream projstream, Stream dest, object manifestOverrides);
    }


    // Project Service
    public interface IProjectService
    {
        void Initialize();

        IEnumerable<IProjectFile> GetProjectList();
        void Save(string id, string name, Stream content);
        /// <summary>
        /// Returns a string, unlike Save, which returns nothing.
        /// </summary>
        string SaveAs(string id, string path, Stream content);
        void MoveTo(string id, string newdir);
        void Delete(string id);
        string GetIcon(string id);
        string GetManifest(string id);
        string GetName(string id);
        string GetPhysicalPath(string id);
        /// <summary>
        /// Both getters fill the stream the caller supplies instead of returning one, and report
        /// the outcome as a bool.
        /// </summary>
        Task<bool> GetProgramAsync(string id, Stream stream);
        Task<bool> GetProjectAsync(string id, Stream stream);
        void HandleFilesDropped(string[] validPaths);
        void HandleFilesFromCmdLine(string[] validPaths);
        List<string> InitialProjects { get; }
    }

    // Storage
    public interface IProjectStorage
    {
        IProjectFile GetFileForPath(string path);
        /// <summary>
        /// The directory is optional and defaults to null.
        /// </summary>
        IProjectFile GetUniqueFile(string name, string dir = null);
        void Save(IProjectFile file, Stream content);
        Stream Load(IProjectFile projectFile);
        void Delete(IProjectFile file);
        string GetPhysicalPath(IProjectFile file);
        string GetPhysicalDir(IProjectFile file);
        string GetPhysicalFileNameNoExt(IProjectFile file);
        /// <summary>
        /// Compares two file objects through the storage layer rather than by reference.
        /// </summary>
        bool IsSameFile(IProjectFile a, IProjectFile b);
        bool Exists(IProjectFile file);
        IList<IProjectFile> LoadList();
        void SaveList(IList<IProjectFile> projects);
    }
}
