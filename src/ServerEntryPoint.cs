/*
 * Copies a media server's configuration, plugin settings, library root, chosen metadata folders,
 * playlists, timer files, identity files, databases and per-user data into one full-backup folder
 * under the configured backup directory, and copies them back on restore. ExecuteBackup wraps the
 * copy steps with a licence check and, when the host is new enough, sends a success or failure
 * notification. Restore copies files back at once but only records where the database files come
 * from. The host's Disposed event, subscribed in the constructor, then copies those databases into
 * the data folder and clears connect account fields if the server id was not restored. Backups are
 * found by reading backupinfo.json from each subfolder of the backup directory, and per-user data
 * can be restored onto chosen users.
 */
using MediaBrowser.Common;
using MediaBrowser.Common.Configuration;
using MediaBrowser.Common.Plugins;
using MediaBrowser.Common.Security;
using MediaBrowser.Controller;
using MediaBrowser.Controller.Configuration;
using MediaBrowser.Controller.Notifications;
using MediaBrowser.Controller.Plugins;
using MediaBrowser.Model.Configuration;
using MediaBrowser.Model.Connect;
using MediaBrowser.Model.Dto;
using MediaBrowser.Model.Globalization;
using MediaBrowser.Model.Logging;
using MediaBrowser.Model.Tasks;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using MBBackup.Sync;
using MediaBrowser.Common.Extensions;
using MediaBrowser.Controller.Entities;
using Emby.Notifications;
using MediaBrowser.Controller.Library;
using MediaBrowser.Model.IO;
using MediaBrowser.Model.Serialization;
using MBBackup.Api;
using MBBackup.Configuration;
using System.IO;
using MBBackup.Data;

namespace MBBackup
{
    public partial class ServerEntryPoint : IServerEntryPoint
    {
        /// <summary>
        /// Holds the most recently constructed entry point; it stays null until the host constructs
        /// one.
        /// </summary>
        public static ServerEntryPoint Instance { get; private set; }
        public ILibraryManager LibraryManager { get; private set; }

        public IFileSystem FileSystem { get; set; }
        public int CurrentProgress { get; private set; }

        public IServerApplicationPaths ApplicationPaths { get; set; }
        public IUserManager UserManager { get; set; }
        public IUserDataManager UserDataManager { get; set; }
        public IJsonSerializer JsonSerializer { get; set; }
        public IServerApplicationHost ApplicationHost { get; set; }
        public IXmlSerializer XmlSerializer { get; private set; }
        public IServerConfigurationManager ServerConfigurationManager { get; private set; }

        private readonly ITaskManager _taskManager;
        private INotificationManager NotificationManager { get; set; }
        private ILocalizationManager LocalizationManager { get; set; }

        public const string NotificationsFile = "notifications.xml";
        public const string AutoOrganizeFile = "autoorganize.xml";
        public const string LiveTvFile = "livetv.xml";
        /// <summary>
        /// Timer file names are joined under data/livetv both in the backup and in the server data
        /// path, so backup and restore use the same relative location.
        /// </summary>
        public const string LiveTvTimers = "timers.json";
        public const string LiveTvSeriesTimers = "seriestimers.json";
        public const string ChannelsFile = "channels.xml";
        public const string DlnaFile = "dlna.xml";
        public const string SubtitlesFile = "subtitles.xml";
        private ILogger _logger;

        private ISecurityManager _securityManager;

