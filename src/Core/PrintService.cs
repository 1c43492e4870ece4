/*
 * Runs the program as a Windows service that opens the configuration web host, starts print
 * listeners for the enabled printers, two uploaders and the daily and six-hour task runners.
 * OnStart creates serviceCts, and every started part receives its token or one linked to it, so a
 * single Cancel in OnStop reaches them all. The listeners get their own linked token in
 * watchersCts, so RestartPrintStreamWatchers can stop just them. RunningService holds the instance
 * between start and stop. The two restart methods and OnStop hold syncObject while they swap
 * tokens and uploaders.
 */
using System;
using System.IO;
using System.Linq;
using System.ServiceProcess;
using System.Threading;
using System.Threading.Tasks;
using dramerio.Obiwan.Helper;
using dramerio.Obiwan.Maintanance;
using dramerio.Obiwan.Printing;
using dramerio.Obiwan.Settings;
using dramerio.Obiwan.Upload;
using Nancy.Hosting.Self;
using NLog;

namespace dramerio.Obiwan.Core
{
    /// <summary>
    /// The Windows service: configuration page, print listeners, uploaders and maintenance tasks.
    /// </summary>
    public class PrintService : ServiceBase
    {
        private static Logger log = LogManager.GetCurrentClassLogger();
        /// <summary>
        /// Passed to both uploaders as their interval, so a new uploader gets the same 5 seconds
        /// after every restart.
        /// </summary>
        private static readonly TimeSpan UploadInterval = TimeSpan.FromSeconds(5);

        /// <summary>
        /// Set in OnStart and set back to null in OnStop, so it is null whenever the service is not
        /// running.
        /// </summary>
        public static PrintService RunningService { get; private set; }

        /// <summary>
        /// Guards watchersCts, folderUploader and printerUploader, so that a restart and OnStop
        /// never swap or dispose them at the same time.
        /// </summary>
        private readonly object syncObject = new object();
        private CancellationTokenSource serviceCts;
        /// <summary>
        /// Linked to serviceCts, so cancelling the service also cancels the current listeners.
        /// </summary>
        private CancellationTokenSource watchersCts;
        private NancyHost host;
        private UploadfolderUploader folderUploader;
        private PrinterCacheUploader printerUploader;

        public PrintService()
        {
            ServiceName = "dramerio.Obiwan";
        }

        protected override void OnStart(string[] args)
        {
            // settings.xml, MailTemplates and Views are read relative to the program folder.
            Directory.SetCurrentDirectory(AppDomain.CurrentDomain.BaseDirectory);
            ClientSettings.Load("settings.xml");
            Mappings.Initialize();
            // Must exist before RestartPrintStreamWatchers and RestartUploaders run below, because
            // both read serviceCts.Token and would throw a NullReferenceException without it.
            serviceCts = new CancellationTokenSource();
            RunningService = this;

            // The Uri constructor throws on a missing or malformed Host setting, which makes
            // OnStart fail before anything else starts.
            host = new NancyHost(new Uri(ClientSettings.Instance.Host));
            host.Start();
            RestartPrintStreamWatchers();
            RestartUploaders();
            DailyTaskRunner.StartTaskRunner(serviceCts.Token);
            SixHourTaskRunner.StartTaskRunner(serviceCts.Token);
            Telemetry.ServiceStarted();
            log.Info("Service started");
        }

        protected override void OnStop()
        {
            // Cancelling first also cancels the linked listener token and stops the task runners,
            // before the uploaders are disposed under the lock.
            serviceCts.Cancel();
            lock (syncObject)
            {
                watchersCts?.Cancel();
                folderUploader?.Dispose();
                printerUploader?.Dispose();
            }
            host.Dispose();
            Telemetry.ServiceStopped();
            RunningService = null;
            log.Info("Service stopped");
        }

        /// <summary>
        /// Stops the running listeners and starts one for each enabled printer of the current
        /// settings.
        /// </summary>
        public void RestartPrintStreamWatchers()
        {
            lock (syncObject)
            {
                // Cancelling the previous token stops the old listeners before the new ones bind,
                // so no port is served twice.
                watchersCts?.Cancel();
                watchersCts = CancellationTokenSource.CreateLinkedTokenSource(serviceCts.Token);
                foreach (var printer in ClientSettings.Instance.Printers.Where(p => p.IsEnabled))
                {
                    // The returned task is not awaited, so a listener that fails only writes a log
                    // entry through this continuation and is not restarted.
                    new PrintStreamWatcher(printer).Start(watchersCts.Token).ContinueWith(
                        t => log.Error(t.Exception, "Print listener for port {0} stopped", printer.Port),
                        TaskContinuationOptions.OnlyOnFaulted);
                }
            }
        }

        /// <summary>
        /// Makes new uploaders, so that they use new clients with the current proxy settings.
        /// </summary>
        public void RestartUploaders()
        {
            lock (syncObject)
            {
                folderUploader?.Dispose();
                printerUploader?.Dispose();
                // Both uploaders take serviceCts.Token directly rather than a linked token, so
                // only Dispose or stopping the service ends them.
                folderUploader = new UploadfolderUploader(UploadInterval, serviceCts.Token);
                printerUploader = new PrinterCacheUploader(UploadInterval, serviceCts.Token);
            }
        }
    }
}
