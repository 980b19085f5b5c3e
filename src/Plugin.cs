using MBBackup.Configuration;
using MediaBrowser.Common.Configuration;
using MediaBrowser.Common.Plugins;
using MediaBrowser.Model.Logging;
using MediaBrowser.Model.Serialization;

namespace MBBackup
{
    public class Plugin : BasePlugin<PluginConfiguration>
    {
        /// <summary>
        /// Set by the constructor, so code without a reference reaches the loaded plug-in here.
        /// </summary>
        public static Plugin Instance { get; private set; }

        /// <summary>
        /// Set by ServerEntryPoint once the server hands it a log manager.
        /// </summary>
        public static ILogger Logger { get; set; }

        public Plugin(IApplicationPaths applicationPaths, IXmlSerializer xmlSerializer)
            : base(applicationPaths, xmlSerializer)
        {
            Instance = this;
        }

        public override string Name => "Emby Backup";
    }
}
