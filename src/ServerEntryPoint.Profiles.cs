using MBBackup.Configuration;
using MediaBrowser.Controller.Entities;
using MediaBrowser.Model.Logging;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace MBBackup
{
    /// <summary>
    /// The extra databases of the full backup, and the profile backups and restores that
    /// ProfileHandler starts.
    /// </summary>
    public partial class ServerEntryPoint
    {
        /// <summary>
        /// Copies each *.db at the top of the data folder into the backup's data folder when that
        /// folder has no file of that name or an older one, so the copies the server wrote itself
        /// stay as written.
        /// </summary>
        private void BackupExtraDatabases(PluginConfiguration configuration, string backupFolder, Sync.Sync sync, CancellationToken cancellationToken)
        {
            var databases = FileSystem.GetFileSystemEntries(ApplicationPaths.DataPath, false)
                .Where(i => !i.IsDirectory && string.Equals(i.Extension, ".db", StringComparison.OrdinalIgnoreCase));

            foreach (var database in databases)
            {
                cancellationToken.ThrowIfCancellationRequested();

                var target = FileSystem.GetFileInfo(Path.Combine(backupFolder, "data", database.Name));
                if (!target.Exists || target.LastWriteTimeUtc < database.LastWriteTimeUtc)
                {
                    sync.TryCopyFile(database.FullName, target.FullName, true, true, false);
                }
            }
        }

        /// <summary>
        /// Writes a profile backup into a new "&lt;server name&gt; Backup - &lt;time&gt;" folder of the
        /// backup directory, in the layout that BackupInfo reads back.
        /// </summary>
        public async Task ExecuteBackup(BackupProfile profile, CancellationToken cancellationToken, IProgress<double> progress, bool throwExceptions)
        {
            await CheckFeatureAllowed(cancellationToken).ConfigureAwait(false);

            var backupDirectory = Plugin.Instance.Configuration.BackupDirectory;
            ValidateBackupDirectory(backupDirectory);

            var backupFolder = Path.Combine(backupDirectory, ApplicationHost.FriendlyName + " Backup - " + DateTime.Now.ToString("yyyyMMddHHmmss"));
            FileSystem.CreateDirectory(backupFolder);

            // The log comes first, as its creation time is the backup's date.
            var logPath = Path.Combine(backupFolder, "Backup.log");
            FileSystem.WriteAllText(logPath, "Backup with profile " + profile.Name + Environment.NewLine);
            FileSystem.WriteAllText(Path.Combine(backupFolder, "profile.txt"), profile.Name);

            var sync = new Sync.Sync(FileSystem, _logger, LogSeverity.Debug);

            var items = GetProfileItems(profile.BackupSystemConfig, profile.BackupNotificationSettings, profile.BackupAutoOrganizeSettings,
                profile.BackupLiveTvSettings, profile.BackupChannelDlSettings, profile.BackupDlnaSettings, profile.BackupSubtitleSettings,
                profile.BackupPlugins, profile.BackupTaskSchedules, profile.BackupLibrary, profile.BackupPlaylists, profile.BackupCollections);

            foreach (var item in items)
            {
                FileSystem.AppendAllText(logPath, item.Item1 + Environment.NewLine);
                CopyProfileItem(sync, item.Item1, Path.Combine(backupFolder, item.Item2), throwExceptions, cancellationToken);
            }

            foreach (var user in UserManager.Users.ToArray())
            {
                if (profile.BackupUsers)
                {
                    FileSystem.AppendAllText(logPath, "User " + user.Name + Environment.NewLine);
                    CopyProfileItem(sync, Path.Combine(ApplicationPaths.ConfigurationDirectoryPath, "users", user.Name), Path.Combine(backupFolder, "users", user.Name), throwExceptions, cancellationToken);
                }

                if (profile.BackupUserData)
                {
                    FileSystem.AppendAllText(logPath, "User data " + user.Name + Environment.NewLine);
                    var dataPath = Path.Combine(backupFolder, "userdata", user.Name, "userdata.json");
                    FileSystem.CreateDirectory(FileSystem.GetDirectoryName(dataPath));
                    JsonSerializer.SerializeToFile(UserDataManager.GetAllUserData(user.InternalId), dataPath);
                }
            }
        }

        /// <summary>
        /// Copies back what the info marks from the profile backup at its FullPath, which must lie
        /// inside the backup directory. Folders are synced without deleting what is only on the
        /// server, and the server is not restarted.
        /// </summary>
        public async Task ExecuteRestore(BackupInfo info, CancellationToken cancellationToken, IProgress<double> progress, bool throwExceptions)
        {
            await CheckFeatureAllowed(cancellationToken).ConfigureAwait(false);

            var backupFolder = CombineWithinFolder(Plugin.Instance.Configuration.BackupDirectory, info.FullPath);
            var sync = new Sync.Sync(FileSystem, _logger, LogSeverity.Info);

            var items = GetProfileItems(info.BackedupSystemConfig, info.BackedupNotificationSettings, info.BackedupAutoOrganizeSettings,
                info.BackedupLiveTvSettings, info.BackedupChannelDlSettings, info.BackedupDlnaSettings, info.BackedupSubtitleSettings,
                info.BackedupPlugins, info.BackedupTaskSchedules, info.BackedupLibrary, info.BackedupPlaylists, info.BackedupCollections);

            foreach (var item in items)
            {
                CopyProfileItem(sync, Path.Combine(backupFolder, item.Item2), item.Item1, throwExceptions, cancellationToken);
            }

            foreach (var userName in info.BackedupUsers ?? new List<string>())
            {
                CopyProfileItem(sync, Path.Combine(backupFolder, "users", userName), Path.Combine(ApplicationPaths.ConfigurationDirectoryPath, "users", userName), throwExceptions, cancellationToken);
            }

            // Each backed-up user's data goes to the existing user named as its target.
            var users = UserManager.Users.ToList();
            foreach (var map in (info.BackedupUserData ?? new List<Tuple<string, string>>()).Where(i => !string.IsNullOrEmpty(i.Item2)))
            {
                var user = users.FirstOrDefault(u => string.Equals(u.Name, map.Item2, StringComparison.OrdinalIgnoreCase));
                if (user == null)
                {
                    _logger.Error("Could not find target user {0} to restore user data.", map.Item2);
                    continue;
                }

                var data = JsonSerializer.DeserializeFromFile<UserItemData[]>(Path.Combine(backupFolder, "userdata", map.Item1, "userdata.json"));
                UserDataManager.SaveAllUserData(user.InternalId, data, CancellationToken.None);
                _logger.Info("Restored user data from {0} to {1}", map.Item1, user.Name);
            }
        }

        /// <summary>
        /// The server files and folders a profile backup can hold, each with its name in the
        /// backup, kept where the flag in the same place is set. The flags come in this order:
        /// system config, notifications, auto-organize, live TV, channels, DLNA, subtitles,
        /// plugins, task schedules, library, playlists, collections.
        /// </summary>
        private IEnumerable<Tuple<string, string>> GetProfileItems(params bool[] flags)
        {
            var paths = ApplicationPaths;
            var config = paths.ConfigurationDirectoryPath;

            var items = new[]
            {
                Tuple.Create(paths.SystemConfigurationFilePath, Path.GetFileName(paths.SystemConfigurationFilePath)),
                Tuple.Create(Path.Combine(config, NotificationsFile), NotificationsFile),
                Tuple.Create(Path.Combine(config, AutoOrganizeFile), AutoOrganizeFile),
                Tuple.Create(Path.Combine(config, LiveTvFile), LiveTvFile),
                Tuple.Create(Path.Combine(config, ChannelsFile), ChannelsFile),
                Tuple.Create(Path.Combine(config, DlnaFile), DlnaFile),
                Tuple.Create(Path.Combine(config, SubtitlesFile), SubtitlesFile),
                Tuple.Create(paths.PluginConfigurationsPath, "plugins"),
                Tuple.Create(Path.Combine(config, "ScheduledTasks"), "ScheduledTasks"),
                Tuple.Create(paths.RootFolderPath, "library"),
                Tuple.Create(Path.Combine(paths.DataPath, "playlists"), "playlists"),
                Tuple.Create(Path.Combine(paths.InternalMetadataPath, "collections"), "collections")
            };

            return items.Where((item, index) => flags[index]);
        }

        /// <summary>
        /// Syncs a folder, without deleting what is only at the target, or copies a file; a source
        /// that is missing is logged and passed over.
        /// </summary>
        private void CopyProfileItem(Sync.Sync sync, string source, string target, bool throwExceptions, CancellationToken cancellationToken)
        {
            if (FileSystem.DirectoryExists(source))
            {
                sync.SyncDirectories(source, target, true, Array.Empty<string>(), Array.Empty<string>(), Array.Empty<string>(), false, throwExceptions, cancellationToken);
            }
            else if (FileSystem.FileExists(source))
            {
                sync.TryCopyFile(source, target, true, true, throwExceptions);
            }
            else
            {
                _logger.Warn("Nothing to copy at {0}", source);
            }
        }
    }
}