        public ServerEntryPoint(
            ITaskManager taskManager,
            ISecurityManager securityManager,
            ILibraryManager libraryManager,
            IUserDataManager userDataManager,
            IUserManager userManager,
            IFileSystem fileSystem,
            IServerApplicationPaths appPaths,
            ILogManager logManager,
            IJsonSerializer jsonSerializer,
            IServerApplicationHost appHost,
            IXmlSerializer xmlSerializer,
            IServerConfigurationManager serverConfigurationManager,
            INotificationManager notificationManager,
            ILocalizationManager localizationManager)
        {
            _taskManager = taskManager;
            LibraryManager = libraryManager;
            FileSystem = fileSystem;
            ApplicationPaths = appPaths;
            UserManager = userManager;
            UserDataManager = userDataManager;
            JsonSerializer = jsonSerializer;
            ApplicationHost = appHost;
            XmlSerializer = xmlSerializer;
            ServerConfigurationManager = serverConfigurationManager;

            _securityManager = securityManager;
            NotificationManager = notificationManager;
            LocalizationManager = localizationManager;

            // Plugin.Instance must already exist here, because its name selects the logger; the
            // same logger is then kept in Plugin.Logger and in _logger.
            Plugin.Logger = logManager.GetLogger(Plugin.Instance.Name);
            _logger = Plugin.Logger;
            Instance = this;

            // A restore finishes its database step only when the host is disposed, so without this
            // subscription the database path recorded by Restore would never be used.
            ApplicationHost.Disposed += OnAppHostDisposed;
        }

        public void Run()
        {
        }

        private static Version MinVersionForNotifications = new Version(4, 9, 0, 39);
        public static bool SupportsNotifications(IServerApplicationHost appHost)
        {
            return appHost.ApplicationVersion >= MinVersionForNotifications;
        }

        public async Task ExecuteBackup(PluginConfiguration configuration, CancellationToken cancellationToken, IProgress<double> progress)
        {
            // Evaluated once up front, so the success and failure paths use the same answer.
            var supportsNotifications = SupportsNotifications(ApplicationHost);

            try
            {
                await ExecuteBackupInternal(configuration, cancellationToken, progress).ConfigureAwait(false);

                if (supportsNotifications)
                {
                    NotificationManager.SendNotification(new NotificationRequest
                    {
                        Date = DateTimeOffset.UtcNow,
                        Title = string.Format(LocalizationManager.GetLocalizedString("BackupCompletedOn", ServerConfigurationManager.Configuration.UICulture), ApplicationHost.FriendlyName),
                        CancellationToken = cancellationToken,
                        EventId = "system.backupcompleted"
                    });
                }
            }
            catch (OperationCanceledException)
            {
                // Cancellation is rethrown untouched and sends no notification; without this
                // earlier handler, the general handler below would report it as a failed backup.
                throw;
            }
            catch (Exception ex)
            {
                if (supportsNotifications)
                {
                    // The failure notification's description is the exception message and stack
                    // trace, joined by a newline.
                    var msgList = new List<string>();
                    msgList.Add(ex.Message);
                    msgList.Add(ex.StackTrace);

                    NotificationManager.SendNotification(new NotificationRequest
                    {
                        Date = DateTimeOffset.UtcNow,
                        Description = string.Join("\n", msgList.ToArray()),
                        Title = string.Format(LocalizationManager.GetLocalizedString("BackupFailedOn", ServerConfigurationManager.Configuration.UICulture), ApplicationHost.FriendlyName),
                        CancellationToken = cancellationToken,
                        EventId = "system.backupfailed"
                    });
                }
                // Rethrown after notifying, so the caller still sees the failure.
                throw;
            }
        }

        private void ValidateBackupDirectory(string path)
        {
            ValidateBackupDirectory(path, FileSystem);
        }

        public static void ValidateBackupDirectory(string path, IFileSystem fileSystem)
        {
            // A relative path such as "backups" resolves against the process's current directory
            // to a different full path, so the comparison fails and the path is rejected. A full
            // path resolves to itself and passes.
            var fullPath = fileSystem.GetFullPath(path);
            if (!fileSystem.AreEqual(fullPath, path))
            {
                throw new ArgumentException("Relative backup path is not supported. Please configure a full path.");
            }
        }

        /// <summary>
        /// Every full backup uses this one subfolder name, so each run updates the same copy.
        /// GetBackupInfo and GetLightBackups tell full backups from other backups by this name,
        /// ignoring case.
        /// </summary>
        private const string FullBackupFolderName = "embyserver-backup-full";

