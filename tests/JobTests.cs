/*
 * Runs the plug-in's scheduled backup task and its web routes against a throwaway ServerData
 * folder, then checks the files and results they leave behind. Most tests run the backup task
 * first, so later calls have a full backup to list, restore or delete. ServerData.Call and
 * RunBackupTask build and dispose a new host for each call, so state passes between steps only
 * through the files on disk: the plug-in config, the server folder and the backups folder. The
 * using block around each ServerData deletes the whole temporary tree when the test ends.
 */
using MBBackup.Api;
using MBBackup.Configuration;
using MBBackup.Data;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using StandInHost;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Xunit;

namespace MBBackup.Tests
{
    /// <summary>Each job of the plug-in, through the stand-in host as the start composes it.</summary>
    public class JobTests
    {
        /// <summary>
        /// Single() throws unless the backup directory holds exactly one subfolder, so the tests
        /// expect the full backup to land in one folder of its own.
        /// </summary>
        private static string FullBackup(ServerData data) => Directory.GetDirectories(data.Backups).Single();

        [Fact]
        public void ScheduledBackupCopiesServerUsersAndTheirData()
        {
            using (var data = new ServerData())
            {
                data.RunBackupTask();

                var full = FullBackup(data);
                // Covers config files, both databases and the optional library metadata group,
                // which ServerData turns on by default.
                foreach (var file in new[] { "config/system.xml", "config/notifications.xml", "data/users.db", "data/extra.db", "metadata/library/ab/info.nfo" })
                {
                    Assert.True(File.Exists(Path.Combine(full, file)), file);
                }
                var info = JObject.Parse(File.ReadAllText(Path.Combine(full, "backupinfo.json")));
                // The order matches the rows ServerData seeds in users.db: alice with id 1, then
                // bob with id 2.
                Assert.Equal(new[] { "alice", "bob" }, info["Users"].Select(u => (string)u["Name"]));
                // The per-user folder is named with the "N" form of alice's guid, 32 hex digits
                // with no hyphens. It must hold the movie1 entry seeded as her watch data.
                Assert.Contains("movie1", File.ReadAllText(Path.Combine(full, "_users", ServerData.Alice.ToString("N"), "userdata.json")));

                // An optional metadata group turned off is removed from the backup.
                data.Configure(data.Backups, false);
                data.RunBackupTask();
                Assert.False(Directory.Exists(Path.Combine(full, "metadata", "library")));
            }
        }

        [Fact]
        public void BackupTaskTouchesNoFilesWithoutLicenceOrFullDirectory()
        {
            using (var data = new ServerData())
            {
                // The folder must exist before the run, or the emptiness checks below would throw
                // DirectoryNotFoundException instead of testing anything.
                Directory.CreateDirectory(data.Backups);
                // Built directly because RunBackupTask always hands the host a licensing security
                // manager. Passing licensed false gives it none.
                using (var host = data.Host(licensed: false))
                {
                    var error = Assert.ThrowsAny<Exception>(() => host.RunTask(ServerData.BackupTaskKey));
                    Assert.Contains("trial", error.Message);
                }
                // Runs after the host is disposed, so nothing written at shutdown is missed
                // either.
                Assert.Empty(Directory.GetFileSystemEntries(data.Backups));

                // Without a directory the task is hidden and does nothing.
                data.Configure("", true);
                data.RunBackupTask();
                Assert.Empty(Directory.GetFileSystemEntries(data.Backups));

                data.Configure("relative-backups", true);
                var relative = Assert.Throws<ArgumentException>(() => data.RunBackupTask());
                Assert.Contains("Relative backup path", relative.Message);
                // A relative name resolves against the test process's current directory, so this
                // checks that no folder was created there.
                Assert.False(Directory.Exists("relative-backups"));
            }
        }

        [Fact]
        public void BackupInfoListsFullAndLightBackups()
        {
            using (var data = new ServerData())
            {
                data.RunBackupTask();
                // This folder is marked as a light backup by IsFullBackup false. The "no info"
                // folder has no backupinfo.json and is expected to be left out of the listing
                // entirely.
                Directory.CreateDirectory(Path.Combine(data.Backups, "light"));
                File.WriteAllText(Path.Combine(data.Backups, "light", "backupinfo.json"), "{\"IsFullBackup\":false}");
                Directory.CreateDirectory(Path.Combine(data.Backups, "no info"));

                var all = (AllBackupsInfo)data.Call("GET", "/BackupRestore/BackupInfo");

                Assert.True(all.FullBackupInfo.IsFullBackup);
                Assert.Equal(2, all.FullBackupInfo.Users.Length);
                Assert.Equal("light", Assert.Single(all.LightBackups).Name);
            }
        }

