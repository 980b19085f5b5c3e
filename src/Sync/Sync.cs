/*
 * Mirrors a source directory into a destination. It diffs the two trees, copies new and changed
 * files and whole new folders, and can optionally delete what exists only in the destination.
 * Filters by file name prefix, folder name and extension, plus fixed lists of folder and file
 * names, decide what is skipped. Files count as unchanged when their size and last write time
 * match. Most failures are logged and turned into a false result unless the caller asks for
 * exceptions. Several SyncDirectories overloads fill in defaults for the full one.
 */
using MediaBrowser.Model.IO;
using MediaBrowser.Model.Logging;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using IOPath = System.IO.Path;
using DirectoryNotFoundException = System.IO.DirectoryNotFoundException;
using FileNotFoundException = System.IO.FileNotFoundException;

namespace MBBackup.Sync
{
    public class Sync
    {
        private IFileSystem FileSystem;
        private ILogger Logger;
        private LogSeverity LogLevel;

        public Sync(IFileSystem fileSystem, ILogger logger, LogSeverity logLevel)
        {
            FileSystem = fileSystem;
            Logger = logger;
            LogLevel = logLevel;
        }

        /// <summary>
        /// Recursive and unfiltered; deletes destination-only entries and logs copy errors instead
        /// of throwing them.
        /// </summary>
        public void SyncDirectories(string source, string destination, CancellationToken cancellationToken)
        {
            SyncDirectories(source, destination, true, cancellationToken);
        }

        public void SyncDirectories(string source, string destination, bool deleteRightOnlyFiles, CancellationToken cancellationToken)
        {
            // Always recursive, with no filters, and errors are logged rather than thrown.
            SyncDirectories(source, destination, true, Array.Empty<string>(), Array.Empty<string>(), Array.Empty<string>(), deleteRightOnlyFiles, false, cancellationToken);
        }

        public void SyncDirectories(string source, string destination, string[] ignoreFileNames, string[] ignoreSubfolderNames, CancellationToken cancellationToken)
        {
            // Recursive; deletes destination-only entries and applies the given name filters with
            // no extension limit.
            SyncDirectories(source, destination, true, ignoreFileNames, ignoreSubfolderNames, Array.Empty<string>(), true, false, cancellationToken);
        }

        /// <summary>
        /// Folder names skipped at any depth, matched case-insensitively through IgnoreFolders.
        /// </summary>
        public static readonly string[] CompletelyIgnoreFolders = new string[]
        {
           ".wd_tv",
           "@eaDir",
           "eaDir",
           "#recycle",
           "#snapshot",
           "@Recycle",
           "@Recently-Snapshot",
           ".@__thumb",
           "$RECYCLE.BIN",
           "System Volume Information",
           ".grab",
           ".AppleDouble",
           ".DS_Store",
           ".Recycle.Bin",
           ".thumbs",
           ".thumb",
           "DfsrPrivate",
           "TempRec",
           "TempSBE",
           "TempSWMC",
           "iPod Photo Cache"
        };

        public static readonly string[] CompletelyIgnoreFiles = new string[]
        {
           ".DS_Store"
        };

        /// <summary>
        /// Built once from the arrays with case-insensitive keys, so lookups ignore letter case.
        /// </summary>
        public static Dictionary<string, string> IgnoreFiles = CompletelyIgnoreFiles
                .ToDictionary(i => i, i => i, StringComparer.OrdinalIgnoreCase);