        /// <summary>
        /// The licence check that every backup and restore starts with.
        /// </summary>
        private async Task CheckFeatureAllowed(CancellationToken cancellationToken)
        {
            if (!await _securityManager.IsFeatureAllowed("MBBackup", cancellationToken).ConfigureAwait(false))
            {
                throw new Exception("Emby Backup trial has expired. Please purchase Emby Premiere at https://premiere.example.");
            }
        }

        private async Task ExecuteBackupInternal(PluginConfiguration configuration, CancellationToken cancellationToken, IProgress<double> progress)
        {
            // The licence check runs first, so nothing is written when the feature is not allowed.
            // Cancellation is then checked once more before any copying starts.
            await CheckFeatureAllowed(cancellationToken).ConfigureAwait(false);

            cancellationToken.ThrowIfCancellationRequested();

            ValidateBackupDirectory(configuration.BackupDirectory);

            var backupFolder = Path.Combine(configuration.BackupDirectory, FullBackupFolderName);
            FileSystem.CreateDirectory(backupFolder);

            var paths = ApplicationPaths;

            var sync = new Sync.Sync(FileSystem, _logger, LogSeverity.Debug);

            sync.SyncDirectories(paths.ConfigurationDirectoryPath, Path.Combine(backupFolder, "config"), cancellationToken);

            sync.SyncDirectories(paths.PluginConfigurationsPath, Path.Combine(backupFolder, "plugins", "configurations"), cancellationToken);

            sync.SyncDirectories(paths.RootFolderPath, Path.Combine(backupFolder, "root"), cancellationToken);

            // No file names are excluded. The two cache folder names below are skipped inside
            // every metadata and playlist tree.
            var excludeFileNames = new string[] { };

            var excludeFolders = new string[] { "imagecache", "thumbnailcache" };

            // Each metadata tree is copied under the same name inside the backup's metadata
            // folder, which is the layout Restore reads back.
            sync.SyncDirectories(Path.Combine(paths.InternalMetadataPath, "collections"), Path.Combine(backupFolder, "metadata", "collections"), excludeFileNames, excludeFolders, cancellationToken);
            sync.SyncDirectories(Path.Combine(paths.InternalMetadataPath, "genres"), Path.Combine(backupFolder, "metadata", "genres"), excludeFileNames, excludeFolders, cancellationToken);
            sync.SyncDirectories(Path.Combine(paths.InternalMetadataPath, "musicgenres"), Path.Combine(backupFolder, "metadata", "musicgenres"), excludeFileNames, excludeFolders, cancellationToken);
            sync.SyncDirectories(Path.Combine(paths.InternalMetadataPath, "gamegenres"), Path.Combine(backupFolder, "metadata", "gamegenres"), excludeFileNames, excludeFolders, cancellationToken);
            sync.SyncDirectories(Path.Combine(paths.InternalMetadataPath, "studios"), Path.Combine(backupFolder, "metadata", "studios"), excludeFileNames, excludeFolders, cancellationToken);
            sync.SyncDirectories(Path.Combine(paths.InternalMetadataPath, "tags"), Path.Combine(backupFolder, "metadata", "tags"), excludeFileNames, excludeFolders, cancellationToken);
            sync.SyncDirectories(Path.Combine(paths.InternalMetadataPath, "views"), Path.Combine(backupFolder, "metadata", "views"), excludeFileNames, excludeFolders, cancellationToken);

            sync.SyncDirectories(Path.Combine(paths.DataPath, "playlists"), Path.Combine(backupFolder, "data", "playlists"), excludeFileNames, excludeFolders, cancellationToken);
            sync.SyncDirectories(Path.Combine(paths.DataPath, "userplaylists"), Path.Combine(backupFolder, "data", "userplaylists"), excludeFileNames, excludeFolders, cancellationToken);

            // Single files go through TryCopyFileIfChanged, which takes no cancellation token,
            // unlike the folder copies.
            sync.TryCopyFileIfChanged(
                Path.Combine(paths.DataPath, "livetv", LiveTvSeriesTimers),
                Path.Combine(backupFolder, "data", "livetv",
                    LiveTvSeriesTimers), false, false);

            sync.TryCopyFileIfChanged(
                Path.Combine(paths.DataPath, "livetv", LiveTvTimers),
                Path.Combine(backupFolder, "data", "livetv", LiveTvTimers),
                false, false);

            // connect.txt and device.txt are kept under data next to the databases. Restore copies
            // connect.txt back only after device.txt was restored.
            sync.TryCopyFileIfChanged(Path.Combine(paths.DataPath, "connect.txt"), Path.Combine(backupFolder, "data", "connect.txt"), false, false);

            sync.TryCopyFileIfChanged(Path.Combine(paths.DataPath, "device.txt"), Path.Combine(backupFolder, "data", "device.txt"), true, false);

            // The host writes its database copies into the backup's data folder. Unless UseFiles
            // names another folder, Restore later uses this folder as the source of the .db files
            // that are copied over on shutdown.
            ApplicationHost.BackupDatabases(Path.Combine(backupFolder, "data"));

            // BackupExtraDatabases gets the same sync object and backup folder, so any files it
            // writes belong to this full backup.
            BackupExtraDatabases(configuration, backupFolder, sync, cancellationToken);

            // When a metadata option is off, its folder is deleted from the backup instead of
            // being left stale. Restore syncs musicartists, musicalbums, library and people back
            // without checking these options.
            if (configuration.BackupMetadataMusicArtists)
            {
                sync.SyncDirectories(Path.Combine(paths.InternalMetadataPath, "musicartists"), Path.Combine(backupFolder, "metadata", "musicartists"), excludeFileNames, excludeFolders, cancellationToken);
            }
            else
            {
                sync.TryDeleteDirectory(Path.Combine(backupFolder, "metadata", "musicartists"));
            }

            if (configuration.BackupMetadataMusicAlbums)
            {
                sync.SyncDirectories(Path.Combine(paths.InternalMetadataPath, "musicalbums"), Path.Combine(backupFolder, "metadata", "musicalbums"), excludeFileNames, excludeFolders, cancellationToken);
            }
            else
            {
                sync.TryDeleteDirectory(Path.Combine(backupFolder, "metadata", "musicalbums"));
            }

            if (configuration.BackupMetadataLibrary)
            {
                sync.SyncDirectories(Path.Combine(paths.InternalMetadataPath, "library"), Path.Combine(backupFolder, "metadata", "library"), excludeFileNames, excludeFolders, cancellationToken);
            }
            else
            {
                sync.TryDeleteDirectory(Path.Combine(backupFolder, "metadata", "library"));
            }

            if (configuration.BackupMetadataPeople)
            {
                sync.SyncDirectories(Path.Combine(paths.InternalMetadataPath, "people"), Path.Combine(backupFolder, "metadata", "people"), excludeFileNames, excludeFolders, cancellationToken);
            }
            else
            {
                sync.TryDeleteDirectory(Path.Combine(backupFolder, "metadata", "people"));
            }

            var users = UserManager.Users.ToArray();

            // backupinfo.json is written only after every copy above has returned. GetAllBackups
            // lists only folders whose backupinfo.json can be read, so a run that threw earlier
            // writes no new info file. Users are ordered by SortName and identified by client id,
            // the same id that names each _users subfolder below.
            var info = new BackupInfo
            {
                ServerVersion = ApplicationHost.ApplicationVersion.ToString(),
                PluginVersion = Plugin.Instance.Version.ToString(),
                CanRestore = true,
                DateCreated = DateTimeOffset.UtcNow,
                IsFullBackup = true,
                Users = users.OrderBy(i => i.SortName).Select(i => new NameIdPair
                {
                    Name = i.Name,
                    Id = i.GetClientId()
                }).ToArray()
            };

            JsonSerializer.SerializeToFile(info, Path.Combine(backupFolder, "backupinfo.json"));

            foreach (var user in users)
            {
                // This _users/<client id>/userdata.json path is the one RestoreData reads when a
                // mapping's SourceUserId equals that client id.
                var dataPath = Path.Combine(backupFolder, "_users", user.GetClientId(), "userdata.json");
                FileSystem.CreateDirectory(FileSystem.GetDirectoryName(dataPath));

                try
                {
                    JsonSerializer.SerializeToFile(UserDataManager.GetAllUserData(user.InternalId), dataPath);
                }
                catch (Exception ex)
                {
                    // A failure for one user is logged and the loop goes on, so a bad user record
                    // fails neither the backup nor its completion notification.
                    _logger.ErrorException("Error backing up userdata to file", ex);
                }
            }
        }

