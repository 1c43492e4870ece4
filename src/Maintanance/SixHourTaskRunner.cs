/*
 * Checks every six hours for old unprocessed files in the configured containers and, if any are
 * found, mails a letter status report and sends it as telemetry. A single static instance is
 * started through StartTaskRunner, which does nothing when hourly tasks are disabled in settings.
 * Start arms a ten-minute timer whose callback skips until six hours have passed since the last
 * completed run. It returns a task that Stop completes.
 */
using NLog;
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using dramerio.Obiwan.Helper;
using dramerio.Obiwan.Settings;

namespace dramerio.Obiwan.Maintanance
{
    public class SixHourTaskRunner
    {
        public static SixHourTaskRunner Instance { get; private set; }

        private static ILogger logger = NLog.LogManager.GetCurrentClassLogger();

        private Timer executionTimer;        
        private TaskCompletionSource<int> tcs;
        private CancellationTokenSource cts;

        private bool isRunning;
        private DateTime lastRunTime;

        static SixHourTaskRunner()
        {
            Instance = new SixHourTaskRunner();
        }

        public static Task StartTaskRunner(CancellationToken token)
        {
            if (ClientSettings.Instance.DisableHourlyTasks)
            {
                logger.Info("Six hours Tasks are disabled in settings.xml");

                return Task.CompletedTask;
            }

            logger.Debug("Starting Six hours Task Runner");
            return Instance.Start(token);
        }

        public static void StopTaskRunner()
        {
            logger.Debug("Stopping Hourly Task Runner");
            Instance.Stop();
        }

        private SixHourTaskRunner()
        { 
        }

        public Task Start(CancellationToken token)
        {
            cts = CancellationTokenSource.CreateLinkedTokenSource(token);
            tcs = new TaskCompletionSource<int>();

            token.Register(() =>
            {
                this.Stop();
            });

            // Wait 10sec, then run tasks every 10 minutes
            executionTimer = new Timer(this.ProcessTasks, null, TimeSpan.FromSeconds(10), TimeSpan.FromMinutes(10));

            return tcs.Task;
        }

        public void Stop()
        {
            // The null checks let Stop run before Start without throwing.
            if (cts != null)
            {
                cts.Cancel();
            }

            if (executionTimer != null)
            {
                executionTimer.Dispose();
            }

            while (isRunning)
            { 
                // Blocks the stopping thread in one-second steps until a running check clears
                // isRunning.
                Task.Delay(TimeSpan.FromSeconds(1)).GetAwaiter().GetResult();
            }

            if (tcs != null)
            {
                tcs.SetResult(0);
            }
        }

        public void ProcessTasks(object state)
        {
            if (this.isRunning)
            {
                return;
            }

            // lastRunTime starts at DateTime.MinValue, so the first tick after ten seconds always
            // passes this check.
            if ((DateTime.Now - this.lastRunTime) < TimeSpan.FromHours(6))
            {
                return;
            }

            this.isRunning = true;

            // CheckUnprocessedFiles catches its own exceptions, so isRunning is reset even when
            // detection fails.
            CheckUnprocessedFiles();

            this.isRunning = false;
            // The time is stored after the check, so the six-hour interval is measured from the
            // end of the previous run.
            this.lastRunTime = DateTime.Now;
        }

        private void CheckUnprocessedFiles()
        {
            try
            {
                var report = new UnprocessedFilesDetector();
                report.DetectFiles(ClientSettings.Instance);

                // No mail or telemetry is sent when no container has old or error files.
                if (!report.LetterStatusReport.Any())
                {
                    return;
                }

                logger.Debug("Sending UnprocessedFiles E-Mail");

                // User is the first non-empty container username found during detection; a null
                // value becomes an empty string in the subject.
                Mailer.Instance.SendMail("LetterStatus", "Fehler bei Datenübertragung (Benutzer:" + (report.LetterStatusReport.User ?? string.Empty) + ")",
                    report.LetterStatusReport);

                // Automatische Fehlermeldung senden
                Telemetry.UnprocessedFiles(report.LetterStatusReport);
            }
            catch (Exception ex)
            {
                logger.Error(ex, "Maintenance task 'CheckUnprocessedFiles' failed");
            }
        }
    }
}
