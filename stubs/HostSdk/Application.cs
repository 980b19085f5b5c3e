// Stand-in for the media server's plug-in SDK: the host, its paths, its configuration and plug-in base classes.
using MediaBrowser.Common.Configuration;
using MediaBrowser.Model.Serialization;
using System;
using System.IO;

namespace MediaBrowser.Common
{
    public interface IApplicationHost
    {
        Version ApplicationVersion { get; }
        bool CanSelfRestart { get; }
        void Restart();
        void Shutdown();
        event EventHandler Disposed;
    }
}

namespace MediaBrowser.Common.Configuration
{
    public interface IApplicationPaths
    {
        string ConfigurationDirectoryPath { get; }
        string SystemConfigurationFilePath { get; }
        string PluginConfigurationsPath { get; }
        string DataPath { get; }
    }
}

namespace MediaBrowser.Controller
{
    public interface IServerApplicationPaths : IApplicationPaths
    {
        string RootFolderPath { get; }
        string InternalMetadataPath { get; }
    }

    public interface IServerApplicationHost : MediaBrowser.Common.IApplicationHost
    {
        string FriendlyName { get; }

        /// <summary>Writes copies of the server's databases into the folder.</summary>
        void BackupDatabases(string folder);
    }
}

namespace MediaBrowser.Model.Configuration
{
    /// <summary>
    /// Only two settings exist in this stub, while the server's ServerConfiguration holds many
    /// more; the XML reader skips elements it does not know, so a full system.xml loads with just
    /// these two filled.
    /// </summary>
    public class ServerConfiguration
    {
        public string UICulture { get; set; }
        public string MetadataPath { get; set; }
    }
}

namespace MediaBrowser.Controller.Configuration
{
    public interface IServerConfigurationManager
    {
        MediaBrowser.Model.Configuration.ServerConfiguration Configuration { get; }
    }
}

namespace MediaBrowser.Model.Plugins
{
    public class BasePluginConfiguration
    {
    }
}

namespace MediaBrowser.Common.Plugins
{
    public abstract class BasePlugin<TConfigurationType>
        where TConfigurationType : MediaBrowser.Model.Plugins.BasePluginConfiguration, new()
    {
        /// <summary>Loads the configuration from PluginConfigurationsPath/&lt;assembly name&gt;.xml, else starts a new one.</summary>
        protected BasePlugin(IApplicationPaths applicationPaths, IXmlSerializer xmlSerializer)
        {
            var path = Path.Combine(applicationPaths.PluginConfigurationsPath, GetType().Assembly.GetName().Name + ".xml");
            Configuration = File.Exists(path)
                ? (TConfigurationType)xmlSerializer.DeserializeFromFile(typeof(TConfigurationType), path)
                : new TConfigurationType();
        }

        public abstract string Name { get; }

        public Version Version => GetType().Assembly.GetName().Version;

        public TConfigurationType Configuration { get; private set; }
    }
}

namespace MediaBrowser.Controller.Plugins
{
    public interface IServerEntryPoint : IDisposable
    {
        void Run();
    }
}
