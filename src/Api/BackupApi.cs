/*
 * Exposes three admin-only REST endpoints for the backup plugin. Two POSTs hand a restore request
 * to the server entry point together with the current plugin configuration, and a GET gathers the
 * full backup and the light backups into one response. The request classes carry their options by
 * inheriting the option types, so the bound request body is passed straight through as the options
 * object.
 */
using MediaBrowser.Controller.Net;
using MediaBrowser.Model.Services;
using MediaBrowser.Controller.Api;
using MBBackup.Configuration;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace MBBackup.Api
{
    [Route("/BackupRestore/Restore", "POST")]
    [Authenticated(Roles = "Admin")]
    public sealed class RestoreFromBackup : RestoreOptions, IReturnVoid
    {
    }

    [Route("/BackupRestore/RestoreData", "POST")]
    [Authenticated(Roles = "Admin")]
    public sealed class RestoreDataFromBackup : DataRestoreOptions, IReturnVoid
    {
    }

    [Route("/BackupRestore/BackupInfo", "GET")]
    [Authenticated(Roles = "Admin")]
    public sealed class GetBackupInfo : IReturn<AllBackupsInfo>
    {
    }

    /// <summary>
    /// Response of the info endpoint; LightBackups starts as an empty array rather than null.
    /// </summary>
    public class AllBackupsInfo
    {
        public BackupInfo FullBackupInfo { get; set; }
        public BackupInfo[] LightBackups { get; set; } = Array.Empty<BackupInfo>();
    }

    public class BackupApi : BaseApiService
    {
        /// <summary>
        /// The request object itself is the RestoreOptions passed on; CancellationToken.None means
        /// the restore cannot be cancelled through this call.
        /// </summary>
        public Task Post(RestoreFromBackup request)
        {
            return ServerEntryPoint.Instance.Restore(Plugin.Instance.Configuration, request, CancellationToken.None);
        }

        public void Post(RestoreDataFromBackup request)
        {
            ServerEntryPoint.Instance.RestoreData(Plugin.Instance.Configuration, request, CancellationToken.None);
        }

        public object Get(GetBackupInfo request)
        {
            var config = Plugin.Instance.Configuration;

            return new AllBackupsInfo
            {
                FullBackupInfo = ServerEntryPoint.Instance.GetBackupInfo(config),
                LightBackups = ServerEntryPoint.Instance.GetLightBackups(config)
            };
        }
    }

    public class RestoreOptions
    {
        public string UseFiles { get; set; }
        /// <summary>
        /// Defaults to true when the request omits it.
        /// </summary>
        public bool RestoreServerId { get; set; } = true;

    }

    public class DataRestoreOptions
    {
        public UserRestoreInfo[] Users { get; set; } = Array.Empty<UserRestoreInfo>();
    }

    public class UserRestoreInfo
    {
        public string SourceUserId { get; set; }
        public string TargetUserId { get; set; }
    }
}
