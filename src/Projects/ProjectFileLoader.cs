/*
 * Reads a project stored as a zip archive in three ways: it pulls the icon and manifest text out
 * as metadata, copies the first program entry to another stream, or rebuilds the whole archive
 * into a new one with the manifest merged with overrides. Each operation walks the entries through
 * ForEachEntryAsync, which opens the source stream as a read-only archive and hands each entry to
 * a callback. The walk stops as soon as the callback returns true. Disposing that archive also
 * disposes the source stream, so each stream can feed one call only.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json.Linq;
using Com.Lego.Flipper.Windows.Util;

namespace Com.Lego.Flipper.Windows.Projects
{
    public class ProjectMetaData
    {
        public string Icon { get; set; }
        public string Manifest { get; set; }
    }
    
    public class DefaultProjectFileLoader : IProjectFileLoader
    {
        private readonly ILogger<DefaultProjectFileLoader> _logger;
        private readonly IJsonHelper _jsonHelper;

        private static class ProjectFileName
        {
            public const string Icon = "icon.svg";
            public const string Manifest = "manifest.json";
            public const string Scratch = "scratch.sb3";
            public const string Python = "projectbody.json";
        }
        
        public DefaultProjectFileLoader(ILogger<DefaultProjectFileLoader> logger, IJsonHelper jsonHelper)
        {
            _logger = logger;
            _jsonHelper = jsonHelper;
        }

        /// <summary>
        /// Only entries whose full name, lower-cased, equals a fixed root-level name are read, so
        /// "ICON.SVG" matches while "assets/icon.svg" and every other entry are skipped.
        /// </summary>
        async Task DeserializeEntryAsync(ProjectMetaData output, ZipArchiveEntry entry)
        {
            switch (entry.FullName.ToLower())
            {
                case ProjectFileName.Icon:
                    output.Icon = await GetStringAsync(entry);
                    break;
                case ProjectFileName.Manifest:
                    output.Manifest = await GetStringAsync(entry);
                    break;
            }
        }

        async Task<string> GetStringAsync(ZipArchiveEntry entry)
        {
            using (var entryStream = new StreamReader(entry.Open()))
            {
                return await entryStream.ReadToEndAsync();
            }
        }

        /// <summary>
        /// Returns true if the callback ended the walk early, or false if every entry was visited.
        /// </summary>
        private async Task<bool> ForEachEntryAsync(Stream projstream, Func<ZipArchiveEntry, Task<bool>> action)
        {
            using (var archive = new ZipArchive(projstream, ZipArchiveMode.Read))
            {
                foreach (var entry in archive.Entries)
                {
                    if (await action(entry))
                        return true;
                }
            }

            return false;
        }

        public async Task<ProjectMetaData> LoadMetaDataAsync(Stream projstream)
        {
            var output = new ProjectMetaData();
            // Returning true once both texts are set stops the walk early; if either file is
            // absent the whole archive is read and that property stays null.
            await ForEachEntryAsync(projstream, async entry =>
            {
                await DeserializeEntryAsync(output, entry);
                return output.Icon != null && output.Manifest != null;
            });
            
            return output;
        }

        /// <summary>
        /// The entry that wins is the first one in archive order whose lower-cased full name is in
        /// the array, not the first name in the array; false means nothing was written to dest,
        /// which is left open.
        /// </summary>
        public async Task<bool> CopyProgramToAsync(Stream projstream, Stream dest)
        {
            // First match is used
            string[] programs = { ProjectFileName.Scratch, ProjectFileName.Python };

            async Task<bool> CopyIfProgramEntry(ZipArchiveEntry entry)
            {
                if (programs.Contains(entry.FullName.ToLower()))
                {
                    using (var s = entry.Open())
                    {
                        await s.CopyToAsync(dest);
                    }
                    return true;
                }

                return false;
            }

            return await ForEachEntryAsync(projstream, CopyIfProgramEntry);
        }

        async Task CopyEntry(ZipArchiveEntry src, ZipArchiveEntry dest)
        {
            using (var sstream = src.Open())
            using (var dstream = dest.Open())
            {
                await sstream.CopyToAsync(dstream);
            }
        }
        
        /// <summary>
        /// The whole manifest is read as text, merged with the overrides by the JSON helper, and
        /// written to the new entry in place of the original bytes.
        /// </summary>
        async Task CopyManifest(ZipArchiveEntry src, ZipArchiveEntry dest, object manifestOverrides)
        {
            using (var srReader = new StreamReader(src.Open()))
            {
                string content = srReader.ReadToEnd();
                content = _jsonHelper.Merge(content, manifestOverrides);
                
                using (var swWriter = new StreamWriter(dest.Open()))
                {
                    await swWriter.WriteAsync(content);
                }
            }
        }
        
        /// <summary>
        /// Entries are written to the new archive in source order; disposing it at the end writes
        /// the archive's directory and closes dest, since leaveOpen is false.
        /// </summary>
        public async Task CopyProjectToAsync(Stream projstream, Stream dest, object manifestOverrides)
        {
            using (var outputzip = new ZipArchive(dest, ZipArchiveMode.Create, leaveOpen: false))
            {
                await ForEachEntryAsync(projstream, async entry =>
                {
                    // The full name keeps folder paths, and a folder entry stays a folder entry.
                    var outputEntry = outputzip.CreateEntry(entry.FullName, CompressionLevel.Fastest);
                    // Unlike the lookups above, this compares the entry's last path segment with
                    // exact case, so "sub/manifest.json" is merged while "Manifest.json" is copied
                    // unchanged.
                    if (entry.Name == ProjectFileName.Manifest)
                        await CopyManifest(entry, outputEntry, manifestOverrides);
                    else
                        await CopyEntry(entry, outputEntry);
                    
                    // Always false, so the walk visits every entry.
                    return false;
                });
            }
        }
    }
}