        public static Dictionary<string, string> IgnoreFolders = CompletelyIgnoreFolders
                .ToDictionary(i => i, i => i, StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// A name is ignored when it starts with any given prefix, ignoring case (for example
        /// "thumb" skips "Thumbs.db"), or when it equals an entry of the fixed list, also ignoring
        /// case.
        /// </summary>
        private bool IgnoreFile(string filename, string[] ignoreFileNames)
        {
            foreach (string ignorePart in ignoreFileNames)
            {
                if (filename.StartsWith(ignorePart, StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }
            if (IgnoreFiles.ContainsKey(filename)) { return true; }
            return false;
        }

        /// <summary>
        /// True when any folder of the relative path is named in ignoreSubfolderNames or the fixed
        /// list, ignoring case, so nothing at or below such a folder is copied.
        /// </summary>
        private bool IgnoreFolder(string relativePath, string[] ignoreSubfolderNames)
        {
            // Splitting a path such as "/a/b" yields an empty first segment, which matches nothing
            // unless an empty name is listed.
            return relativePath.Split(IOPath.DirectorySeparatorChar, IOPath.AltDirectorySeparatorChar)
                .Any(name => ignoreSubfolderNames.Contains(name, StringComparer.OrdinalIgnoreCase) || IgnoreFolders.ContainsKey(name));
        }

        /// <summary>
        /// Order matters: the destination is created before diffing, new and changed files are
        /// copied, then new folders, and deletions come last. Limit extensions are compared
        /// case-insensitively to FileSystemMetadata.Extension, with a missing extension treated as
        /// empty. An empty limit list lets every extension through.
        /// </summary>
        public void SyncDirectories(string source, string destination, bool recursive, string[] ignoreFileNames, string[] ignoreSubfolderNames, string[] limitToFileExtensions, bool deleteRightOnlyFiles, bool throwExceptions, CancellationToken cancellationToken)
        {
            Logger.Info("SyncDirectories {0} to {1}. recursive: {2}. Limiting to file extensions: {3}", source, destination, recursive, limitToFileExtensions.Length == 0 ? "none" : string.Join(",", limitToFileExtensions));

            cancellationToken.ThrowIfCancellationRequested();

            // Creating the destination first gives the diff and the copies an existing target.
            FileSystem.CreateDirectory(destination);

            var diff = new Folders(FileSystem, Logger).DiffFolders(source, destination, recursive);

            cancellationToken.ThrowIfCancellationRequested();

            foreach (Tuple<string, FileSystemMetadata> file in diff.LeftOnlyFiles)
            {
                // File name rules apply only to new files. Changed files are copied even when their
                // name would be ignored, though not below an ignored folder.
                if (IgnoreFile(file.Item2.Name, ignoreFileNames) || IgnoreFolder(IOPath.GetDirectoryName(file.Item1), ignoreSubfolderNames))
                {
                    continue;
                }

                if (limitToFileExtensions.Length > 0 && !limitToFileExtensions.Contains(file.Item2.Extension ?? string.Empty, StringComparer.OrdinalIgnoreCase))
                {
                    continue;
                }

                cancellationToken.ThrowIfCancellationRequested();

                string targetFile = MakeFullPath(destination, file.Item1);

                // ensureDirectory is true because the file's parent folder may not yet exist in
                // the destination.
                TryCopyFile(file.Item2.FullName, targetFile, true, true, throwExceptions);
            }

            // Each pair holds the source file as Item1 and the destination file as Item2.
            foreach (Tuple<FileSystemMetadata, FileSystemMetadata> file in diff.ChangedFiles)
            {
                cancellationToken.ThrowIfCancellationRequested();

                if (limitToFileExtensions.Length > 0 && !limitToFileExtensions.Contains(file.Item2.Extension ?? string.Empty, StringComparer.OrdinalIgnoreCase))
                {
                    continue;
                }

                // The relative path is recovered by cutting the source prefix from the full source
                // path, which matches how Folders built its keys.
                if (IgnoreFolder(IOPath.GetDirectoryName(file.Item1.FullName.Substring(source.Length)), ignoreSubfolderNames))
                {
                    continue;
                }

                // Overwrites the existing destination file in place; its folder already exists, so
                // none is created.
                TryCopyFile(file.Item1.FullName, file.Item2.FullName, true, false, throwExceptions);
            }

            // Folders only on the source side are copied whole, with the same filters, passing
            // over ignored folder names at any depth.
            if (recursive)
            {
                foreach (Tuple<string, FileSystemMetadata> subFolder in diff.LeftOnlyFolders)
                {
                    if (IgnoreFolder(subFolder.Item1, ignoreSubfolderNames))
                    {
                        continue;
                    }

                    cancellationToken.ThrowIfCancellationRequested();

                    string targetFolder = MakeFullPath(destination, subFolder.Item1);

                    TryCopyDirectory(subFolder.Item2.FullName, targetFolder, ignoreFileNames, ignoreSubfolderNames, limitToFileExtensions, throwExceptions);
                }
            }

            // Destination-only files are deleted before destination-only folders, and folders are
            // removed with their contents. Delete failures are only logged, whatever
            // throwExceptions says.
            if (deleteRightOnlyFiles)
            {
                foreach (FileSystemMetadata file in diff.RightOnlyFiles)
                {
                    cancellationToken.ThrowIfCancellationRequested();

                    TryDeleteFile(file.FullName);
                }

                foreach (FileSystemMetadata dir in diff.RightOnlyFolders)
                {
                    cancellationToken.ThrowIfCancellationRequested();

                    TryDeleteDirectory(dir.FullName);
                }
            }
        }

        /// <summary>
        /// Plain concatenation: "/dst" + "/a/b.txt" gives "/dst/a/b.txt", since the relative part
        /// still starts with a separator.
        /// </summary>
        private string MakeFullPath(string root, string relative)
        {
            return root + relative;
        }

        /// <summary>
        /// Failures are logged and reported as false. CopyAll ignores the result, so later copies
        /// into a missing folder fail one by one.
        /// </summary>
        private bool TryCreateDirectory(string destination)
        {
            try
            {
                FileSystem.CreateDirectory(destination);
                return true;
            }
            catch (Exception ex)
            {
                Logger.ErrorException("Error creating directory {0}", ex, destination);
                return false;
            }
        }

        /// <summary>
        /// Any exception escaping CopyAll, such as one from listing the source, is logged and
        /// rethrown only when throwExceptions is set.
        /// </summary>
        private bool TryCopyDirectory(string source, string destination, string[] ignoreFileNames, string[] ignoreSubfolderNames, string[] limitToFileExtensions, bool throwExceptions)
        {
            Logger.Log(LogLevel, "TryCopyDirectory {0} to {1}", source, destination);

            try
            {
                CopyAll(source, destination, ignoreFileNames, ignoreSubfolderNames, limitToFileExtensions, throwExceptions);
                return true;
            }
            catch (Exception ex)
            {
                Logger.ErrorException("Error copying directory from {0} to {1}", ex, source, destination);
                if (throwExceptions) { throw; }
                return false;
            }
        }

        /// <summary>
        /// Lists one level at a time and recurses by hand, so the folder filter is checked on each
        /// subfolder name as it is reached.
        /// </summary>
        private void CopyAll(string source, string target, string[] ignoreFileNames, string[] ignoreSubfolderNames, string[] limitToFileExtensions, bool throwExceptions)
        {
            TryCreateDirectory(target);

            FileSystemMetadata[] entries = FileSystem.GetFileSystemEntries(source, false).ToArray();

            foreach (var entry in entries)
            {
                if (entry.IsDirectory) { continue; }

                if (IgnoreFile(entry.Name, ignoreFileNames))
                {
                    continue;
                }

                if (limitToFileExtensions.Length > 0 && !limitToFileExtensions.Contains(entry.Extension ?? string.Empty, StringComparer.OrdinalIgnoreCase))
                {
                    continue;
                }

                // No directory creation is requested because target was created at the top of this
                // call.
                TryCopyFile(entry.FullName, IOPath.Combine(target, entry.Name), true, false, throwExceptions);
            }

            // Files are copied first, then subfolders recurse, passing over ignored folder names.
            foreach (var dir in entries.Where(i => i.IsDirectory && !IgnoreFolder(i.Name, ignoreSubfolderNames)))
            {
                CopyAll(dir.FullName, IOPath.Combine(target, dir.Name), ignoreFileNames, ignoreSubfolderNames, limitToFileExtensions, throwExceptions);
            }
        }

        /// <summary>
        /// Reports missing source files in the log.
        /// </summary>
        public bool TryCopyFileIfChanged(string source, string destination, bool throwExceptions)
        {
            return TryCopyFileIfChanged(source, destination, true, throwExceptions);
        }

        public bool TryCopyFileIfChanged(string source, string destination, bool logIfNotFound, bool throwExceptions)
        {
            var sourceFile = FileSystem.GetFileInfo(source);
            var destinationFile = FileSystem.GetFileInfo(destination);

            // A copy is skipped only when both files exist and match by AreContentsIdentical, and
            // that case counts as success.
            if (sourceFile.Exists && destinationFile.Exists && AreContentsIdentical(sourceFile, destinationFile))
            {
                Logger.Log(LogLevel, "Files are identical, no need to copy again: {0} to {1}", source, destination);
                return true;
            }

            // Otherwise the destination folder is created if needed and the file is overwritten.
            return TryCopyFile(source, destination, logIfNotFound, true, throwExceptions);
        }

        /// <summary>
        /// Compares only length and last write time in UTC; file bytes are never read. For example,
        /// two 1,024-byte files with equal write times count as identical.
        /// </summary>
        public static bool AreContentsIdentical(FileSystemMetadata file1, FileSystemMetadata file2)
        {
            if (file1.Length != file2.Length)
            {
                return false;
            }

            if (!file1.LastWriteTimeUtc.Equals(file2.LastWriteTimeUtc))
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Returns true on success. A missing source returns false and is never rethrown, even with
        /// throwExceptions set, and is logged only when logIfNotFound is true. Other errors are
        /// logged and rethrown only when throwExceptions is set.
        /// </summary>
        public bool TryCopyFile(string source, string destination, bool logIfNotFound, bool ensureDirectory, bool throwExceptions)
        {
            Logger.Log(LogLevel, "TryCopyFile {0} to {1}", source, destination);

            try
            {
                if (ensureDirectory)
                {
                    FileSystem.CreateDirectory(FileSystem.GetDirectoryName(destination));
                }

                // The third argument allows overwriting an existing destination file.
                FileSystem.CopyFile(source, destination, true);
                return true;
            }
            catch (FileNotFoundException ex)
            {
                if (logIfNotFound)
                {
                    Logger.ErrorException("Error copying file from {0} to {1}", ex, source, destination);
                }
                return false;
            }
            catch (Exception ex)
            {
                Logger.ErrorException("Error copying file from {0} to {1}", ex, source, destination);
                if (throwExceptions) { throw; }
                return false;
            }
        }

        /// <summary>
        /// Deletes recursively; a directory that is already gone counts as success.
        /// </summary>
        public bool TryDeleteDirectory(string directory)
        {
            Logger.Log(LogLevel, "TryDeleteDirectory {0}", directory);

            try
            {
                FileSystem.DeleteDirectory(directory, true);
                return true;
            }
            catch (DirectoryNotFoundException)
            {
                return true;
            }
            catch (Exception ex)
            {
                Logger.ErrorException("Error deleting file {0}", ex, directory);
                return false;
            }
        }

        /// <summary>
        /// Any exception is logged and returns false rather than propagating.
        /// </summary>
        private bool TryDeleteFile(string file)
        {
            Logger.Log(LogLevel, "TryDeleteFile {0}", file);

            try
            {
                FileSystem.DeleteFile(file);
                return true;
            }
            catch (Exception ex)
            {
                Logger.ErrorException("Error deleting file {0}", ex, file);
                return false;
            }
        }
    }
}
