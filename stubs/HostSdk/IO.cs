// Stand-in for the media server's plug-in SDK: the file system service the plug-in reads and writes through.
using System;
using System.Collections.Generic;

namespace MediaBrowser.Model.IO
{
    public class FileSystemMetadata
    {
        /// <summary>The path exactly as the caller's folder prefixed it.</summary>
        public string FullName { get; set; }
        public string Name { get; set; }
        /// <summary>With its dot, e.g. ".db".</summary>
        public string Extension { get; set; }
        public long Length { get; set; }
        public DateTime LastWriteTimeUtc { get; set; }
        public bool IsDirectory { get; set; }
        public bool Exists { get; set; }
    }

    public interface IFileSystem
    {
        bool DirectoryExists(string path);
        bool FileExists(string path);
        DateTime GetCreationTimeUtc(string path);
        string ReadAllText(string path);
        void WriteAllText(string path, string text);
        void AppendAllText(string path, string text);
        IEnumerable<string> GetDirectoryPaths(string path, bool recursive);
        IEnumerable<FileSystemMetadata> GetDirectories(string path, bool recursive);
        /// <summary>Files and folders below path, each FullName starting with path as given.</summary>
        IEnumerable<FileSystemMetadata> GetFileSystemEntries(string path, bool recursive);
        FileSystemMetadata GetFileInfo(string path);
        void CreateDirectory(string path);
        void DeleteDirectory(string path, bool recursive);
        void DeleteFile(string path);
        void CopyFile(string source, string target, bool overwrite);
        string GetDirectoryName(string path);
        string GetFullPath(string path);
        bool AreEqual(string path1, string path2);
    }
}