        [Fact]
        public void RestoreCopiesBackupBackAndBringsUsersDbInAtShutdown()
        {
            using (var data = new ServerData())
            {
                data.RunBackupTask();
                data.Write("config/notifications.xml", "changed");
                File.Delete(Path.Combine(data.Dir, "data", "users.db"));

                // Call disposes the host before it returns, so anything the plug-in does at
                // shutdown, such as bringing users.db back, has happened by the next line.
                data.Call("POST", "/BackupRestore/Restore", "{\"RestoreServerId\":false}");

                Assert.Equal("<notifications/>", data.Read("config/notifications.xml"));
                // Opens the restored file directly; the using block closes it before ServerData
                // deletes the tree.
                using (var repository = new UserRepository(new Logger("test"), new StandInHost.JsonSerializer(), Path.Combine(data.Dir, "data", "users.db")))
                {
                    var users = repository.RetrieveAllUsers();
                    Assert.Equal(new[] { "alice", "bob" }, users.Select(u => u.Name));
                    // Alice was seeded with ConnectUserId "c1" and link type 0, so both fields
                    // must come back cleared after the restore.
                    Assert.All(users, u => Assert.True(u.ConnectUserId == null && u.ConnectLinkType == null));
                }

                // "../outside" climbs out of the backup directory, and the restore must refuse it
                // with an ArgumentException.
                var outside = Assert.Throws<ArgumentException>(() => data.Call("POST", "/BackupRestore/Restore", "{\"UseFiles\":\"../outside\"}"));
                Assert.Contains("inside the backup directory", outside.Message);
            }
        }

        [Fact]
        public void RestoreDataSavesToTheTargetAndSkipsAnUnknownOne()
        {
            using (var data = new ServerData())
            {
                data.RunBackupTask();

                // Both entries take alice's data. The first target is a fresh random guid that
                // matches no server user and must be skipped without error; the second goes to
                // bob.
                data.Call("POST", "/BackupRestore/RestoreData", JsonConvert.SerializeObject(new
                {
                    Users = new[]
                    {
                        new UserRestoreInfo { SourceUserId = ServerData.Alice.ToString("N"), TargetUserId = Guid.NewGuid().ToString("N") },
                        new UserRestoreInfo { SourceUserId = ServerData.Alice.ToString("N"), TargetUserId = ServerData.Bob.ToString("N") }
                    }
                }));

                Assert.Contains("movie1", data.Read("data/userdata/2.json"));
                // Two files means alice's seeded 1.json plus bob's new 2.json. The unknown target
                // got no file.
                Assert.Equal(2, Directory.GetFiles(Path.Combine(data.Dir, "data", "userdata")).Length);
            }
        }

        [Fact]
        public void ProfileBackupIsListedRestoredAndDeleted()
        {
            using (var data = new ServerData())
            {
                data.Call("POST", "/MBBackup/Profiles/Backup", "{\"Settings\":{\"Name\":\"Weekly\"}}");

                var listed = Assert.Single((IEnumerable<BackupInfo>)data.Call("GET", "/MBBackup/Backups"));
                var query = "?Path=" + Uri.EscapeDataString(listed.FullPath);
                var info = (BackupInfo)data.Call("GET", "/MBBackup/Backups" + query);
                Assert.Equal("Weekly", info.Profile);
                Assert.True(info.BackedupNotificationSettings);
                // Only alice has a config/users folder (her policy.xml), so she is the only user
                // listed as backed up.
                Assert.Equal(new[] { "alice" }, info.BackedupUsers);

                data.Write("config/notifications.xml", "changed");
                Directory.Delete(Path.Combine(data.Dir, "config", "users"), true);
                // Each pair names a source user and a target user, here copying alice's watch data
                // onto bob.
                info.BackedupUserData = new List<Tuple<string, string>> { Tuple.Create("alice", "bob") };
                data.Call("POST", "/MBBackup/Profiles/Restore", JsonConvert.SerializeObject(new { Settings = info }));

                Assert.Equal("<notifications/>", data.Read("config/notifications.xml"));
                Assert.Equal("alice", data.Read("config/users/alice/policy.xml"));
                Assert.Contains("movie1", data.Read("data/userdata/2.json"));

                // A path outside the backup directory is refused, and the server folder stays.
                var outside = "?Path=" + Uri.EscapeDataString(data.Dir);
                Assert.Throws<ArgumentException>(() => data.Call("GET", "/MBBackup/Backups" + outside));
                Assert.Throws<ArgumentException>(() => data.Call("DELETE", "/MBBackup/Backups" + outside));
                data.Write("outside/notifications.xml", "outside");
                info.FullPath = Path.Combine(data.Dir, "outside");
                // This refusal surfaces as an AggregateException rather than the ArgumentException
                // the two calls above give. The next two asserts check that notifications.xml did
                // not take the "outside" copy and that the server folder is still there.
                Assert.Throws<AggregateException>(() => data.Call("POST", "/MBBackup/Profiles/Restore", JsonConvert.SerializeObject(new { Settings = info })));
                Assert.Equal("<notifications/>", data.Read("config/notifications.xml"));
                Assert.True(Directory.Exists(data.Dir));

                // Uses the original, valid query, so the listed backup folder is deleted.
                data.Call("DELETE", "/MBBackup/Backups" + query);
                Assert.False(Directory.Exists(listed.FullPath));
            }
        }
    }
}
