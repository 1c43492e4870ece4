/*
 * Checks how old and failed files are found and reported. The detector is called directly on a set
 * of folders, and the six-hour runner is started with a StandInHost so the report can be seen
 * arriving as mail in its Outbox and as an UnprocessedFiles entry in its telemetry log. Here a
 * file counts as old when its write time is set back five hours.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using dramerio.Obiwan.Maintanance;
using dramerio.Obiwan.Settings;
using Xunit;

namespace dramerio.Obiwan.Tests
{
    public class MaintenanceTests
    {
        private static string OldFile(string folder, string name)
        {
            Directory.CreateDirectory(folder);
            var path = Path.Combine(folder, name);
            File.WriteAllText(path, "x");
            File.SetLastWriteTime(path, DateTime.Now.AddHours(-5));
            return path;
        }

        /// <summary>
        /// Builds two upload folders, the first with an empty user, IsEnabled false and an optional
        /// archive, the second for bob, plus printer lab for alice writing to prn.
        /// </summary>
        private static ClientSettings Containers(string work, string archive = null)
        {
            var settings = ClientSettings.Create();
            settings.UploadFolders.Add(new UploadContainer { Path = Path.Combine(work, "in"), Archive = archive, Username = "", IsEnabled = false });
            settings.UploadFolders.Add(new UploadContainer { Path = Path.Combine(work, "in2"), Username = "bob" });
            settings.Printers.Add(new Printer { Name = "lab", Path = Path.Combine(work, "prn"), Username = "alice" });
            return settings;
        }

        [Fact]
        public void SixHourRunMailsTheReportOfOldFilesAndSendsItToTelemetry()
        {
            using (var standIn = new StandInHost())
            using (var cts = new CancellationTokenSource())
            {
                var work = TestSettings.NewWorkingDirectory();
                var notSent = OldFile(Path.Combine(work, "in"), "waiting.pdf");
                var error = OldFile(Path.Combine(work, "prn", "error"), "broken.spool");
                TestSettings.Load(s =>
                {
                    var containers = Containers(work);
                    s.UploadServers = new List<string> { standIn.Url };
                    s.UploadFolders = containers.UploadFolders;
                    s.Printers = containers.Printers;
                    s.Printers[0].Password = Crypto.Encrypt("pw");
                });

                SixHourTaskRunner.StartTaskRunner(cts.Token);
                string mail = null;
                // Polls every 500 ms, for up to about 30 seconds, until the first file shows up in
                // the Outbox.
                for (int i = 0; i < 60 && mail == null; i++)
                {
                    Thread.Sleep(500);
                    mail = Directory.GetFiles(standIn.Outbox).Select(File.ReadAllText).FirstOrDefault();
                }
                cts.Cancel();

                Assert.NotNull(mail);
                // The mail names bob as user, shows lab as a heading and gives the full paths of
                // both old files.
                Assert.Contains("Benutzer:bob", mail);
                Assert.Contains("<h4>lab</h4>", mail);
                Assert.Contains(notSent, mail);
                Assert.Contains(error, mail);
                Assert.Contains("UnprocessedFiles", File.ReadAllText(Path.Combine(standIn.DataFolder, "telemetry.log")));
            }
        }

        [Fact]
        public void DetectorSortsOldFilesAndLeavesOutArchivedAndRecentOnes()
        {
            var work = TestSettings.NewWorkingDirectory();
            var archive = Path.Combine(work, "in", "archive");
            var notSent = OldFile(Path.Combine(work, "in"), "a.pdf");
            OldFile(archive, "archived.pdf");
            File.WriteAllText(Path.Combine(work, "in", "recent.pdf"), "x");
            var error = OldFile(Path.Combine(work, "in", "Error"), "b.pdf");
            var printerError = OldFile(Path.Combine(work, "prn", "error"), "c.ps");

            var report = new UnprocessedFilesDetector().DetectFiles(Containers(work, archive)).LetterStatusReport;

            // Only one upload folder is reported although two are configured; in2 is never created
            // on disk.
            var folder = Assert.Single(report.UploadFolders);
            // a.pdf is the only unsent file, since archived.pdf lies in the archive folder and
            // recent.pdf keeps its current write time.
            Assert.Equal(new[] { notSent }, folder.NotSent);
            // Errors of an upload folder come from its Error subfolder, while those of a printer
            // come from its error subfolder.
            Assert.Equal(new[] { error }, folder.Errors);
            var printer = Assert.Single(report.Printers);
            Assert.Equal("lab", printer.Name);
            Assert.Equal(new[] { printerError }, printer.Errors);
            Assert.Equal("bob", report.User);
        }
    }
}
