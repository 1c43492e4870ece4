/*
 * Runs a derived class's upload scan on a fixed timer and provides the service calls that scan
 * uses. Each tick goes through CallUploadFiles, which sets isActive under lockObject so that at
 * most one timer-started UploadFiles run is in progress; Dispose stops the timer and waits on the
 * same flag. One IUploadService, created in the constructor, is shared by every helper. A file is
 * sent with DoUploadAsync, then handed to ReportAndDeleteFile and CommitFile, with
 * IsServiceAvailable and CancelUpload used around those calls.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

using NLog;

using dramerio.Obiwan.Helper;
using dramerio.Obiwan.Logging;
using dramerio.Obiwan.Settings;
using dramerio.Obiwan.UploadService;

namespace dramerio.Obiwan.Upload
{
    public abstract class FileUploaderBase : IDisposable
    {
        private static NLog.Logger log = NLog.LogManager.GetCurrentClassLogger();
        /// <summary>
        /// Guards isActive, so that the check-and-set in CallUploadFiles and the read in IsActive
        /// see a consistent value across timer threads.
        /// </summary>
        private object lockObject = new object();
        private Timer folderScanTimer;
        /// <summary>
        /// True from the moment a tick claims the run until its finally block clears it.
        /// </summary>
        private bool isActive;
        private IUploadService uploadService;

        public FileUploaderBase(TimeSpan interval)
        {
            // The first tick comes after one interval and then one every interval on a thread-pool
            // thread, so a tick can arrive while the previous run is still busy.
            folderScanTimer = new Timer(CallUploadFiles, null, interval, interval);
            uploadService = UploadServiceFactory.Create();
        }

        /// <summary>
        /// Stops further ticks, waits for a run already in progress to finish, then closes the
        /// service client.
        /// </summary>
        public void Dispose()
        {
            folderScanTimer.Dispose();
            // Polls every 100 ms with no timeout, so Dispose blocks for as long as the current
            // upload run takes.
            while (isActive)
            {
                Thread.Sleep(100);
            }
            // Only an UploadServiceClient is closed and cleared; any other IUploadService
            // implementation is left as it is.
            var client = uploadService as UploadServiceClient;
            if (client != null)
            {
                client.Close();
                uploadService = null;
            }
        }

        public bool IsActive
        {
            get
            {
                lock (lockObject)
                {
                    return isActive;
                }
            }
        }

        /// <summary>
        /// Called synchronously from the timer callback; an exception it throws is logged there and
        /// ends only that run.
        /// </summary>
        public abstract Task UploadFiles();

        /// <summary>
        /// If a run takes 90 s with a 60 s interval, the tick at 60 s finds isActive set and
        /// returns at once, and the next run starts at the 120 s tick.
        /// </summary>
        private void CallUploadFiles(object state)
        {
            lock (lockObject)
            {
                if (isActive)
                {
                    return;
                }
                isActive = true;
            }

            try
            {
                log.Trace("Calling UploadFiles() in {0}", GetType().Name);
                // Wait blocks the timer thread until the task ends and wraps any failure in an
                // AggregateException.
                UploadFiles().Wait();  //sorry:) but this comes from a timer!
            }
            catch (AggregateException e)
            {
                // Only the first inner exception is logged, not the wrapper.
                log.Error(e.InnerException, "Error while processing uploads");
            }
            catch (Exception e)
            {
                log.Error(e, "Error while processing uploads");
            }
            finally
            {
                // Clearing the flag in finally lets later ticks run even after a failed run.
                lock (lockObject)
                {
                    isActive = false;
                }
            }
        }

        /// <summary>
        /// Calls the pre-upload hook, builds the request from the container's credentials, uploads,
        /// treats any reply other than "OK" as a failure, calls the post-upload hook and returns
        /// the service URL. Every exception is logged and rethrown, so the caller decides what
        /// happens to the file.
        /// </summary>
        protected async Task<string> DoUploadAsync(string filePath, Stream fileData, UploadContainer uploadContainer, string transactionGuid)
        {
            log.Debug("Starting File upload for {0}", filePath);

            try
            {
                //scripthook preupload
                log.Debug("Launching PreUploadScript hook. Parameters: {0}", filePath);
                ScriptHookCaller.Instance.CallPreUploadScript(filePath);

                var req = new UploadRequest
                {
                    FileName = filePath,
                    Data = fileData,
                    IsPrintStream = (uploadContainer.Type == UploadContainerType.PrinterQueue),
#pragma warning disable 0618
                    UserName = uploadContainer.Username,
                    Password = Crypto.Decrypt(uploadContainer.Password),
#pragma warning restore 0618

                    TransactionGuid = transactionGuid,
                    PrinterVersion = System.Reflection.Assembly.GetEntryAssembly().GetName().Version.ToString()
                };

                // The service has to implement IKnowMyUrl; otherwise the cast throws, and the
                // catch below logs and rethrows that.
                log.Trace("Uploading to {0}", ((IKnowMyUrl)uploadService).GetUrl());
                var response = await uploadService.UploadAsync(req);
                log.Trace("Uploading done");

                // The comparison ignores case under the current culture, so "ok" also counts as
                // success.
                if (!response.Message.Equals("OK", StringComparison.CurrentCultureIgnoreCase))
                {
                    log.Error("Error while uploading file '{0}':{1}", req.FileName, response.Message);
                    throw new Exception(response.Message ?? "Unknown Upload error");
                }

                //scripthook postupload
                log.Debug("Launching PostUploadScript hook. Parameter: {0}", filePath);
                ScriptHookCaller.Instance.CallPostUploadScript(filePath);
                // This URL is what the caller passes on to ReportAndDeleteFile and CommitFile.
                return ((IKnowMyUrl)uploadService).GetUrl();
            }
            catch (Exception e)
            {
                // For a file stream the log shows the path actually opened, such as the
                // ".uploading" name, instead of the name sent to the server.
                string file = fileData is FileStream ? (fileData as FileStream).Name : filePath;
                log.Error(e, "Error while uploading file {0}", file);
                throw;
            }
        }

        /// <summary>
        /// Recovers the original name by removing ".uploading" and ".{guid}", reports it, then
        /// deletes the file or moves it to the archive folder. Example: "C:\in\a.pdf.{g}.uploading"
        /// gives "C:\in\a.pdf", reported as "a.pdf" in "C:\in", and archived as "a.{g}.pdf".
        /// </summary>
        protected void ReportAndDeleteFile(string uploadingFilePath, string uploadUrl, UploadContainer uploadContainer, string transactionGuid)
        {
            string originalFileName = uploadingFilePath.EndsWith(".uploading") ? uploadingFilePath.Replace(".uploading", "") : uploadingFilePath;
            originalFileName = originalFileName.Contains("." + transactionGuid) ? originalFileName.Replace("." + transactionGuid, "") : originalFileName;

            log.Debug("Writing fileupload to report csv (filename: {0}, upload url:{1}", originalFileName, uploadUrl);
            // The report is written before the delete or move, so a failed delete or move still
            // leaves a report entry; exceptions from Reporter are not caught here.
            Reporter.FileUploaded(Path.GetFileName(originalFileName), Path.GetDirectoryName(originalFileName), uploadUrl,
                uploadContainer.Type, transactionGuid);
            try
            {
                //delete file or move it to archive
                if (string.IsNullOrEmpty(uploadContainer.Archive))
                {
                    log.Trace("No archive path defined. Deleting file...");
                    File.Delete(uploadingFilePath);
                    log.Info("File {0} deleted", uploadingFilePath);
                }
                else
                {
                    log.Trace("Moving file to archive path {0}", uploadContainer.Archive);
                    var archiveFileName = Path.GetFileName(originalFileName);
                    // Placing the guid before the extension keeps the archived file's extension
                    // the same as the original.
                    archiveFileName = Path.GetFileNameWithoutExtension(archiveFileName) + "." + transactionGuid + Path.GetExtension(archiveFileName);
                    string newPath = FileSystemHelper.GetUniquePath(uploadContainer.Archive, archiveFileName);
                    File.Move(uploadingFilePath, newPath);
                    log.Info("File {0} moved to {1}", uploadingFilePath, newPath);
                }
            }
            catch (Exception e)
            {
                log.Error(e, "Could not move/delete file '{0}'", originalFileName);
                throw;
            }
        }

        /// <summary>
        /// A null or empty commit result means success; any other text is the server's error and is
        /// thrown.
        /// </summary>
        protected void CommitFile(string uploadUrl, UploadContainer uploadContainer, string transactionGuid)
        {
            try
            {
                log.Debug("Commiting transaction guid {0}", transactionGuid);
                CommitRequest request = new CommitRequest()
                {
#pragma warning disable 0618
                    UserName = uploadContainer.Username,
                    Password = Crypto.Decrypt(uploadContainer.Password),
#pragma warning restore 0618

                    TransactionGuid = transactionGuid
                };
                string result = uploadService.Commit(request);

                if (!string.IsNullOrEmpty(result))
                {
                    throw new Exception("Commit for file " + uploadContainer.Path + ", with transaction guid " + transactionGuid + " failed. Server response:" + result);
                }
            }
            catch (Exception e)
            {
                log.Error(e, "Could not commit file {0} with transaction guid {1})", uploadContainer.Path, transactionGuid);
                throw;
            }
        }

        /// <summary>
        /// Any exception from Hello, whatever its cause, is logged as a warning and reported as
        /// false.
        /// </summary>
        protected bool IsServiceAvailable(UploadContainer uploadContainer)
        {
            try
            {
#pragma warning disable 0618
                uploadService.Hello(uploadContainer.Username, Crypto.Decrypt(uploadContainer.Password));
#pragma warning restore 0618
                return true;
            }
            catch (Exception e)
            {
                log.Warn(e, "dramerio Cloud kann nicht erricht werden");
                return false;
            }
        }

        /// <summary>
        /// Both a cancelled request and an unknown guid count as success; exceptions from Cancel
        /// reach the caller.
        /// </summary>
        protected bool CancelUpload(UploadContainer container, string guid)
        {
            CancelUploadRequest request = new CancelUploadRequest();
#pragma warning disable 0618
            request.UserName = container.Username;
            request.Password = Crypto.Decrypt(container.Password);
#pragma warning restore 0618
            request.TransactionGuid = guid;
            CancelUploadResponse response = uploadService.Cancel(request);

            if (response.CancelResult == CancelResult.RequestCanceled || response.CancelResult == CancelResult.RequestNotFound)
            {
                return true;
            }
            return false;
        }
    }
}
