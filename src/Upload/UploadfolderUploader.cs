/*
 * Uploads every file found in each enabled upload container, searching subfolders too. Each file
 * is renamed to "name.{guid}.uploading", streamed through DoUploadAsync, then reported, archived
 * or deleted, and committed. A failed file is renamed to "name.{guid}.error" and gathered into one
 * error mail per folder. A later scan cancels that guid on the server and uploads the file again
 * under the same guid. The cancellation token is checked before each folder and before each file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using NLog;
using dramerio.Obiwan.Helper;
using dramerio.Obiwan.Settings;
using dramerio.Obiwan.Upload;

namespace dramerio.Obiwan.Upload
{
    public class UploadfolderUploader : FileUploaderBase
    {
        private static NLog.Logger log = NLog.LogManager.GetCurrentClassLogger();
        /// <summary>
        /// Checked between folders and files and passed to the 30 s wait; an upload already under
        /// way is not interrupted by it.
        /// </summary>
        private readonly CancellationToken token;

        public UploadfolderUploader(TimeSpan interval, CancellationToken token) : base(interval)
        {
            this.token = token;
        }

        public override async Task UploadFiles()
        {
            foreach (var folder in GetUploadContainersToCheck())
            {
                try
                {
                    // Returning ends the whole run, not only this folder.
                    if (token.IsCancellationRequested)
                        return;

                    if (!Directory.Exists(folder.Path))
                    {
                        log.Warn("Could not find upload folder {0}", folder.Path);
                        continue;
                    }
                    log.Trace("Uploading files from folder {0}", folder?.Path);
                    // AllDirectories also returns archive and error subfolders;
                    // ShouldFileBeIgnored filters those out.
                    var files = Directory.GetFiles(folder.Path, "*", SearchOption.AllDirectories);

                    log.Trace("{0} files found", files.Count());

                    // Maps each new ".error" path to its message for this folder's mail.
                    var fileErrors = new Dictionary<string, string>();

                    foreach (var foundFile in files)
                    {
                        // A local copy, because a retried error file is renamed and this variable
                        // then points at the restored name.
                        var file = foundFile;
                        string uploadingFilePath = null;
                        bool wasAlreadyAnError = false;
                        try
                        {
                            if (token.IsCancellationRequested) break;

                            // A new guid for each file, replaced below by the guid in the name
                            // when an earlier failure is retried.
                            var transactionGuid = Guid.NewGuid().ToString();
                            if (!IsServiceAvailable(folder))
                            {
                                // After a 30 s wait the rest of this folder is skipped. A
                                // cancellation during the wait throws into the catch below while
                                // uploadingFilePath is still null, so nothing is renamed.
                                await Task.Delay(TimeSpan.FromSeconds(30), token).ConfigureAwait(false);
                                break;
                            }

                            if (ShouldFileBeIgnored(file, folder)) { continue; }

                            if (!IsFileReadyForUpload(file)) { continue; }

                            // A file still named ".uploading" is never picked up by this loop.
                            if (Path.GetExtension(file) == ".uploading")
                            {
                                log.Trace("File {0} is already uploading/uploaded. Skipping file for upload", file);
                                continue;
                            }

                            // Only "name.guid.error" is an earlier failed upload; any other file
                            // ending in ".error" is uploaded like the rest.
                            if (Path.GetExtension(file) == ".error" && Guid.TryParse(Path.GetExtension(file.Replace(".error", "")).TrimStart('.'), out _))
                            {
                                // Example: "a.pdf.{g}.error" loses ".error", its extension ".{g}"
                                // gives the guid, and fileWithoutError is "a.pdf".
                                var guidFromFile = Path.GetExtension(file.Replace(".error", "")).Substring(1);
                                var fileWithoutError = file.Replace("." + guidFromFile + ".error", "");
                                // If a file with the original name exists again, the error file is
                                // left alone.
                                if (File.Exists(fileWithoutError))
                                {
                                    continue;
                                }
                                else
                                {
                                    // Only once the server has cancelled or does not know the guid
                                    // is the file renamed back and uploaded again with that guid;
                                    // wasAlreadyAnError keeps it out of a second error mail.
                                    if (CancelUpload(folder, guidFromFile))
                                    {
                                        transactionGuid = guidFromFile;
                                        File.Move(file, fileWithoutError);
                                        file = fileWithoutError;
                                        wasAlreadyAnError = true;
                                    }
                                    else
                                    {
                                        continue;
                                    }
                                }
                            }
                            // Example: "C:\in\a.pdf" with guid g becomes
                            // "C:\in\a.pdf.g.uploading", and "C:\in\a.pdf.g" is the name sent to
                            // the server.
                            uploadingFilePath = file + "." + transactionGuid + ".uploading";
                            var originalFileName = file + "." + transactionGuid;

                            File.Move(file, uploadingFilePath);
                            string uploadUrl;
                            // FileShare.None keeps other processes out of the file while it is
                            // being sent.
                            using (var fileStream = new FileStream(uploadingFilePath, FileMode.Open,
                                FileAccess.Read, FileShare.None))
                            {
                                uploadUrl = await DoUploadAsync(originalFileName, fileStream, folder, transactionGuid).ConfigureAwait(false);
                            }
                            // With a null or empty URL the file stays as ".uploading" and is
                            // neither reported nor committed.
                            if (!string.IsNullOrEmpty(uploadUrl))
                            {
                                ReportAndDeleteFile(uploadingFilePath, uploadUrl, folder, transactionGuid);
                                // The commit runs after the file has been archived or deleted, so
                                // a failed commit finds no ".uploading" file to rename.
                                CommitFile(uploadUrl, folder, transactionGuid);
                            }
                        }
                        catch (Exception ex)
                        {
                            string message = ex.Message;
                            if (ex.InnerException != null)
                            {
                                message += "\n " + ex.InnerException.Message;
                            }
                            // The error hook receives null for the path when the failure happened
                            // before the rename.
                            ScriptHookCaller.Instance.CallUploadErrorScript(uploadingFilePath, message);
                            if (File.Exists(uploadingFilePath))
                            {
                                // Turns "a.pdf.{g}.uploading" into "a.pdf.{g}.error", the form the
                                // retry branch above recognises.
                                var renameErrorPath = Path.ChangeExtension(uploadingFilePath, "error");
                                // Collected only for files that were not already in error.
                                if (!wasAlreadyAnError)
                                    fileErrors.Add(renameErrorPath, message);

                                File.Move(uploadingFilePath, renameErrorPath);
                            }
                        }
                    }

                    // One mail per folder lists every file that failed for the first time in this
                    // run.
                    if (fileErrors.Any())
                    {
                        Mailer.Instance.SendErrormail(fileErrors);
                    }
                }
                catch (DirectoryNotFoundException dex)
                {
                    Dictionary<string, string> errors = new Dictionary<string, string>();
                    errors.Add(folder.Path, dex.Message);
                    Mailer.Instance.SendErrormail(errors);
                    throw;
                }
            }
        }

        /// <summary>
        /// Skips files under the archive path, files that cannot be opened exclusively, and files
        /// under a folder named "error".
        /// </summary>
        public virtual bool ShouldFileBeIgnored(string file, UploadContainer folder)
        {
            if (IsArchivedFile(file, folder))
            {
                log.Trace("file {0} not uploaded because it's in an archive (sub)folder", file);
                return true;
            }
            if (!IsFileReadyForUpload(file))
            {
                return true;
            }
            // Both separators are checked, so the rule holds for either path style.
            if (file.Contains(@"\error\") || file.Contains(@"/error/"))
            {
                return true;
            }

            return false;
        }

        public virtual IEnumerable<UploadContainer> GetUploadContainersToCheck()
        {
            return ClientSettings.Instance.UploadFolders.Where(f => f.IsEnabled);
        }

        /// <summary>
        /// Case-insensitive substring match: archive "C:\in\archive" matches "C:\IN\Archive\a.pdf".
        /// Without an archive path nothing counts as archived.
        /// </summary>
        public static bool IsArchivedFile(string file, UploadContainer folder)
        {
            if (String.IsNullOrEmpty(folder.Archive)) { return false; }
            if (file.ToLower().Contains(folder.Archive.ToLower())) { return true; }
            return false;
        }

        private string GetTrimmedFilePath(string file, string uploadFolder)
        {
            // Example: "C:\in\sub\a.pdf" with folder "C:\in" gives "sub\a.pdf"; every occurrence
            // of the folder text is removed.
            return file.Trim().Replace(uploadFolder, "").Trim('\\');
        }

        /// <summary>
        /// A file counts as ready only if it exists and can be opened for read and write with no
        /// sharing; a file held by another process, or any other open failure, gives false.
        /// </summary>
        private bool IsFileReadyForUpload(string file)
        {
            if (!File.Exists(file))
            {
                return false;
            }
            try
            {
                log.Trace("Checking if file is ready for upload (trying to get write handle to file) {0}", file);
                using (new FileStream(file, FileMode.Open, FileAccess.ReadWrite, FileShare.None))
                {
                    return true;
                }
            }
            catch (Exception)
            {
                return false;
            }
        }
    }
}
