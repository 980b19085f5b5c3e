/*
 * Exposes admin-only REST endpoints to list, inspect and delete backup folders and to start a
 * backup or restore. Each request body binds to one of the three request classes, and the
 * service's Get, Delete and Post overloads are picked by that type. Listing scans the configured
 * backup directory, builds a BackupInfo for each matching folder, drops any that fail to build,
 * and sorts them newest first. Requests for a single folder, and deletes, pass the client path
 * through ServerEntryPoint.CombineWithinFolder before the disk is touched. Backup and restore
 * requests hand the posted settings to ServerEntryPoint.Instance.
 */
using MBBackup.Configuration;
using MediaBrowser.Controller.Net;
using MediaBrowser.Model.IO;
using MediaBrowser.Model.Services;
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace MBBackup.Api {
    /// <summary>
    /// One class serves both GET and DELETE on the same route; on GET an empty Path means list
    /// every backup.
    /// </summary>
    [Route("/MBBackup/Backups", "GET")]
    [Route("/MBBackup/Backups", "DELETE")]
    [Authenticated(Roles = "Admin")]
    internal class RestoreRequest {
        public string Path { get; set; }
    }

    [Route("/MBBackup/Profiles/Backup", "POST")]
    [Authenticated(Roles = "Admin")]
    internal class ProfileBackupRequest {
        public BackupProfile Settings { get; set; }
    }

    [Route("/MBBackup/Profiles/Restore", "POST")]
    [Authenticated(Roles = "Admin")]
    internal class ProfileRestoreRequest {
        public BackupInfo Settings { get; set; }
    }

    internal class ProfileHandler : IService {
        private readonly IFileSystem _fileSystem;

        public ProfileHandler(IFileSystem fileSystem) {
            _fileSystem = fileSystem;
        }

        public object Get(RestoreRequest request) {
            if (string.IsNullOrEmpty(request.Path)) {
                // we send a summary of each *Backup* directory
                return _fileSystem.GetDirectoryPaths(Plugin.Instance.Configuration.BackupDirectory, false)
                    .Where(i => i.IndexOf(" Backup - ", StringComparison.OrdinalIgnoreCase) != -1)
                    .Select(d => {
                        try {
                            // BackupInfo reads profile.txt and throws if it cannot, so the catch
                            // turns one unreadable folder into a null that the next Where removes,
                            // instead of failing the whole list.
                            return new BackupInfo(d, _fileSystem);
                        } catch {
                            return null;
                        }
                    }).Where(i => i != null).OrderByDescending(i => i.Date).ToList();
            } else {
                // we send the summary of the requested backup directory, which must lie inside the backup directory
                return new BackupInfo(ServerEntryPoint.CombineWithinFolder(Plugin.Instance.Configuration.BackupDirectory, request.Path), _fileSystem);
            }
        }

        public void Delete(RestoreRequest request) {
            var path = ServerEntryPoint.CombineWithinFolder(Plugin.Instance.Configuration.BackupDirectory, request.Path);
            if (_fileSystem.DirectoryExists(path)) {
                _fileSystem.DeleteDirectory(path, true);
            } else {
                Plugin.Logger.Error("Attempt to delete invalid backup path {0}", request.Path);
            }
        }

        public void Post(ProfileBackupRequest request) {
            var backupTask = ServerEntryPoint.Instance.ExecuteBackup(request.Settings, CancellationToken.None, new Progress<double>(), false);
            // The call blocks until the backup task finishes, so the POST answers only once the
            // work is done; progress goes to a fresh Progress that nothing watches, and there is
            // no cancellation.
            Task.WaitAll(backupTask);
        }

        public void Post(ProfileRestoreRequest request) {
            var restoreTask = ServerEntryPoint.Instance.ExecuteRestore(request.Settings, CancellationToken.None, new Progress<double>(), false);
            Task.WaitAll(restoreTask);
        }
    }
}
