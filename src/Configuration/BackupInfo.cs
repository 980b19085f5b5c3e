using MediaBrowser.Model.Dto;
using MediaBrowser.Model.IO;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace MBBackup.Configuration {
    public class BackupInfo {
        public string Name { get; set; }
        public string FullPath { get; set; }
        public DateTimeOffset Date { get; set; }
        public string Profile { get; set; }
        public bool IsAuto { get; set; }
        public bool BackedupSystemConfig { get; set; }
        public bool BackedupNotificationSettings { get; set; }
        public bool BackedupAutoOrganizeSettings { get; set; }
        public bool BackedupLiveTvSettings { get; set; }
        public bool BackedupPlugins { get; set; }
        public bool BackedupTaskSchedules { get; set; }
        public bool BackedupChannelDlSettings { get; set; }
        public bool BackedupDlnaSettings { get; set; }
        public bool BackedupSubtitleSettings { get; set; }
        public bool BackedupLibrary { get; set; }
        public bool BackedupPlaylists { get; set; }
        public bool BackedupCollections { get; set; }
        public List<string> BackedupUsers { get; set; }
        public List<string> AvailableUsers { get; set; }
        public List<string> ExistingUsers { get; set; }
        public List<Tuple<string, string>> BackedupUserData { get; set; }
        public string PackageRuntime { get; set; }

        // Written to backupinfo.json by the full backup and read back when the backups are listed.
        public string ServerVersion { get; set; }
        public string PluginVersion { get; set; }
        public bool CanRestore { get; set; }
        public DateTimeOffset DateCreated { get; set; }
        public bool IsFullBackup { get; set; }
        public NameIdPair[] Users { get; set; }

        public BackupInfo() {
        }

        public BackupInfo(string path, IFileSystem fileSystem) {
            FullPath = path;
            var fs = fileSystem;
            Name = Path.GetFileName(path);

            BackedupUsers = new List<string>();
            BackedupUserData = new List<Tuple<string, string>>();

            if (fs.DirectoryExists(path)) {
                var logPath = Path.Combine(path, "Backup.log");

                // Old backups won't have a log, so use the creation date
                Date = fs.FileExists(logPath) ? fs.GetCreationTimeUtc(logPath) : fs.GetCreationTimeUtc(path);
                Profile = fs.ReadAllText(Path.Combine(path, "profile.txt"));
                BackedupSystemConfig = fs.FileExists(Path.Combine(path, Path.GetFileName(ServerEntryPoint.Instance.ApplicationPaths.SystemConfigurationFilePath) ?? "system.xml"));
                BackedupNotificationSettings = fs.FileExists(Path.Combine(path, "notifications.xml"));
                BackedupAutoOrganizeSettings = fs.FileExists(Path.Combine(path, "autoorganize.xml"));
                BackedupLiveTvSettings = fs.FileExists(Path.Combine(path, "livetv.xml"));
                BackedupPlugins = fs.DirectoryExists(Path.Combine(path, "plugins"));
                BackedupTaskSchedules = fs.DirectoryExists(Path.Combine(path, "ScheduledTasks"));
                BackedupChannelDlSettings = fs.FileExists(Path.Combine(path, "channels.xml"));
                BackedupDlnaSettings = fs.FileExists(Path.Combine(path, "dlna.xml"));
                BackedupSubtitleSettings = fs.FileExists(Path.Combine(path, "subtitles.xml"));
                BackedupLibrary = fs.DirectoryExists(Path.Combine(path, "library"));
                BackedupPlaylists = fs.DirectoryExists(Path.Combine(path, "playlists"));
                BackedupCollections = fs.DirectoryExists(Path.Combine(path, "collections"));
                IsAuto = path.Contains("- Auto");

                var userFolderPath = Path.Combine(path, "users");
                if (fs.DirectoryExists(userFolderPath)) {
                    BackedupUsers.AddRange(fs.GetDirectoryPaths(userFolderPath, false).Select(Path.GetFileName));
                }

                var userdataFolderPath = Path.Combine(path, "userdata");
                if (fs.DirectoryExists(userdataFolderPath)) {
                    ExistingUsers = ServerEntryPoint.Instance.UserManager.Users.Select(u => u.Name).ToList();
                    AvailableUsers = ExistingUsers.Concat(BackedupUsers).Distinct().ToList();
                    BackedupUserData.AddRange(fs.GetDirectoryPaths(userdataFolderPath, false).Select(d => GetUserTuple(Path.GetFileName(d))));
                }

                try {
                    PackageRuntime = fs.ReadAllText(Path.Combine(path, "packageruntime.dat"));
                } catch (FileNotFoundException) {
                    // No runtime file; the default below applies
                }

                if (string.IsNullOrWhiteSpace(PackageRuntime)) {
                    PackageRuntime = "netframework";
                }
            } else {
                Plugin.Logger.Error("Attempt to create backup info with invalid path {0}", path);
            }
        }

        private Tuple<string, string> GetUserTuple(string userName) {
            return new Tuple<string, string>(userName, AvailableUsers.Contains(userName) ? userName : "");
        }
    }
}
