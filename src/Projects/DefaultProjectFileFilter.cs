using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Linq.Expressions;
using Com.Lego.Flipper.Windows.Configuration.Types;

namespace Com.Lego.Flipper.Windows.Projects
{
    /// <summary>
    /// Dropped files go through the same filter for the drop check and the handling, so only
    /// supported files reach the project service.
    /// </summary>
    class ProjectFileDropHandler : IFileDropHandler
    {
        private readonly IProjectFileFilter _filter;
        private readonly IProjectService _projectService;

        public ProjectFileDropHandler(IProjectFileFilter filter, IProjectService projectService)
        {
            _filter = filter;
            _projectService = projectService;
        }
        
        public bool AllowDrop(string[] paths)
        {
            // The drop is refused when no path has a supported extension.
            return _filter.Apply(paths).Any();
        }

        public void HandleFilesDropped(string[] paths)
        {
            var files = _filter.Apply(paths);
            _projectService.HandleFilesDropped(files);
        }
    }
    
    class DefaultProjectFileFilter : IProjectFileFilter
    {
        private readonly List<string> _supportedExtensions;

        public DefaultProjectFileFilter(AppConfiguration cfg)
        {
            // Extensions are stored with a leading dot to match Path.GetExtension
            _supportedExtensions = cfg.FileAssociations
                .Select(fa => fa.Ext)
                .Select(x => "." + x)
                .ToList();
        }
        
        /// <summary>
        /// The match ignores case, as Windows does, so ".LLSP" matches "llsp"; a path with no
        /// extension gives "" and never matches.
        /// </summary>
        public string[] Apply(string[] paths)
        {
            return paths
                .Where(p => _supportedExtensions.Contains(Path.GetExtension(p), StringComparer.OrdinalIgnoreCase))
                .ToArray();
        }
    }
}
