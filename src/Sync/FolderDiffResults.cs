using MediaBrowser.Model.IO;
using System;
using System.Collections.Generic;

namespace MBBackup.Sync
{
    /// <summary>
    /// Comparison result between a left and a right folder tree. Left-only items carry a string
    /// alongside their metadata, while right-only items carry metadata alone.
    /// </summary>
    public class FolderDiffResults
    {
        /// <summary>
        /// The lists are stored as given, without copying, so changes the caller makes to them show
        /// up here.
        /// </summary>
        public FolderDiffResults(List<Tuple<string, FileSystemMetadata>> leftOnlyFiles, List<Tuple<FileSystemMetadata,FileSystemMetadata>> changedFiles, List<FileSystemMetadata> rightOnlyFiles, List<Tuple<string,FileSystemMetadata>> leftOnlyFolders, List<FileSystemMetadata> rightOnlyFolders)
        {
            LeftOnlyFiles = leftOnlyFiles;
            ChangedFiles = changedFiles;
            RightOnlyFiles = rightOnlyFiles;
            LeftOnlyFolders = leftOnlyFolders;
            RightOnlyFolders = rightOnlyFolders;
        }

        /// <summary>
        /// Gets the left only files.
        /// </summary>
        /// <value>The left only files.</value>
        public List<Tuple<string, FileSystemMetadata>> LeftOnlyFiles { get; private set; }
        /// <summary>
        /// Gets the left only folders.
        /// </summary>
        /// <value>The left only folders.</value>
        public List<Tuple<string, FileSystemMetadata>> LeftOnlyFolders { get; private set; }
        /// <summary>
        /// Gets the changed files.
        /// </summary>
        /// <value>The changed files.</value>
        public List<Tuple<FileSystemMetadata, FileSystemMetadata>> ChangedFiles { get; private set; }
        /// <summary>
        /// Gets the right only files.
        /// </summary>
        /// <value>The right only files.</value>
        public List<FileSystemMetadata> RightOnlyFiles { get; private set; }
        /// <summary>
        /// Gets the right only folders.
        /// </summary>
        /// <value>The right only folders.</value>
        public List<FileSystemMetadata> RightOnlyFolders { get; private set; }
    }
}
