/*
 * Holds which settings areas a backup should include, posted through ProfileBackupRequest to
 * ServerEntryPoint.Instance.ExecuteBackup. Each flag matches a Backedup flag in BackupInfo, which
 * later reports what the folder actually contains.
 */
namespace MBBackup.Configuration {

    public class BackupProfile {
        public string Name { get; set; }
        public bool BackupSystemConfig { get; set; }

        public bool BackupNotificationSettings { get; set; }
        public bool BackupAutoOrganizeSettings { get; set; }
        public bool BackupLiveTvSettings { get; set; }
        public bool BackupPlugins { get; set; }
        public bool BackupTaskSchedules { get; set; }
        public bool BackupChannelDlSettings { get; set; }
        public bool BackupDlnaSettings { get; set; }
        public bool BackupSubtitleSettings { get; set; }
        public bool BackupLibrary { get; set; }
        public bool BackupPlaylists { get; set; }
        public bool BackupCollections { get; set; }
        public bool BackupUsers { get; set; }
        public bool BackupUserData { get; set; }

        /// <summary>
        /// A new profile is named "Default" and has all fourteen flags on, so a caller excludes an
        /// area by clearing its flag rather than opting in.
        /// </summary>
        public BackupProfile() {
            Name = "Default";
            BackupAutoOrganizeSettings = true;
            BackupChannelDlSettings = true;
            BackupDlnaSettings = true;
            BackupLibrary = true;
            BackupLiveTvSettings = true;
            BackupNotificationSettings = true;
            BackupPlugins = true;
            BackupSubtitleSettings = true;
            BackupSystemConfig = true;
            BackupTaskSchedules = true;
            BackupPlaylists = true;
            BackupCollections = true;
            BackupUserData = true;
            BackupUsers = true;
        }
    }
}
