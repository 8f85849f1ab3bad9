/*
 * Passes every lookup to the inner provider after putting its path through the given function, so
 * files, directory listings and change watches are all looked up under the rewritten path; any
 * exception from the function goes to the caller.
 */
using System;
using Microsoft.Extensions.FileProviders;
using Microsoft.Extensions.Primitives;

namespace Com.Lego.Flipper.Windows.Content.Providers
{
    /// <summary>
    /// Answers every lookup with what the inner provider answers for the rewritten path.
    /// </summary>
    public class RewritePathWebContentProvider : IWebContentProvider
    {
        private readonly IWebContentProvider _inner;
        private readonly Func<string, string> _rewrite;

        public RewritePathWebContentProvider(IWebContentProvider inner, Func<string, string> rewrite)
        {
            _inner = inner;
            _rewrite = rewrite;
        }

        public IFileInfo GetFileInfo(string subpath) => _inner.GetFileInfo(_rewrite(subpath));

        public IDirectoryContents GetDirectoryContents(string subpath) => _inner.GetDirectoryContents(_rewrite(subpath));

        /// <summary>
        /// The watch filter goes through the same function, so that function must also cope with
        /// glob patterns as well as plain paths.
        /// </summary>
        public IChangeToken Watch(string filter) => _inner.Watch(_rewrite(filter));
    }
}