        public BackupInfo GetBackupInfo(PluginConfiguration configuration)
        {
            // Never returns null: when no full backup is found, an empty BackupInfo is returned.
            return GetAllBackups(configuration).FirstOrDefault(i => string.Equals(i.Name, FullBackupFolderName, StringComparison.OrdinalIgnoreCase)) ?? new BackupInfo();
        }

        public BackupInfo[] GetLightBackups(PluginConfiguration configuration)
        {
            // Returns every listed backup whose folder name differs from the full-backup name,
            // ignoring case.
            return GetAllBackups(configuration).Where(i => !string.Equals(i.Name, FullBackupFolderName, StringComparison.OrdinalIgnoreCase)).ToArray();
        }

        public BackupInfo[] GetAllBackups(PluginConfiguration configuration)
        {
            var targetPath = configuration.BackupDirectory;

            // An unset backup directory yields an empty array without touching the file system.
            if (string.IsNullOrEmpty(targetPath))
            {
                return Array.Empty<BackupInfo>();
            }

            var list = new List<BackupInfo>();

            try
            {
                foreach (var folder in FileSystem.GetDirectories(targetPath, false).ToArray())
                {
                    var infoPath = Path.Combine(folder.FullName, "backupinfo.json");

                    try
                    {
                        // A subfolder without a readable backupinfo.json is skipped silently by
                        // the empty catch below.
                        var info = JsonSerializer.DeserializeFromFile<BackupInfo>(infoPath);

                        if (info != null)
                        {
                            // Name is replaced with the folder's name as found on disk, so name
                            // lookups in GetBackupInfo, GetLightBackups and GetBackupFolder match
                            // the real folders.
                            info.Name = folder.Name;
                            list.Add(info);
                        }
                    }
                    catch
                    {
                    }
                }
            }
            catch (DirectoryNotFoundException)
            {
            }
            catch (Exception ex)
            {
                _logger.ErrorException("Error getting directory contents", ex);
            }

            // A missing backup directory counts as having no backups. Any other listing error is
            // logged, and the backups collected up to that point are returned.
            return list.ToArray();
        }

