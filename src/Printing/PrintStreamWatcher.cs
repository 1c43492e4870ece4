/*
 * Listens on a printer's TCP port and writes each incoming print stream to a uniquely named spool
 * file in the printer folder. It then renames that file to a name derived from the stream content.
 * Start stores the cancellation token and runs Loop, which accepts one client, handles it
 * synchronously and only then accepts the next; cancelling stops the listener. A failed receive is
 * cleaned up: empty files and HTTP GET requests are deleted, and other partial files are moved to
 * an error subfolder. Other processing errors are logged and reported by error mail, and the loop
 * keeps accepting.
 */
using dramerio.Obiwan.Helper;
using dramerio.Obiwan.Settings;
using NLog;
using Polly;
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace dramerio.Obiwan.Printing
{
    public class PrintStreamWatcher
    {
        private static NLog.Logger log = NLog.LogManager.GetCurrentClassLogger();

        public Printer Printer { get; }

        private CancellationToken currentCancellationToken;

        private Policy renamePolicy;

        public PrintStreamWatcher(Printer printer)
        {
            this.Printer = printer;
            // Retries the final rename up to 100 times at one-second intervals and logs each
            // failure; after the last retry the exception propagates.
            this.renamePolicy = Policy
                .Handle<Exception>()
                .WaitAndRetry(retryCount: 100, sleepDurationProvider: count => TimeSpan.FromSeconds(1), onRetry: (ex, ts) =>
                {
                    log.Warn(ex, "Error while renaming printstream file -- Retrying in {0} seconds", ts.TotalSeconds);
                });
        }

        public Task Start(CancellationToken token)
        {
            currentCancellationToken = token;
            return this.Loop();
        }

        private async Task Loop()
        {
            if (currentCancellationToken.IsCancellationRequested)
            {
                return;
            }

            log.Debug("Starting to listen on port {0} for incomming print streams", Printer.Port);
            var listener = new TcpListener(IPAddress.Any, Printer.Port);
            // A positive ReadTimeoutSeconds is converted to milliseconds for the socket, e.g. 30
            // becomes 30000; zero or a negative value leaves the default.
            if (ClientSettings.Instance.ReadTimeoutSeconds > 0)
            {
                log.Debug("Setting TCP receive timeout to {0} seconds", ClientSettings.Instance.ReadTimeoutSeconds);
                listener.Server.ReceiveTimeout = ClientSettings.Instance.ReadTimeoutSeconds * 1000;
            }
            listener.Start();

            // Stopping the listener on cancellation makes the pending accept fail; the
            // ObjectDisposedException catch treats this as shutdown, and the while condition then
            // ends the loop.
            currentCancellationToken.Register(() =>
            {
                listener.Stop();
            });

            while (!currentCancellationToken.IsCancellationRequested)
            {
                log.Debug("Waiting for print stream (port {0})", Printer.Port);
                var acceptTask = listener.AcceptTcpClientAsync();

                TcpClient client = null;
                try
                {
                    // Each client is processed to completion before the next accept, so streams on
                    // this port are handled one at a time.
                    client = await acceptTask;
                    log.Debug("Processing incomming print stream");

                    ProcessIncomingData(client);

                }
                catch (ObjectDisposedException)
                {
                    log.Debug("ObjectDisposeException - Propably because of services shutdown.");
                }
                catch (Exception ex)
                {
                    string message = "Bei der Verarbeitung von Druckaufträgen ist ein Fehler aufgetreten. Die Verarbeitung für den Drucker " + Printer.Name + " wurde beendet. Bitte starten Sie den Dienst neu";
                    log.Error(ex, message);

                    Dictionary<string, string> errorList = new Dictionary<string, string>()
                    {
                        {Printer.Name, message }
                    };

                    Mailer.Instance.SendErrormail(errorList);
                }
                finally
                {
                    // The client is disposed after every attempt, including failed ones.
                    if (client != null)
                    {
                        client.Dispose();
                    }
                }
            }
        }


        private void ProcessIncomingData(TcpClient client)
        {
            try
            {
                var time = DateTime.Now;
                // Date and time parts are not zero-padded. For example, month 3, day 5 and time
                // 9:07:02.045 on port 9100 give 9100_ followed by the year and 35-97245.spool.
                var fileName = string.Format("{0}_{1}{2}{3}-{4}{5}{6}{7}.spool",
                    Printer.Port,
                    time.Year, time.Month, time.Day, time.Hour, time.Minute, time.Second, time.Millisecond);

                var directory = this.Printer.Path;

                if (!Directory.Exists(directory))
                {
                    Directory.CreateDirectory(directory);
                }

                var path = FileSystemHelper.GetUniquePath(directory, fileName);
                // fileName is read back from the returned path so that the logs and the fallback
                // name match the file that is actually written.
                fileName = Path.GetFileName(path);

                // handling pre print scripts
                ScriptHookCaller.Instance.CallPrePrintScript(path);

                var resolvedFileName = fileName;
                log.Info("Streaming print stream to file '{0}'", fileName);

                var stream = client.GetStream();

                try
                {
                    // CreateNew fails if the path already exists instead of overwriting it.
                    using (var fileStream = new FileStream(path, FileMode.CreateNew))
                    {
                        var buffer = new byte[2048];
                        int bytesRead;
                        // Copies until the client closes the connection and Read returns 0; a
                        // timeout or reset throws into the receive catch below.
                        while ((bytesRead = stream.Read(buffer, 0, buffer.Length)) > 0)
                        {
                            fileStream.Write(buffer, 0, bytesRead);
                        }

                        var resolver = new FileNameResolver();
                        // Resolve rewinds and reads the file while it is still open and returns
                        // null if it cannot build a name.
                        resolvedFileName = resolver.Resolve(Printer, fileStream);

                        fileStream.Flush();
                        fileStream.Close();
                    }
                }
                catch (Exception recvEx)
                {
                    log.Warn(recvEx, "Error while receiving printstream");

                    RemoveIncompleteFile(path);
                    return;
                }

                // The fallback keeps the spool name but uses a ps extension, e.g. 9100_x.spool
                // becomes 9100_x.ps.
                if (resolvedFileName == null)
                {
                    resolvedFileName = Path.ChangeExtension(fileName, "ps");
                }

                var targetPath = FileSystemHelper.GetUniquePath(Path.GetDirectoryName(path), resolvedFileName);
                resolvedFileName = Path.GetFileName(targetPath);

                log.Info("Renaming print stream from {0} to {1}", fileName, resolvedFileName);
                renamePolicy.Execute(() =>
                {
                    File.Move(path, targetPath);
                });

            }
            catch (Exception ex)
            {
                log.Error(ex, ex.ToString());
                // Rethrowing hands the error to Loop, which logs it and sends the error mail.
                throw;
            }
        }

        private void RemoveIncompleteFile(string path)
        {
            if (!File.Exists(path))
            {
                return;
            }

            var info = new FileInfo(path);
            // A zero-length file means no data arrived, so it is simply deleted.
            if (info.Length == 0)
            {
                File.Delete(path);
                log.Warn("Empty file {path} deleted", path);
                return;
            }

            string fileContent = null;
            using (FileStream f = new FileStream(path, FileMode.Open))
            using (StreamReader reader = new StreamReader(f))
                fileContent = reader.ReadLine();

            // Matches a first line such as GET / HTTP/1.1, meaning an HTTP client connected
            // instead of a printer driver.
            if (Regex.IsMatch(fileContent, @"^GET.*HTTP\/\d\.\d$"))
            {
                File.Delete(path);
                log.Warn("Stream data is a http get request instead of print data. {path} deleted", path);
                return;
            }

            // Other partial files go to an error subfolder beside them, where the unprocessed-file
            // check counts them as errors because their directory name ends in error.
            var newFilePath = Path.Combine(Directory.GetParent(path).FullName, "error", Path.GetFileName(path));
            log.Warn("Probably incomplete spool file. Moving file {0} to {1}", path, newFilePath);

            Directory.CreateDirectory(Path.Combine(Directory.GetParent(path).FullName, "error"));

            File.Move(path, newFilePath);
        }

        /// <summary>
        /// Returns true only if the service's Hello call succeeds with the printer's decrypted
        /// credentials; any exception counts as unavailable.
        /// </summary>
        protected virtual bool IsWebserviceAvailable()
        {
            var soapClient = UploadServiceFactory.Create();

            try
            {
                soapClient.Hello(Printer.Username, Crypto.Decrypt(Printer.Password));

            }
            catch (Exception)
            {
                return false;
            }

            return true;

        }
    }
}
