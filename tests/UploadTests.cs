using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using dramerio.Obiwan.Settings;
using dramerio.Obiwan.Upload;
using Xunit;

namespace dramerio.Obiwan.Tests
{
    public class UploadTests : IDisposable
    {
        private readonly StandInHost standIn = new StandInHost();
        private readonly string work;

        public UploadTests()
        {
            work = TestSettings.NewWorkingDirectory();
        }

        public void Dispose()
        {
            standIn.Dispose();
        }

        private UploadContainer Folder(string name, string user, string password, string archive = null)
        {
            var path = Path.Combine(work, name);
            Directory.CreateDirectory(path);
            // The password is stored encrypted, in the same form that a later test uses to change
            // it.
            return new UploadContainer { Id = 1, Path = path, Archive = archive, Username = user, Password = Crypto.Encrypt(password), IsEnabled = true };
        }

        private void Load(params UploadContainer[] containers)
        {
            // A Printer is also an UploadContainer, so the containers are split into the two lists
            // by type.
            var folders = containers.Where(c => !(c is Printer)).ToList();
            var printers = containers.OfType<Printer>().ToList();
            TestSettings.Load(s =>
            {
                s.UploadServers = new List<string> { standIn.Url };
                s.UploadFolders = folders;
                s.Printers = printers;
            });
        }

        private static void Pass(UploadfolderUploader uploader)
        {
            using (uploader)
            {
                // Waits for the pass to finish before the uploader is disposed.
                uploader.UploadFiles().Wait();
            }
        }

        private static UploadfolderUploader FolderUploader() => new UploadfolderUploader(TimeSpan.FromHours(1), CancellationToken.None);

        /// <summary>
        /// For example, the state "committed" matches "&lt;guid&gt;.committed".
        /// </summary>
        private string[] Uploads(string state) => Directory.GetFiles(standIn.Uploads, "*." + state);

        [Fact]
        public void FolderFileIsUploadedCommittedAndArchivedUnderItsGuid()
        {
            var archive = Path.Combine(work, "archive");
            Directory.CreateDirectory(archive);
            var folder = Folder("in", "alice", "pw", archive);
            Load(folder);
            File.WriteAllText(Path.Combine(folder.Path, "a.txt"), "scan data");

            Pass(FolderUploader());

            var committed = Assert.Single(Uploads("committed"));
            // The file name without its extension is the upload's guid.
            var guid = Path.GetFileNameWithoutExtension(committed);
            Assert.Equal("scan data", File.ReadAllText(committed));
            // The source file is gone once its upload is committed.
            Assert.Empty(Directory.GetFiles(folder.Path));
            // The archived copy has the guid inserted before the extension, as in "a.<guid>.txt".
            Assert.True(File.Exists(Path.Combine(archive, "a." + guid + ".txt")));
        }

        [Fact]
        public void PrinterFolderUploadsPrintStreamsAndLeavesSpoolFiles()
        {
            var printer = new Printer { Id = 1, Name = "lab", Port = 9100, Path = Path.Combine(work, "prn"), Username = "alice", Password = Crypto.Encrypt("pw"), IsEnabled = true };
            Directory.CreateDirectory(printer.Path);
            Load(printer);
            File.WriteAllText(Path.Combine(printer.Path, "job.ps"), "%!PS");
            File.WriteAllText(Path.Combine(printer.Path, "job2.spool"), "%!PS");

            Pass(new PrinterCacheUploader(TimeSpan.FromHours(1), CancellationToken.None));

            // The .info file beside the committed upload records its properties, and a .ps job
            // must be marked as a print stream.
            var info = File.ReadAllText(Path.ChangeExtension(Assert.Single(Uploads("committed")), "info"));
            Assert.Contains("IsPrintStream=True", info);
            // The uploaded job is removed, while the spool file stays in the printer folder.
            Assert.Equal(new[] { "job2.spool" }, Directory.GetFiles(printer.Path).Select(Path.GetFileName));
        }