        private string GetMetadataFolderFromBackup(string folder)
        {
            // Reads system.xml from the backup's config folder. A metadata path set there is
            // created and returned. A missing file, an unset path or a read error returns null,
            // and Restore then falls back to the server's internal metadata path.
            var systemConfigPath = Path.Combine(folder, "config", "system.xml");

            try
            {
                var systemConfig = (ServerConfiguration)XmlSerializer.DeserializeFromFile(typeof(ServerConfiguration), systemConfigPath);

                var metadataPath = systemConfig.MetadataPath;

                if (!string.IsNullOrEmpty(metadataPath))
                {
                    _logger.Info("Found metadata path in config file: {0}", metadataPath);
                    FileSystem.CreateDirectory(metadataPath);

                    return metadataPath;
                }
            }
            catch (FileNotFoundException)
            {
            }
            catch (DirectoryNotFoundException)
            {
            }
            catch (Exception ex)
            {
                _logger.ErrorException("Error reading config file from backup", ex);
            }

            return null;
        }

        private string GetBackupFolder(PluginConfiguration configuration, string name)
        {
            var enteredPath = configuration.BackupDirectory;

            if (!string.IsNullOrEmpty(name))
            {
                // A named backup must appear in the listing, so a folder without a readable
                // backupinfo.json is not found and null is returned. The path is built with the
                // folder's name as found on disk.
                var match = GetAllBackups(configuration).FirstOrDefault(backup =>
                    string.Equals(backup.Name, name, StringComparison.OrdinalIgnoreCase));

                return match == null ? null : Path.Combine(enteredPath, match.Name);
            }

            // With no name, the fixed full-backup path is returned without checking that it
            // exists.
            return Path.Combine(enteredPath, FullBackupFolderName);
        }

