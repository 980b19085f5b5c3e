/*
 * Registers a daily scheduled task that runs a backup through the server entry point with the
 * current plugin configuration. The task is hidden and disabled while no backup directory is set,
 * including when the plugin instance is not yet available.
 */
using MediaBrowser.Model.Tasks;
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace MBBackup.Entities
{
    class ScheduledBackupTask : IConfigurableScheduledTask
    {
        public bool IsHidden => string.IsNullOrEmpty(Plugin.Instance?.Configuration.BackupDirectory);

        public bool IsEnabled => !IsHidden;

        public bool IsLogged => true;

        public Task Execute(CancellationToken cancellationToken, IProgress<double> progress)
        {
            // Checked again at run time, so a run that starts after the directory is cleared
            // finishes at once.
            if (!IsEnabled)
            {
                return Task.CompletedTask;
            }

            return ServerEntryPoint.Instance.ExecuteBackup(Plugin.Instance.Configuration, cancellationToken, progress);
        }

        public string Key => "EmbyServerBackup";

        public IEnumerable<TaskTriggerInfo> GetDefaultTriggers()
        {
            return new[]
            {
                    new TaskTriggerInfo()
                    {
                        // Runs once a day, ten minutes after midnight.
                        Type = "DailyTrigger",
                        TimeOfDayTicks = TimeSpan.FromMinutes(10).Ticks
                    }

                };
        }

        public string Name => "Emby Server Backup";

        public string Description => "Scheduled backup from Emby Backup";

        public string Category => "Application";
    }
}
