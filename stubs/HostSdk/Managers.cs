// Stand-in for the media server's plug-in SDK: the services the server hands to a plug-in.
using MediaBrowser.Controller.Entities;
using MediaBrowser.Model.Users;
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace MediaBrowser.Model.Logging
{
    public enum LogSeverity
    {
        Debug,
        Info,
        Warn,
        Error
    }

    public interface ILogger
    {
        void Info(string message, params object[] paramList);
        void Warn(string message, params object[] paramList);
        void Error(string message, params object[] paramList);
        void ErrorException(string message, Exception exception, params object[] paramList);
        void Log(LogSeverity severity, string message, params object[] paramList);
    }

    public interface ILogManager
    {
        ILogger GetLogger(string name);
    }
}

namespace MediaBrowser.Model.Serialization
{
    public interface IJsonSerializer
    {
        string SerializeToString(object obj);
        void SerializeToFile(object obj, string file);
        T DeserializeFromFile<T>(string file) where T : class;
        T DeserializeFromBytes<T>(ReadOnlySpan<byte> bytes);
    }

    public interface IXmlSerializer
    {
        object DeserializeFromFile(Type type, string file);
    }
}

namespace MediaBrowser.Common.Security
{
    public interface ISecurityManager
    {
        Task<bool> IsFeatureAllowed(string feature, CancellationToken cancellationToken);
    }
}

namespace Emby.Notifications
{
    public class NotificationRequest
    {
        public DateTimeOffset Date { get; set; }
        public string Title { get; set; }
        public string Description { get; set; }
        public string EventId { get; set; }
        public CancellationToken CancellationToken { get; set; }
    }
}

namespace MediaBrowser.Controller.Notifications
{
    public interface INotificationManager
    {
        void SendNotification(Emby.Notifications.NotificationRequest request);
    }
}

namespace MediaBrowser.Model.Globalization
{
    public interface ILocalizationManager
    {
        string GetLocalizedString(string phrase, string culture);
    }
}

namespace MediaBrowser.Model.Tasks
{
    /// <summary>
    /// Declares no members in this stub, unlike the server's task manager, which lists and runs
    /// scheduled tasks.
    /// </summary>
    public interface ITaskManager
    {
    }

    public class TaskTriggerInfo
    {
        public string Type { get; set; }
        public long? TimeOfDayTicks { get; set; }
    }

    public interface IScheduledTask
    {
        string Name { get; }
        string Key { get; }
        string Description { get; }
        string Category { get; }
        Task Execute(CancellationToken cancellationToken, IProgress<double> progress);
        IEnumerable<TaskTriggerInfo> GetDefaultTriggers();
    }

    public interface IConfigurableScheduledTask : IScheduledTask
    {
        bool IsHidden { get; }
        bool IsEnabled { get; }
        bool IsLogged { get; }
    }
}

namespace MediaBrowser.Controller.Library
{
    /// <summary>
    /// Declares no members in this stub, unlike the server's library manager, which looks up and
    /// queries library items.
    /// </summary>
    public interface ILibraryManager
    {
    }

    public interface IUserManager
    {
        IEnumerable<User> Users { get; }
        /// <summary>The internal id of the user with that client id.</summary>
        long GetInternalId(string id);
    }

    public interface IUserDataManager
    {
        UserItemData[] GetAllUserData(long userId);
        void SaveAllUserData(long userId, UserItemData[] userData, CancellationToken cancellationToken);
    }
}