        /// <summary>
        /// Resolves relativePath under baseFolder and throws if it leaves that folder. With base
        /// "/b", "x/data" passes, while "../etc" resolves to "/etc" and throws. An absolute path is
        /// checked as it stands.
        /// </summary>
        internal static string CombineWithinFolder(string baseFolder, string relativePath)
        {
            var combined = Path.Combine(baseFolder, relativePath);
            // An empty base uses the current directory as the root, which matches how
            // Path.GetFullPath resolves the relative combined path.
            var root = string.IsNullOrEmpty(baseFolder) ? Directory.GetCurrentDirectory() : Path.GetFullPath(baseFolder);
            // The trailing separator stops a sibling folder that shares the prefix from passing.
            // With base "/b", root becomes "/b/", so "/bx/y" fails while "/b/x" passes.
            root = root.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
            var fullPath = Path.GetFullPath(combined);

            if (!fullPath.StartsWith(root, StringComparison.OrdinalIgnoreCase))
            {
                throw new ArgumentException("The restore files must be located inside the backup directory.");
            }

            // Returns the combined path, not the fully resolved one.
            return combined;
        }

        /// <summary>
        /// Set by Restore when the server id is not restored. It is read on host disposal to strip
        /// connect fields from the restored users database.
        /// </summary>
        private bool _clearEmbyConnectData;

