/*
 * Compares two directory trees by relative path and sorts the entries into groups: files only on
 * the left, files on both sides whose size or write time differ, files only on the right, and
 * folders only on either side. Each root is listed into dictionaries keyed by the path text after
 * the root, and the two sides' dictionaries are then matched against each other. Sync uses the
 * result to decide what to copy and what to delete.
 */
using MediaBrowser.Model.IO;
using MediaBrowser.Model.Logging;
using System;
using System.Collections.Generic;
using System.Linq;
using DirectoryNotFoundException = System.IO.DirectoryNotFoundException;

namespace MBBackup.Sync
{
    class Folders
    {
        private IFileSystem FileSystem;
        private ILogger Logger;

        public Folders(IFileSystem fileSystem, ILogger logger)
        {
            FileSystem = fileSystem;
            Logger = logger;
        }

        /// <summary>
        /// Left is the source and right the destination as Sync uses it. Keys are compared
        /// ordinally, so "A.txt" and "a.txt" count as different files.
        /// </summary>
        public FolderDiffResults DiffFolders(string leftRoot, string rightRoot, bool recursive)
        {
            var leftFiles = new Dictionary<string, FileSystemMetadata>(StringComparer.Ordinal);
            var leftFolders = new Dictionary<string, FileSystemMetadata>(StringComparer.Ordinal);
            GetRelativePathsOfAllFiles(leftRoot, recursive, leftFiles, leftFolders);

            var rightFiles = new Dictionary<string, FileSystemMetadata>(StringComparer.Ordinal);
            var rightFolders = new Dictionary<string, FileSystemMetadata>(StringComparer.Ordinal);
            GetRelativePathsOfAllFiles(rightRoot, recursive, rightFiles, rightFolders);

            var leftOnlyFiles = new List<Tuple<string, FileSystemMetadata>>();
            var changedFiles = new List<Tuple<FileSystemMetadata, FileSystemMetadata>>();
            var rightOnlyFiles = new List<FileSystemMetadata>();

            // ToArray materializes the common keys before removal, since removing from a
            // dictionary while Intersect still enumerates its keys would throw.
            foreach (var folder in leftFolders.Keys.Intersect(rightFolders.Keys, StringComparer.Ordinal).ToArray())
            {
                leftFolders.Remove(folder);
                rightFolders.Remove(folder);
            }

            foreach (KeyValuePair<string, FileSystemMetadata> file in leftFiles)
            {
                FileSystemMetadata rightFile;
                if (rightFiles.TryGetValue(file.Key, out rightFile))
                {
                    if (!Sync.AreContentsIdentical(file.Value, rightFile))
                    {
                        changedFiles.Add(new Tuple<FileSystemMetadata, FileSystemMetadata>(file.Value, rightFile));
                    }
                }
                else
                {
                    // Left-only files keep their relative path because the caller needs it to
                    // build the target path; right-only entries need only their full path for
                    // deletion.
                    leftOnlyFiles.Add(new Tuple<string, FileSystemMetadata>(file.Key, file.Value));
                }
            }

            foreach (KeyValuePair<string, FileSystemMetadata> file in rightFiles)
            {
                if (!leftFiles.ContainsKey(file.Key))
                {
                    rightOnlyFiles.Add(file.Value);
                }
            }

            return new FolderDiffResults(
                leftOnlyFiles,
                changedFiles,
                rightOnlyFiles,
                leftFolders.Select(i => new Tuple<string, FileSystemMetadata>(i.Key, i.Value)).ToList(),
                rightFolders.Values.ToList());
        }

        /// <summary>
        /// The relative path is the text after the root's length. For example, root "/src" and
        /// entry "/src/a/b.txt" give "/a/b.txt"; a trailing separator on the root would drop the
        /// leading one.
        /// </summary>
        private void GetRelativePathsOfAllFiles(string rootFolder, bool recursive, Dictionary<string, FileSystemMetadata> files, Dictionary<string, FileSystemMetadata> folders)
        {
            try
            {
                var entries = FileSystem.GetFileSystemEntries(rootFolder, recursive).ToArray();

                var start = rootFolder.Length;
                foreach (var entry in entries)
                {
                    var entryPath = entry.FullName.Substring(start);

                    if (entry.IsDirectory)
                    {
                        folders[entryPath] = entry;
                    }
                    else
                    {
                        files[entryPath] = entry;
                    }
                }
            }
            catch (DirectoryNotFoundException)
            {
                // A missing root leaves both dictionaries empty, so it diffs as an empty tree;
                // other errors are logged and rethrown.
                return;
            }
            catch (Exception ex)
            {
                Logger.ErrorException("Error getting file contents of {0}", ex, rootFolder);
                throw;
            }
        }
    }
}
