/*
 * Holds the plugin's saved settings: the backup target folder, four switches for which metadata
 * groups to back up, and a retention count.
 */
using MediaBrowser.Model.Plugins;

namespace MBBackup.Configuration
{
    public class PluginConfiguration : BasePluginConfiguration
    {
        public string BackupDirectory { get; set; }

        public bool BackupMetadataLibrary { get; set; }
        public bool BackupMetadataMusicArtists { get; set; }
        public bool BackupMetadataMusicAlbums { get; set; }
        public bool BackupMetadataPeople { get; set; }

        public int BackupRetention { get; set; }
    }
}