        public async Task Restore(PluginConfiguration configuration, RestoreOptions options, CancellationToken cancellationToken)
        {
            await CheckFeatureAllowed(cancellationToken).ConfigureAwait(false);

            _logger.Info("Starting restore with options: {0}", JsonSerializer.SerializeToString(options));

            var backupFolder = GetBackupFolder(configuration, null);
            if (string.IsNullOrEmpty(backupFolder))
            {
                throw new ResourceNotFoundException("Backup not found.");
            }

            string databaseBackupPath;
            // UseFiles chooses another folder inside the backup directory as the source of the
            // database files. Without it, they come from the full backup's data folder, which
            // ApplicationHost.BackupDatabases filled.
            if (!string.IsNullOrEmpty(options.UseFiles))
            {
                databaseBackupPath = CombineWithinFolder(Plugin.Instance.Configuration.BackupDirectory, options.UseFiles);
            }
            else
            {
                databaseBackupPath = Path.Combine(Plugin.Instance.Configuration.BackupDirectory, FullBackupFolderName, "data");
            }

            var paths = ApplicationPaths;

            var sync = new Sync.Sync(FileSystem, _logger, LogSeverity.Info);

            // Folders are synced in the reverse direction of the backup. The metadata path is read
            // afterwards, but from the backup's own system.xml rather than the restored config.
            sync.SyncDirectories(Path.Combine(backupFolder, "config"), paths.ConfigurationDirectoryPath, false, cancellationToken);

            sync.SyncDirectories(Path.Combine(backupFolder, "plugins", "configurations"), paths.PluginConfigurationsPath, false, cancellationToken);

            sync.SyncDirectories(Path.Combine(backupFolder, "root"), paths.RootFolderPath, false, cancellationToken);

            var metadataPath = GetMetadataFolderFromBackup(backupFolder) ?? paths.InternalMetadataPath;
            _logger.Info("Restoring to metadata path: {0}", metadataPath);

            sync.SyncDirectories(Path.Combine(backupFolder, "metadata", "collections"), Path.Combine(metadataPath, "collections"), false, cancellationToken);
            sync.SyncDirectories(Path.Combine(backupFolder, "metadata", "genres"), Path.Combine(metadataPath, "genres"), false, cancellationToken);
            sync.SyncDirectories(Path.Combine(backupFolder, "metadata", "musicgenres"), Path.Combine(metadataPath, "musicgenres"), false, cancellationToken);
            sync.SyncDirectories(Path.Combine(backupFolder, "metadata", "gamegenres"), Path.Combine(metadataPath, "gamegenres"), false, cancellationToken);
            sync.SyncDirectories(Path.Combine(backupFolder, "metadata", "studios"), Path.Combine(metadataPath, "studios"), false, cancellationToken);
            sync.SyncDirectories(Path.Combine(backupFolder, "metadata", "tags"), Path.Combine(metadataPath, "tags"), false, cancellationToken);
            sync.SyncDirectories(Path.Combine(backupFolder, "metadata", "views"), Path.Combine(metadataPath, "views"), false, cancellationToken);

            sync.TryCopyFileIfChanged(Path.Combine(backupFolder, "data", "livetv", LiveTvSeriesTimers), Path.Combine(paths.DataPath, "livetv", LiveTvSeriesTimers), false, false);
            sync.TryCopyFileIfChanged(Path.Combine(backupFolder, "data", "livetv", LiveTvTimers), Path.Combine(paths.DataPath, "livetv", LiveTvTimers), false, false);

            sync.SyncDirectories(Path.Combine(backupFolder, "data", "playlists"), Path.Combine(paths.DataPath, "playlists"), false, cancellationToken);
            sync.SyncDirectories(Path.Combine(backupFolder, "data", "userplaylists"), Path.Combine(paths.DataPath, "userplaylists"), false, cancellationToken);

            // device.txt is copied before connect.txt, and connect.txt follows only when that copy
            // returns true. Otherwise, or when RestoreServerId is off, the flag makes
            // OnAppHostDisposed clear connect fields in the restored users database.
            if (options.RestoreServerId)
            {
                _logger.Info("Restoring server id");
                if (sync.TryCopyFileIfChanged(Path.Combine(backupFolder, "data", "device.txt"), Path.Combine(paths.DataPath, "device.txt"),
                                              true, false))
                {
                    sync.TryCopyFileIfChanged(Path.Combine(backupFolder, "data", "connect.txt"), Path.Combine(paths.DataPath, "connect.txt"), false, false);
                }
                else
                {
                    _logger.Warn("Skipping restoring Emby Connect info due to error restoring server id");
                    _clearEmbyConnectData = true;
                }
            }
            else
            {
                _logger.Info("Skipping restoring server id as requested");
                _clearEmbyConnectData = true;
            }

            sync.SyncDirectories(Path.Combine(backupFolder, "metadata", "musicartists"), Path.Combine(metadataPath, "musicartists"), false, cancellationToken);
            sync.SyncDirectories(Path.Combine(backupFolder, "metadata", "musicalbums"), Path.Combine(metadataPath, "musicalbums"), false, cancellationToken);
            sync.SyncDirectories(Path.Combine(backupFolder, "metadata", "library"), Path.Combine(metadataPath, "library"), false, cancellationToken);
            sync.SyncDirectories(Path.Combine(backupFolder, "metadata", "people"), Path.Combine(metadataPath, "people"), false, cancellationToken);

            // The databases are not copied now. The path is saved, and OnAppHostDisposed copies
            // the .db files once the host goes down, so the restart or shutdown below is what
            // finishes the restore.
            _updateDatabaseFromBackupPathOnShutdown = databaseBackupPath;

            _logger.Info("Restore complete.");

            if (ApplicationHost.CanSelfRestart)
            {
                _logger.Info("Restarting server...");
                ApplicationHost.Restart();
            }
            else
            {
                _logger.Info("Shutting down server...");
                ApplicationHost.Shutdown();
            }
        }

