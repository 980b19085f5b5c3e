/*
 * Builds a temporary server program-data folder and a backup folder beside it for the plug-in
 * tests, and runs the plug-in's host against them. The constructor writes config files, the
 * plug-in's configuration and a users.db with two users, so each test starts from the same known
 * tree. Call and RunBackupTask build a fresh host per call and dispose it before returning, so one
 * call's results reach the next only through disk. Dispose removes the whole tree.
 */
using MBBackup;
using MediaBrowser.Common.Security;
using MediaBrowser.Model.Tasks;
using SQLitePCL.pretty;
using StandInHost;
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

// The plug-in keeps its entry point and configuration in statics, as the server loads it once.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace MBBackup.Tests
{
    /// <summary>
    /// A program data folder of the server's, with a backup directory beside it: config files, a
    /// users.db with alice (linked to a connect account, with watch data) and bob, an extra
    /// database and some library metadata.
    /// </summary>
    public sealed class ServerData : IDisposable
    {
        /// <summary>
        /// Both are parsed from the 32-digit "N" form; tests format them the same way to build
        /// per-user folder names and ids.
        /// </summary>
        public static readonly Guid Alice = new Guid("00000000000000000000000000000001");
        public static readonly Guid Bob = new Guid("00000000000000000000000000000002");

        /// <summary>
        /// Scans the plug-in assembly for scheduled-task types and creates each with its
        /// parameterless constructor to read its key. Single() makes the static initializer throw
        /// unless there is exactly one such type.
        /// </summary>
        public static readonly string BackupTaskKey = typeof(Plugin).Assembly.GetTypes()
            .Where(t => typeof(IScheduledTask).IsAssignableFrom(t))
            .Select(t => ((IScheduledTask)Activator.CreateInstance(t)).Key).Single();

        /// <summary>
        /// A new guid per instance gives every test its own tree, even when an earlier run left a
        /// folder behind.
        /// </summary>
        private readonly string _root = Path.Combine(Path.GetTempPath(), "mbbackup-" + Guid.NewGuid().ToString("N"));

        public ServerData()
        {
            Write("config/system.xml", "<ServerConfiguration><UICulture>en-US</UICulture></ServerConfiguration>");
            Write("config/notifications.xml", "<notifications/>");
            Write("config/users/alice/policy.xml", "alice");
            Write("data/extra.db", "extra");
            Write("data/userdata/1.json", "[{\"Key\":\"movie1\",\"Played\":true}]");
            Write("metadata/library/ab/info.nfo", "nfo");
            // Points the plug-in at Backups with library metadata included, the default that most
            // tests rely on.
            Configure(Backups, true);

            // Opening read-write sets the create flag, which makes the file but not its folder.
            // The data folder already exists because data/extra.db was written first.
            using (var connection = new DatabaseConnection(Path.Combine(Dir, "data", "users.db"), false))
            {
                connection.Execute("create table LocalUsersv2 (id integer primary key, guid blob not null, data blob not null)");
                // Alice carries a connect account with link type 0, the first UserLinkType value.
                // Bob has none, so restore tests can check that these fields are cleared.
                AddUser(connection, 1, Alice, "{\"Name\":\"alice\",\"SortName\":\"alice\",\"ConnectUserId\":\"c1\",\"ConnectLinkType\":0}");
                AddUser(connection, 2, Bob, "{\"Name\":\"bob\",\"SortName\":\"bob\"}");
            }
        }

        private static void AddUser(DatabaseConnection connection, long id, Guid guid, string data)
        {
            // Bind indexes 0 to 2 match @id, @guid and @data in the order they appear. The guid is
            // stored as its 16-byte array and the JSON as text, which SQLite keeps even in a
            // column declared blob.
            using (var statement = connection.PrepareStatement("insert into LocalUsersv2 (id, guid, data) values (@id, @guid, @data)"))
            {
                statement.TryBind(0, id);
                statement.TryBind(1, guid);
                statement.TryBind(2, data);
                // One step runs the insert; it returns false because an insert yields no row.
                statement.MoveNext();
            }
        }

        public string Dir => Path.Combine(_root, "server");

        public string Backups => Path.Combine(_root, "backups");

        public void Configure(string backupDirectory, bool backupMetadataLibrary)
        {
            // The directory goes into the XML unescaped, so callers pass plain paths. The bool is
            // lowercased because XML booleans accept "true" or "false" but not .NET's "True".
            Write("plugins/configurations/MBBackup.xml", "<PluginConfiguration><BackupDirectory>" + backupDirectory
                + "</BackupDirectory><BackupMetadataLibrary>" + backupMetadataLibrary.ToString().ToLowerInvariant()
                + "</BackupMetadataLibrary></PluginConfiguration>");
        }

        public void Write(string relativePath, string text)
        {
            var path = Path.Combine(Dir, relativePath);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, text);
        }

        public string Read(string relativePath)
        {
            return File.ReadAllText(Path.Combine(Dir, relativePath));
        }

        /// <summary>The host as the start builds it; licensed hands it a security manager that allows the plug-in.</summary>
        public ServerHost Host(bool licensed = true)
        {
            // Passing null leaves the host with no security manager, which the licence test
            // expects to end in a "trial" error.
            return new ServerHost(Dir, licensed ? new AllowingSecurityManager() : null);
        }

        public object Call(string verb, string path, string json = null)
        {
            using (var host = Host())
            {
                return host.Invoke(verb, path, json);
            }
        }

        public void RunBackupTask()
        {
            using (var host = Host())
            {
                host.RunTask(BackupTaskKey);
            }
        }

        public void Dispose()
        {
            Directory.Delete(_root, true);
        }

        private sealed class AllowingSecurityManager : ISecurityManager
        {
            /// <summary>
            /// Grants every feature whatever name is asked, so the plug-in always runs as licensed.
            /// </summary>
            public Task<bool> IsFeatureAllowed(string feature, CancellationToken cancellationToken) => Task.FromResult(true);
        }
    }
}
