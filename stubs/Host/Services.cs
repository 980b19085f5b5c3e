// Stand-in for the media server's own services, which ServerHost hands to the plug-in: files over
// System.IO, JSON over Newtonsoft, XML over System.Xml.Serialization, logging to stderr, users from
// data/users.db, watch data as JSON per user, and a licence manager that refuses every feature.
using Emby.Notifications;
using MediaBrowser.Common.Security;
using MediaBrowser.Controller;
using MediaBrowser.Controller.Configuration;
using MediaBrowser.Controller.Entities;
using MediaBrowser.Controller.Library;
using MediaBrowser.Controller.Notifications;
using MediaBrowser.Model.Configuration;
using MediaBrowser.Model.Globalization;
using MediaBrowser.Model.IO;
using MediaBrowser.Model.Logging;
using MediaBrowser.Model.Serialization;
using MediaBrowser.Model.Tasks;
using MediaBrowser.Model.Users;
using Newtonsoft.Json;
using SQLitePCL.pretty;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace StandInHost
{
    /// <summary>The program data folder: config/, plugins/configurations/, data/, root/, metadata/.</summary>
    public class ApplicationPaths : IServerApplicationPaths
    {
        public ApplicationPaths(string programDataPath)
        {
            var root = Path.GetFullPath(programDataPath);
            ConfigurationDirectoryPath = Path.Combine(root, "config");
            SystemConfigurationFilePath = Path.Combine(ConfigurationDirectoryPath, "system.xml");
            PluginConfigurationsPath = Path.Combine(root, "plugins", "configurations");
            DataPath = Path.Combine(root, "data");
            RootFolderPath = Path.Combine(root, "root");
            InternalMetadataPath = Path.Combine(root, "metadata");
        }

        public string ConfigurationDirectoryPath { get; }
        public string SystemConfigurationFilePath { get; }
        public string PluginConfigurationsPath { get; }
        public string DataPath { get; }
        public string RootFolderPath { get; }
        public string InternalMetadataPath { get; }
    }

    public class ApplicationHost : IServerApplicationHost, IDisposable
    {
        private readonly IServerApplicationPaths _paths;
        private bool _disposed;

        public ApplicationHost(IServerApplicationPaths paths)
        {
            _paths = paths;
        }

        /// <summary>
        /// A fixed version in this stub; the server reports the version it is running.
        /// </summary>
        public Version ApplicationVersion => new Version(4, 9, 0, 39);
        /// <summary>
        /// Always the machine name here, while the server gives its configured server name when one
        /// is set, so backup folders made through this host are named after the machine.
        /// </summary>
        public string FriendlyName => Environment.MachineName;
        public bool CanSelfRestart => false;
        public event EventHandler Disposed;

        /// <summary>
        /// Throws in this stub, whereas the server restarts its own process when it can.
        /// </summary>
        public void Restart()
        {
            throw new NotSupportedException("The stand-in host cannot restart itself.");
        }

        /// <summary>
        /// Only raises Disposed here, once; the server stops and its process exits.
        /// </summary>
        public void Shutdown()
        {
            Dispose();
        }

        public void BackupDatabases(string folder)
        {
            Directory.CreateDirectory(folder);
            var usersDb = Path.Combine(_paths.DataPath, "users.db");
            if (File.Exists(usersDb))
            {
                File.Copy(usersDb, Path.Combine(folder, "users.db"), true);
            }
        }

        /// <summary>Raises Disposed once, however often it is called.</summary>
        public void Dispose()
        {
            if (!_disposed)
            {
                _disposed = true;
                Disposed?.Invoke(this, EventArgs.Empty);
            }
        }
    }

    public class FileSystem : IFileSystem
    {
        public bool DirectoryExists(string path) => Directory.Exists(path);
        public bool FileExists(string path) => File.Exists(path);
        public DateTime GetCreationTimeUtc(string path) => File.GetCreationTimeUtc(path);
        public string ReadAllText(string path) => File.ReadAllText(path);
        public void WriteAllText(string path, string text) => File.WriteAllText(path, text);
        public void AppendAllText(string path, string text) => File.AppendAllText(path, text);
        public IEnumerable<string> GetDirectoryPaths(string path, bool recursive) => Directory.EnumerateDirectories(path, "*", Option(recursive));
        public IEnumerable<FileSystemMetadata> GetDirectories(string path, bool recursive) => GetDirectoryPaths(path, recursive).Select(GetFileInfo);
        public IEnumerable<FileSystemMetadata> GetFileSystemEntries(string path, bool recursive) => Directory.EnumerateFileSystemEntries(path, "*", Option(recursive)).Select(GetFileInfo);
        public void CreateDirectory(string path) => Directory.CreateDirectory(path);
        public void DeleteDirectory(string path, bool recursive) => Directory.Delete(path, recursive);
        public void DeleteFile(string path) => File.Delete(path);
        public void CopyFile(string source, string target, bool overwrite) => File.Copy(source, target, overwrite);
        public string GetDirectoryName(string path) => Path.GetDirectoryName(path);
        public string GetFullPath(string path) => Path.GetFullPath(path);

        public bool AreEqual(string path1, string path2)
        {
            return string.Equals(path1?.TrimEnd(Path.DirectorySeparatorChar), path2?.TrimEnd(Path.DirectorySeparatorChar), StringComparison.Ordinal);
        }

        private static SearchOption Option(bool recursive) => recursive ? SearchOption.AllDirectories : SearchOption.TopDirectoryOnly;

        /// <summary>FullName stays the path as given.</summary>
        public FileSystemMetadata GetFileInfo(string path)
        {
            var info = Directory.Exists(path) ? (FileSystemInfo)new DirectoryInfo(path) : new FileInfo(path);
            return new FileSystemMetadata
            {
                FullName = path,
                Name = Path.GetFileName(path),
                Extension = Path.GetExtension(path),
                IsDirectory = info is DirectoryInfo,
                Exists = info.Exists,
                Length = info is FileInfo file && file.Exists ? file.Length : 0,
                LastWriteTimeUtc = info.LastWriteTimeUtc
            };
        }
    }

    public class JsonSerializer : IJsonSerializer
    {
        public string SerializeToString(object obj) => JsonConvert.SerializeObject(obj);
        public void SerializeToFile(object obj, string file) => File.WriteAllText(file, JsonConvert.SerializeObject(obj, Formatting.Indented));
        public T DeserializeFromFile<T>(string file) where T : class => JsonConvert.DeserializeObject<T>(File.ReadAllText(file));
        public T DeserializeFromBytes<T>(ReadOnlySpan<byte> bytes) => JsonConvert.DeserializeObject<T>(Encoding.UTF8.GetString(bytes));
    }

    public class XmlSerializer : IXmlSerializer
    {
        public object DeserializeFromFile(Type type, string file)
        {
            using (var stream = File.OpenRead(file))
            {
                return new System.Xml.Serialization.XmlSerializer(type).Deserialize(stream);
            }
        }
    }

    public class LogManager : ILogManager
    {
        public ILogger GetLogger(string name) => new Logger(name);
    }

    public class Logger : ILogger
    {
        private readonly string _name;

        public Logger(string name)
        {
            _name = name;
        }

        public void Info(string message, params object[] paramList) => Log(LogSeverity.Info, message, paramList);
        public void Warn(string message, params object[] paramList) => Log(LogSeverity.Warn, message, paramList);
        public void Error(string message, params object[] paramList) => Log(LogSeverity.Error, message, paramList);

        public void ErrorException(string message, Exception exception, params object[] paramList)
        {
            Log(LogSeverity.Error, message, paramList);
            Console.Error.WriteLine(exception);
        }

        public void Log(LogSeverity severity, string message, params object[] paramList)
        {
            Console.Error.WriteLine("{0} {1}: {2}", severity, _name, paramList.Length == 0 ? message : string.Format(message, paramList));
        }
    }

    /// <summary>The licence manager: no licence server is reached, and no feature is allowed.</summary>
    public class SecurityManager : ISecurityManager
    {
        public Task<bool> IsFeatureAllowed(string feature, CancellationToken cancellationToken) => Task.FromResult(false);
    }

    /// <summary>config/system.xml, or the defaults where it is missing.</summary>
    public class ConfigurationManager : IServerConfigurationManager
    {
        public ConfigurationManager(IServerApplicationPaths paths, IXmlSerializer xml)
        {
            Configuration = File.Exists(paths.SystemConfigurationFilePath)
                ? (ServerConfiguration)xml.DeserializeFromFile(typeof(ServerConfiguration), paths.SystemConfigurationFilePath)
                : new ServerConfiguration();
        }

        public ServerConfiguration Configuration { get; }
    }

    /// <summary>Notifications are only logged.</summary>
    public class NotificationManager : INotificationManager
    {
        private readonly ILogger _logger;

        public NotificationManager(ILogger logger)
        {
            _logger = logger;
        }

        public void SendNotification(NotificationRequest request) => _logger.Info("{0}: {1} {2}", request.EventId, request.Title, request.Description);
    }

    /// <summary>Answers each phrase with its key.</summary>
    public class LocalizationManager : ILocalizationManager
    {
        public string GetLocalizedString(string phrase, string culture) => phrase;
    }

    public class TaskManager : ITaskManager
    {
    }

    public class LibraryManager : ILibraryManager
    {
    }

    /// <summary>Reads the users from data/users.db on each call, creating its table when missing.</summary>
    public class UserManager : IUserManager
    {
        private readonly IServerApplicationPaths _paths;
        private readonly IJsonSerializer _json;

        public UserManager(IServerApplicationPaths paths, IJsonSerializer json)
        {
            _paths = paths;
            _json = json;
        }

        /// <summary>
        /// Each read builds new User objects from the database, so a change made to one of them is
        /// not kept anywhere, unlike the server, which holds one loaded set of users in memory.
        /// </summary>
        public IEnumerable<User> Users
        {
            get
            {
                var users = new List<User>();
                Directory.CreateDirectory(_paths.DataPath);
                using (var connection = new DatabaseConnection(Path.Combine(_paths.DataPath, "users.db"), false))
                {
                    connection.Execute("create table if not exists LocalUsersv2 (id integer primary key, guid blob not null, data blob not null)");
                    using (var statement = connection.PrepareStatement("select id,guid,data from LocalUsersv2"))
                    {
                        foreach (var row in statement.ExecuteQuery())
                        {
                            var user = _json.DeserializeFromBytes<User>(row.GetBlob(2));
                            user.InternalId = row.GetInt64(0);
                            user.Id = row.GetGuid(1);
                            users.Add(user);
                        }
                    }
                }
                return users;
            }
        }

        /// <summary>0 when no user has that client id.</summary>
        public long GetInternalId(string id)
        {
            return Users.FirstOrDefault(u => string.Equals(u.GetClientId(), id, StringComparison.OrdinalIgnoreCase))?.InternalId ?? 0;
        }
    }

    /// <summary>Each user's watch data as data/userdata/&lt;internal id&gt;.json.</summary>
    public class UserDataManager : IUserDataManager
    {
        private readonly IServerApplicationPaths _paths;
        private readonly IJsonSerializer _json;

        public UserDataManager(IServerApplicationPaths paths, IJsonSerializer json)
        {
            _paths = paths;
            _json = json;
        }

        private string GetPath(long userId) => Path.Combine(_paths.DataPath, "userdata", userId + ".json");

        public UserItemData[] GetAllUserData(long userId)
        {
            return File.Exists(GetPath(userId)) ? _json.DeserializeFromFile<UserItemData[]>(GetPath(userId)) : Array.Empty<UserItemData>();
        }

        public void SaveAllUserData(long userId, UserItemData[] userData, CancellationToken cancellationToken)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(GetPath(userId)));
            _json.SerializeToFile(userData, GetPath(userId));
        }
    }
}