        public void RestoreData(PluginConfiguration configuration, DataRestoreOptions options, CancellationToken cancellationToken)
        {
            GetBackupInfo(configuration);

            var allUsers = UserManager.Users.ToList();

            var backupFolder = Path.Combine(configuration.BackupDirectory, FullBackupFolderName);

            // Each mapping copies one source user's saved data onto one existing target user. A
            // null file result, an unknown target or any thrown error skips only that mapping.
            foreach (var map in options.Users)
            {
                try
                {
                    var dataPath = Path.Combine(backupFolder, "_users", map.SourceUserId, "userdata.json");

                    var data = JsonSerializer.DeserializeFromFile<UserItemData[]>(dataPath);
                    if (data == null)
                    {
                        continue;
                    }

                    // The target id is converted to an internal id and matched against the users
                    // read above.
                    var internalId = UserManager.GetInternalId(map.TargetUserId);

                    var user = allUsers.FirstOrDefault(u => u.InternalId == internalId);

                    if (user == null)
                    {
                        _logger.Error("Could not find target user {0} to restore user data.", map.TargetUserId);
                        continue;
                    }

                    // Saved with CancellationToken.None, so the save for a mapping cannot be
                    // cancelled once it starts.
                    UserDataManager.SaveAllUserData(user.InternalId, data, CancellationToken.None);

                    _logger.Info("Restored user data from {0} to {1} {2}", map.SourceUserId, user.Name, map.TargetUserId);
                }
                catch (Exception ex)
                {
                    _logger.ErrorException("Error restoring data", ex);
                }
            }
        }

        /// <summary>
        /// Stays empty unless Restore has run; then it holds the folder whose .db files are copied
        /// into the data path on host disposal.
        /// </summary>
        private string _updateDatabaseFromBackupPathOnShutdown;

        private void ClearEmbyConnectData(string serverDataPath)
        {
            // Opens users.db in the given data folder directly, so it must run after the restored
            // databases are in place. The using block closes the repository when the loop ends.
            using (var repo = new UserRepository(_logger, JsonSerializer, Path.Combine(serverDataPath, "users.db")))
            {
                foreach (var user in repo.RetrieveAllUsers())
                {
                    // Users with no connect access key, user id, user name or link type are left
                    // alone, so only linked users are rewritten.
                    if (string.IsNullOrEmpty(user.ConnectAccessKey)
                        && string.IsNullOrEmpty(user.ConnectUserId)
                        && string.IsNullOrEmpty(user.ConnectUserName)
                        && user.ConnectLinkType == null)
                    {
                        continue;
                    }

                    user.ConnectAccessKey = null;
                    user.ConnectUserId = null;
                    user.ConnectUserName = null;
                    user.ConnectLinkType = null;
                    repo.UpdateUser(user);
                }
            }
        }

        public void OnAppHostDisposed(object sender, EventArgs e)
        {
            // A normal shutdown without a preceding restore does nothing here.
            if (string.IsNullOrEmpty(_updateDatabaseFromBackupPathOnShutdown))
            {
                return;
            }

            _logger.Info("OnAppHostDisposed");

            var paths = ApplicationPaths;
            var dataPath = paths.DataPath;

            var sync = new Sync.Sync(FileSystem, _logger, LogSeverity.Info);

            // Copies from the saved folder into the data path, with .db as the only entry in its
            // extension list. It passes CancellationToken.None, so nothing cancels the copy.
            sync.SyncDirectories(_updateDatabaseFromBackupPathOnShutdown, dataPath, false, new string[] { }, new string[] { }, new string[] { ".db" }, false, false, CancellationToken.None);

            // Connect fields are cleared after the copy, so the change lands in the restored
            // users.db instead of in a file that is about to be overwritten.
            if (_clearEmbyConnectData)
            {
                ClearEmbyConnectData(dataPath);
            }
        }

        public void Dispose()
        {
        }
    }
}
