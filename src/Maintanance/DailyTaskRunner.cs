/*
 * Runs a once-per-day maintenance job that asks the upload web service for its upload URLs,
 * appends any that are not yet in the client settings and then saves the settings. A single static
 * instance is driven through StartTaskRunner and StopTaskRunner. Start arms an hourly timer whose
 * callback does nothing until 24 hours have passed since the last run. It returns a task that
 * completes only when Stop runs. Stop cancels, disposes the timer and waits for a running callback
 * before it completes that task.
 */
using dramerio.Obiwan.Helper;
using dramerio.Obiwan.Settings;
using dramerio.Obiwan.UploadService;
using NLog;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace dramerio.Obiwan.Maintanance
{
    public class DailyTaskRunner
    {
        public static DailyTaskRunner Instance { get; set; }

        private static ILogger log = NLog.LogManager.GetCurrentClassLogger();

        private Timer executionTimer;
        private TaskCompletionSource<int> tcs;
        private CancellationTokenSource cts;

        private bool isRunning;
        private DateTime lastRun = DateTime.MinValue;

        private object syncObject = new object();

        public static Task StartTaskRunner(CancellationToken token)
        {
            if (ClientSettings.Instance.DisableDailyTasks)
            {
                log.Info("Daily tasks are disabled in settings.xml");

                return Task.CompletedTask;
            }

            log.Debug("Starting background maintenance system");
            return Instance.Start(token);
        }

        public static void StopTaskRunner()
        {
            Instance.Stop();
        }

        static DailyTaskRunner()
        {
            Instance = new DailyTaskRunner();
        }

        private DailyTaskRunner()
        {
        }

        public Task Start(CancellationToken token)
        {
            tcs = new TaskCompletionSource<int>();
            cts = CancellationTokenSource.CreateLinkedTokenSource(token);

            // The first tick comes after 20 seconds and then every hour; the 24-hour check in
            // RunTasks decides whether any work happens.
            executionTimer = new Timer(this.RunTasks, null, TimeSpan.FromSeconds(20), TimeSpan.FromHours(1));

            // Cancelling the caller's token calls Stop, which completes the task returned below.
            token.Register(() =>
            {
                this.Stop();
            });

            return tcs.Task;
        }

        public void Stop()
        {
            if (!cts.IsCancellationRequested)
            {
                cts.Cancel();
            }

            executionTimer.Dispose();

            // Polls until a RunTasks callback that is still running clears isRunning, so the
            // returned task completes only after that check has finished.
            while (isRunning)
            {
                Thread.Sleep(100);
            }

            // SetResult throws if the task has already been completed, so Stop may complete it
            // only once per Start.
            tcs.SetResult(0);
        }


        private void RunTasks(object state)
        {
            if ((DateTime.Now - this.lastRun) < TimeSpan.FromHours(24))
            {
                return;
            }

            if (this.isRunning)
            {
                return;
            }

            lock (syncObject)
            {
                this.isRunning = true;

                try
                {
                    CheckUploadUrls();
                }
                catch (Exception ex)
                {
                    log.Error(ex, "Error while processing maintenance task");
                }

                // Strips the minutes from the run time, e.g. 14:37:12 is stored as 14:00:12. The
                // hourly tick at 14:37 on the next day is then well past 24 hours and triggers,
                // even if the timer drifts slightly early.
                this.lastRun = DateTime.Now.AddMinutes(DateTime.Now.Minute * -1);
                this.isRunning = false;
            }
        }

        private void CheckUploadUrls()
        {
            try
            {

                var soap = UploadServiceFactory.Create();

                // Credentials come from the first printer, or from the first upload folder when
                // Printers is null or empty.
                var anyUser = ClientSettings.Instance.Printers?.FirstOrDefault()
                                ?? ClientSettings.Instance.UploadFolders.FirstOrDefault();

                if (anyUser == null)
                {
                    return;
                }

                var newUrls = soap.GetUploadUrls(anyUser.Username, Crypto.Decrypt(anyUser.Password));

                List<string> addApplicableUrls = new List<string>();
                foreach (var url in newUrls)
                {
                    // A URL that is already configured is skipped, using a culture-sensitive,
                    // case-insensitive comparison.
                    if (!ClientSettings.Instance.UploadServers.Any(s => s.Equals(url, StringComparison.CurrentCultureIgnoreCase)))
                    {

                        addApplicableUrls.Add(url);
                    }
                }

                // The settings file is rewritten only when at least one URL was added.
                if (!addApplicableUrls.Any())
                {
                    return;
                }

                foreach (var url in addApplicableUrls)
                {
                    ClientSettings.Instance.UploadServers.Add(url);
                }

                ClientSettings.Save(ClientSettings.Instance);

            }
            catch (Exception ex)
            {
                log.Warn(ex, "Could not check for new upload urls. As long as the service works correctly this message can be ignored");
            }
        }
    }
}
