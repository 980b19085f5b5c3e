/*
 * Tests the plug-in's folder sync directly on real temporary folders through the host's file
 * system service, with Left as the source and Right as the target. xUnit creates a new instance
 * for each test, so each one gets its own root, which Dispose deletes. Files are written with set
 * timestamps because the sync compares files by length and last-write time. The tests cover change
 * detection, deletion of target-only entries, ignore lists, extension limits and a source that
 * cannot be listed.
 */
using MediaBrowser.Model.IO;
using MediaBrowser.Model.Logging;
using StandInHost;
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using Xunit;
using SyncEngine = MBBackup.Sync.Sync;

namespace MBBackup.Tests
{
    /// <summary>The rules of the folder sync that every backup and restore runs through.</summary>
    public sealed class SyncTests : IDisposable
    {
        /// <summary>
        /// A fixed past time, so a file stamped with it differs from one written now.
        /// </summary>
        private static readonly DateTime Then = new DateTime(2020, 1, 1, 0, 0, 0, DateTimeKind.Utc);
        private readonly string _root = Path.Combine(Path.GetTempPath(), "mbbackup-sync-" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// Aliased because the class is named Sync inside the Sync namespace.
        /// </summary>
        private readonly SyncEngine _sync = new SyncEngine(new FileSystem(), new Logger("test"), LogSeverity.Debug);

        private string Left => Path.Combine(_root, "left");
        private string Right => Path.Combine(_root, "right");

        private string Write(string root, string relativePath, string text, DateTime? lastWrite = null)
        {
            var path = Path.Combine(root, relativePath);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, text);
            // WriteAllText stamps the current time, so the time is set afterwards; the default of
            // now keeps that.
            File.SetLastWriteTimeUtc(path, lastWrite ?? DateTime.UtcNow);
            return path;
        }

        /// <summary>
        /// Checks for both kinds because a removed entry may have been a file or a folder.
        /// </summary>
        private bool InRight(string relativePath) => File.Exists(Path.Combine(Right, relativePath)) || Directory.Exists(Path.Combine(Right, relativePath));

        public void Dispose()
        {
            Directory.Delete(_root, true);
        }

        [Fact]
        public void ChangedFilesAreCopiedAndIdenticalOnesLeft()
        {
            Write(Left, "changed.txt", "new");
            // Both files are 3 characters long, so only the time differs: now on the left, Then on
            // the right. That difference alone must trigger the copy.
            var changed = Write(Right, "changed.txt", "old", Then);
            Write(Left, "same.txt", "abc", Then);
            // Same length and time count as identical, whatever the bytes.
            var same = Write(Right, "same.txt", "xyz", Then);

            _sync.SyncDirectories(Left, Right, CancellationToken.None);

            Assert.Equal("new", File.ReadAllText(changed));
            // The length is 3 on both sides and the time is Then on both, so the file is left
            // alone even though the bytes differ.
            Assert.Equal("xyz", File.ReadAllText(same));
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void RightOnlyEntriesAreDeletedOnlyWhenAsked(bool deleteRightOnlyFiles)
        {
            Write(Left, "kept.txt", "k");
            Write(Right, "extra.txt", "e");
            Write(Right, "extra/inner.txt", "e");

            // The theory runs both values. With true, the extra file and the extra folder with its
            // contents must go; with false, both stay.
            _sync.SyncDirectories(Left, Right, deleteRightOnlyFiles, CancellationToken.None);

            Assert.True(InRight("kept.txt"));
            Assert.Equal(!deleteRightOnlyFiles, InRight("extra.txt"));
            Assert.Equal(!deleteRightOnlyFiles, InRight("extra"));
        }

        [Fact]
        public void IgnoredFileNamesAreNotCopied()
        {
            Write(Left, "keep.txt", "k");
            Write(Left, "skip-me.txt", "s");
            // Not in the ignore list, yet expected to be skipped anyway.
            Write(Left, ".DS_Store", "d");
            Write(Left, "new/skip-too.txt", "s");

            // The entry "skip" keeps out skip-me.txt and new/skip-too.txt, so it matches part of a
            // name, not the whole name, and applies inside new folders too.
            _sync.SyncDirectories(Left, Right, new[] { "skip" }, Array.Empty<string>(), CancellationToken.None);

            Assert.True(InRight("keep.txt"));
            Assert.False(InRight("skip-me.txt"));
            Assert.False(InRight(".DS_Store"));
            Assert.False(InRight("new/skip-too.txt"));
        }

        [Fact]
        public void NothingAtOrBelowAnIgnoredFolderIsCopied()
        {
            // The @eaDir folder is not in the ignore list but is expected to be skipped too.
            Write(Left, "library/ab/abc/info.nfo", "nfo");
            Write(Left, "library/ab/abc/imagecache/x.jpg", "jpg");
            Write(Left, "library/ab/@eaDir/y.jpg", "jpg");
            Directory.CreateDirectory(Path.Combine(Right, "library", "ab"));

            // "imagecache" keeps out that folder and everything below it, even when it sits
            // several levels deep.
            _sync.SyncDirectories(Left, Right, Array.Empty<string>(), new[] { "imagecache" }, CancellationToken.None);

            Assert.True(InRight("library/ab/abc/info.nfo"));
            Assert.False(InRight("library/ab/abc/imagecache"));
            Assert.False(InRight("library/ab/@eaDir"));
        }

        /// <summary>Cannot list one folder, as a drive that denies access.</summary>
        private sealed class FailingFileSystem : FileSystem, IFileSystem
        {
            private readonly string _failing;

            public FailingFileSystem(string failing)
            {
                _failing = failing;
            }

            IEnumerable<FileSystemMetadata> IFileSystem.GetFileSystemEntries(string path, bool recursive)
            {
                // The call on the right of the colon goes to the base class's public method, not
                // back through this explicit interface member, so it does not recurse.
                return path == _failing ? throw new UnauthorizedAccessException() : GetFileSystemEntries(path, recursive);
            }
        }

        [Fact]
        public void SourceThatCannotBeListedStopsTheSyncAndDeletesNothing()
        {
            Write(Left, "a.txt", "a");
            Write(Right, "a.txt", "a");
            var sync = new SyncEngine(new FailingFileSystem(Left), new Logger("test"), LogSeverity.Debug);

            // The exception must reach the caller, and a.txt in the target must survive, so the
            // target is not cleaned out when the source listing fails.
            Assert.Throws<UnauthorizedAccessException>(() => sync.SyncDirectories(Left, Right, CancellationToken.None));
            Assert.True(InRight("a.txt"));
        }

        [Fact]
        public void ExtensionLimitCopiesOnlyThoseFiles()
        {
            Write(Left, "users.db", "u");
            Write(Left, "notes.txt", "n");
            Write(Left, "sub/other.db", "o");
            Write(Left, "sub/other.txt", "o");

            // The extension list holds ".db" with its dot, the same form
            // FileSystemMetadata.Extension uses. It must select files in subfolders as well as at
            // the top.
            _sync.SyncDirectories(Left, Right, true, Array.Empty<string>(), Array.Empty<string>(), new[] { ".db" }, false, false, CancellationToken.None);

            Assert.True(InRight("users.db"));
            Assert.True(InRight("sub/other.db"));
            Assert.False(InRight("notes.txt"));
            Assert.False(InRight("sub/other.txt"));
        }
    }
}