        [Fact]
        public void RefusedUploadBecomesErrorFileIsMailedAndRetriedUnderTheSameGuid()
        {
            var printer = new Printer { Id = 1, Name = "lab", Port = 9100, Path = Path.Combine(work, "prn"), Username = "alice", Password = Crypto.Encrypt("pw"), IsEnabled = true };
            var folder = Folder("bad", "bob", "wrong");
            Load(printer, folder);
            File.WriteAllText(Path.Combine(folder.Path, "c.txt"), "refused");

            Pass(FolderUploader());

            // The refused file stays in the folder, renamed to end in .error.
            var error = Assert.Single(Directory.GetFiles(folder.Path, "*.error"));
            var mail = File.ReadAllText(Assert.Single(Directory.GetFiles(standIn.Outbox)));
            Assert.Contains("To: admin@example.com", mail);
            Assert.Contains(Path.GetFileName(error), mail);

            // The next pass is expected to read the corrected password from the live settings.
            ClientSettings.Instance.UploadFolders[0].Password = Crypto.Encrypt("pw2");
            Pass(FolderUploader());

            // From "c.txt.<guid>.error", dropping ".error" leaves "c.txt.<guid>", and the
            // extension of that name, without its dot, is the guid.
            var guid = Path.GetExtension(Path.GetFileNameWithoutExtension(error)).Substring(1);
            // The retry reuses the guid from the error file instead of starting a new upload.
            Assert.True(File.Exists(Path.Combine(standIn.Uploads, guid + ".committed")));
            Assert.Empty(Directory.GetFiles(folder.Path));
        }

        [Fact]
        public void ErrorFileOfACompletedTransactionIsNotUploadedAgain()
        {
            var folder = Folder("in", "alice", "pw");
            Load(folder);
            File.WriteAllText(Path.Combine(folder.Path, "a.txt"), "first");
            Pass(FolderUploader());
            var guid = Path.GetFileNameWithoutExtension(Assert.Single(Uploads("committed")));
            var error = Path.Combine(folder.Path, "a.txt." + guid + ".error");
            File.WriteAllText(error, "again");

            Pass(FolderUploader());

            // The pass leaves such a file in place and commits nothing new.
            Assert.True(File.Exists(error));
            Assert.Single(Uploads("committed"));
        }

        [Fact]
        public void ArchivedErrorFolderAndSpoolFilesAreIgnored()
        {
            // The archive lies inside the watched folder, so the uploader has to skip it itself.
            var folder = Folder("in", "alice", "pw", Path.Combine(work, "in", "archive"));
            Load(folder);
            // The printer points at the same folder, so both uploaders judge the same files.
            var printer = new Printer { Path = folder.Path };
            using (var uploader = FolderUploader())
            using (var printerUploader = new PrinterCacheUploader(TimeSpan.FromHours(1), CancellationToken.None))
            {
                var archived = Path.Combine(folder.Archive, "a.txt");
                var inError = Path.Combine(folder.Path, "error", "b.txt");
                var spool = Path.Combine(folder.Path, "c.spool");
                var plain = Path.Combine(folder.Path, "d.txt");
                foreach (var file in new[] { archived, inError, spool, plain })
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(file));
                    File.WriteAllText(file, "x");
                }

                // The folder uploader skips files in the archive and in an "error" subfolder.
                Assert.True(uploader.ShouldFileBeIgnored(archived, folder));
                Assert.True(uploader.ShouldFileBeIgnored(inError, folder));
                // Spool files are skipped only by the printer uploader, and plain files are taken
                // by it.
                Assert.False(uploader.ShouldFileBeIgnored(spool, folder));
                Assert.True(printerUploader.ShouldFileBeIgnored(spool, printer));
                Assert.False(printerUploader.ShouldFileBeIgnored(plain, printer));
            }
        }
    }
}
