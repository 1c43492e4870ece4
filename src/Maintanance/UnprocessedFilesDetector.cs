using dramerio.Obiwan.Settings;
using dramerio.Obiwan.Upload;
using NLog;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace dramerio.Obiwan.Maintanance
{
    public class LetterStatusReportData 
    {
        public List<ContainerStatus> Printers { get; set; }

        public List<ContainerStatus> UploadFolders { get; set; }

        // der user, der für dpsp eingestellt ist, ist einer der Anhängerschaft der einzustellenden Benutzer; im Regelfall der erste des ersten Containers
        public string User { get; set; }

        public LetterStatusReportData()
        {
            Printers = new List<ContainerStatus>();
            UploadFolders = new List<ContainerStatus>();
        }

        public void Clear()
        {
            Printers = new List<ContainerStatus>();
            UploadFolders = new List<ContainerStatus>();
        }

        public bool Any()
        {
            return this.Printers.Any() || this.UploadFolders.Any();
        }

        public class ContainerStatus
        {
            public ContainerStatus()
            {
                NotSent = new List<string>();
                Errors = new List<string>();
            }

            public string Name { get; set; }

            public List<string> NotSent { get; set; }

            public List<string> Errors { get; set; }

            public bool Any()
            {
                return this.NotSent.Any() || this.Errors.Any();
            }

            public override string ToString()
            {
                return this.Name ?? base.ToString();
            }
        }
    }

    /// <summary>
    /// Only reads the file system. It lists files older than 4 hours that are not archived, split
    /// into error and not-sent.
    /// </summary>
    public class UnprocessedFilesDetector
    {
        public List<string> UnprocessedFiles { get; set; }
        public LetterStatusReportData LetterStatusReport { get; set; }

        private ILogger log = NLog.LogManager.GetCurrentClassLogger();

        public UnprocessedFilesDetector()
        {
            this.UnprocessedFiles = new List<string>();
            this.LetterStatusReport = new LetterStatusReportData();
        }

        /// <summary>
        /// -Sammelt aus allen Containern Files, die
        /// -älter als 4 Stunden sind
        /// .../quelle und .../quelle/error sind zu unterscheiden und werden jeweils aufgelistet.
        /// Wichtig: Die Prüfung wird nur rein passiv und lesend am Dateisystem durchgeführt
        /// </summary>
        public UnprocessedFilesDetector DetectFiles(ClientSettings settings)
        {
            // Clear resets the lists but not User, so a reused detector keeps the earlier user.
            this.LetterStatusReport.Clear();
    
            foreach (var container in settings.UploadFolders)
            {
                // User is set from the first container with a non-empty username; upload folders
                // are checked before printers.
                if (String.IsNullOrEmpty(this.LetterStatusReport.User))
                    this.LetterStatusReport.User = container.Username;

                //für das raus-schreiben des ContainerStatus-Objektes in das Fehlerformat wird als Namen der der Pfad des Containers eingetragen
                var containerStats = new LetterStatusReportData.ContainerStatus();
                containerStats.Name = container.Path;

                var containerFiles = CollectNonArchivedFiles(container);

                foreach (var file in containerFiles)
                {
                    if (IsErrorFile(file))
                        containerStats.Errors.Add(file);
                    else
                        containerStats.NotSent.Add(file);
                }

                if (containerStats.Any())
                {
                    this.LetterStatusReport.UploadFolders.Add(containerStats);
                }
            }

            //exakt wie zuvor für die Upload Folders für die Printer-Queues gemacht
            foreach (var container in settings.Printers)
            {
                if (String.IsNullOrEmpty(this.LetterStatusReport.User))
                    this.LetterStatusReport.User = container.Username;

                var containerStats = new LetterStatusReportData.ContainerStatus();
                containerStats.Name = container.Name;

                var containerFiles = CollectNonArchivedFiles(container);

                foreach (var file in containerFiles)
                {
                    //prüfe System-Architektur: 
                    //Umgehe WOW64-Redirection auf 64-bit-Systemen.
                    //Wird nicht erkannt, dass DPSP als 32-bit Prozess gestartet wird, prüfe fälschlicherweise \system32\ und gebe somit False zurück. 
                    //Ferner kann IsErrorFile aktuell nur vollkommen statische Suffixe prüfen, ein ersetzen in der Methode selbst reicht deshalb nicht aus!
                    string modifiedfile = file;

                    // Paths are adjusted for a 32-bit process on 64-bit Windows before the error
                    // check. The adjusted path is also the one reported.
                    if (Environment.Is64BitOperatingSystem && !Environment.Is64BitProcess)
                        modifiedfile = file.Replace("system32", "syswow64");

                    if (IsErrorFile(modifiedfile))
                        containerStats.Errors.Add(modifiedfile);
                    else
                        containerStats.NotSent.Add(modifiedfile);
                }

                if (containerStats.Any())
                {
                    LetterStatusReport.Printers.Add(containerStats);
                }
            }

            return this;
        }

        private IEnumerable<string> CollectNonArchivedFiles(UploadContainer container)
        {
            if (!Directory.Exists(container.Path))
            {
                yield break;
            }

            // Liste für Container.Path - rekursiv
            var files = Directory.GetFiles(container.Path, "*.*", SearchOption.AllDirectories);

            foreach (var file in files)
            {
                bool archived = dramerio.Obiwan.Upload.UploadfolderUploader.IsArchivedFile(file, container);

                // TryCheckAge returns MaxValue on failure, so a file whose age cannot be read is
                // reported.
                if (!archived && this.TryCheckAge(file) > TimeSpan.FromHours(4))
                    yield return file;

            }
            
        }

        private TimeSpan TryCheckAge(string filePath)
        {
            try
            {
                var file = new FileInfo(filePath);
                // The later of the creation and write times is used, so a copied file with an old
                // write time does not count as old.
                if (file.CreationTime > file.LastWriteTime)
                {
                    return DateTime.Now - file.CreationTime;
                }

                return DateTime.Now - file.LastWriteTime;

            }
            catch (Exception)
            {
                return TimeSpan.MaxValue;
            }
        }

        private bool IsErrorFile(string path)
        {
            // Matches any folder name ending in "error", case-insensitive, e.g.
            // "...\quelle\Error".
            return Path.GetDirectoryName(path).ToLower().EndsWith("error");
        }
    }
}
