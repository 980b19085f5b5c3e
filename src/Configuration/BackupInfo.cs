/*
 * Describes one backup folder, both for listing and as the posted restore settings. The path
 * constructor reads the folder: the date comes from Backup.log's creation time, or the folder's
 * own; the profile name comes from profile.txt; and each settings flag is set by whether its file
 * or subfolder exists. Users come from the subfolder names under "users", and each "userdata"
 * subfolder is paired with a matching name from the current server users and the backed-up users.
 * The package runtime is read from packageruntime.dat, with a fallback value. The parameterless
 * constructor lets ProfileRestoreRequest build the type from a request body.
 */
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
        /// <summary>
        /// Set only when a userdata folder exists; otherwise AvailableUsers and ExistingUsers stay
        /// null.
        /// </summary>
        public List<string> AvailableUsers { get; set; }
        public List<string> ExistingUsers { get; set; }
        /// <summary>
        /// Each pair holds a userdata folder name and the same name when it is a known user, or an
        /// empty string when it is not.
        /// </summary>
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
            Name = Path.GetFileName(path);

            BackedupUsers = new List<string>();
            BackedupUserData = new List<Tuple<string, string>>();

            // For a missing folder, only FullPath, Name and the two empty lists are set, and Date
            // keeps its default.
            if (fileSystem.DirectoryExists(path)) {
                var logPath = Path.Combine(path, "Backup.log");

                // Old backups won't have a log, so use the creation date
                Date = fileSystem.FileExists(logPath) ? fileSystem.GetCreationTimeUtc(logPath) : fileSystem.GetCreationTimeUtc(path);
                // Throws when profile.txt is absent; the listing drops such folders, but a
                // single-folder GET lets the error through.
                Profile = fileSystem.ReadAllText(Path.Combine(path, "profile.txt"));
                // The name is taken from the server's own config path, with "system.xml" used when
                // GetFileName returns null.
                BackedupSystemConfig = fileSystem.FileExists(Path.Combine(path, Path.GetFileName(ServerEntryPoint.Instance.ApplicationPaths.SystemConfigurationFilePath) ?? "system.xml"));
                BackedupNotificationSettings = fileSystem.FileExists(Path.Combine(path, ServerEntryPoint.NotificationsFile));
                BackedupAutoOrganizeSettings = fileSystem.FileExists(Path.Combine(path, ServerEntryPoint.AutoOrganizeFile));
                BackedupLiveTvSettings = fileSystem.FileExists(Path.Combine(path, ServerEntryPoint.LiveTvFile));
                BackedupPlugins = fileSystem.DirectoryExists(Path.Combine(path, "plugins"));
                BackedupTaskSchedules = fileSystem.DirectoryExists(Path.Combine(path, "ScheduledTasks"));
                BackedupChannelDlSettings = fileSystem.FileExists(Path.Combine(path, ServerEntryPoint.ChannelsFile));
                BackedupDlnaSettings = fileSystem.FileExists(Path.Combine(path, ServerEntryPoint.DlnaFile));
                BackedupSubtitleSettings = fileSystem.FileExists(Path.Combine(path, ServerEntryPoint.SubtitlesFile));
                BackedupLibrary = fileSystem.DirectoryExists(Path.Combine(path, "library"));
                BackedupPlaylists = fileSystem.DirectoryExists(Path.Combine(path, "playlists"));
                BackedupCollections = fileSystem.DirectoryExists(Path.Combine(path, "collections"));
                // This is an ordinal, case-sensitive substring test on the full path, not just the
                // folder name.
                IsAuto = path.Contains("- Auto");

                var userFolderPath = Path.Combine(path, "users");
                if (fileSystem.DirectoryExists(userFolderPath)) {
                    BackedupUsers.AddRange(fileSystem.GetDirectoryPaths(userFolderPath, false).Select(Path.GetFileName));
                }

                var userdataFolderPath = Path.Combine(path, "userdata");
                if (fileSystem.DirectoryExists(userdataFolderPath)) {
                    ExistingUsers = ServerEntryPoint.Instance.UserManager.Users.Select(u => u.Name).ToList();
                    // Distinct uses the default case-sensitive comparer. For example, existing
                    // {Ann, Bob} and backed up {Bob, Cy} give {Ann, Bob, Cy}.
                    AvailableUsers = ExistingUsers.Concat(BackedupUsers).Distinct().ToList();
                    // This must run after AvailableUsers is set, because GetUserTuple reads it.
                    // For example, folder "Bob" gives (Bob, Bob), and folder "Dee" gives (Dee,
                    // "").
                    BackedupUserData.AddRange(fileSystem.GetDirectoryPaths(userdataFolderPath, false).Select(d => GetUserTuple(Path.GetFileName(d))));
                }

                try {
                    // Only a missing file is tolerated; other read errors propagate to the caller.
                    PackageRuntime = fileSystem.ReadAllText(Path.Combine(path, "packageruntime.dat"));
                } catch (FileNotFoundException) {
                    // No runtime file; the default below applies
                }

                // Both a missing file and a blank one fall back to this value.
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
