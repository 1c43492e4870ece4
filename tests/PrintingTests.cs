/*
 * Runs PrintStreamWatcher on a free local port and sends raw jobs to it over TCP, then checks what
 * was saved in the printer's folder or its error folder. It also tests FileNameResolver and
 * ExtensionResolver directly on job text.
 */
using System;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using dramerio.Obiwan.Printing;
using dramerio.Obiwan.Settings;
using Xunit;

namespace dramerio.Obiwan.Tests
{
    public class PrintingTests : IDisposable
    {
        private readonly CancellationTokenSource cts = new CancellationTokenSource();
        private readonly Printer printer;

        public PrintingTests()
        {
            // With a one-second read timeout, the watcher gives up on a connection that Send keeps
            // open for 2.5 seconds.
            TestSettings.Load(s => s.ReadTimeoutSeconds = 1);
            printer = new Printer { Name = "lab", Port = TestSettings.FreePort(), Path = Path.Combine(Directory.GetCurrentDirectory(), "prn") };
        }

        public void Dispose() => cts.Cancel();

        private void Listen() => new PrintStreamWatcher(printer).Start(cts.Token);

        /// <summary>Sends the job, and closes the connection only when close is set.</summary>
        private void Send(string job, bool close = true)
        {
            using (var client = new TcpClient("localhost", printer.Port))
            {
                var bytes = Encoding.ASCII.GetBytes(job);
                client.GetStream().Write(bytes, 0, bytes.Length);
                if (!close)
                {
                    Thread.Sleep(2500);
                }
            }
            // The half-second pause after closing gives the watcher time to finish with the job
            // before the folder is read.
            Thread.Sleep(500);
        }

        private string[] Files(string folder = "") => Directory.GetFiles(Path.Combine(printer.Path, folder)).Select(Path.GetFileName).ToArray();

        private string Resolve(string job)
        {
            // The job goes through a file on disk because Resolve takes the printer and an open
            // stream.
            File.WriteAllText("job.spool", job);
            using (var stream = new FileStream("job.spool", FileMode.Open))
            {
                return new FileNameResolver().Resolve(printer, stream);
            }
        }

        [Fact]
        public void JobSentToThePortIsSavedUnderItsResolvedName()
        {
            Listen();

            Send("%!PS-Adobe-3.0\n%%For: alice\n%%Title: Report\n\nshowpage\n");

            var file = Assert.Single(Files());
            // The saved name is the port, the printer name, the %%For user, the %%Title and a hex
            // part, with the ps extension.
            Assert.Matches("^" + printer.Port + "_lab_alice_Report_[0-9A-F]+\\.ps$", file);
        }

        [Fact]
        public void IncompleteJobsAreDeletedOrMovedToTheErrorFolder()
        {
            Listen();

            // An empty connection and an HTTP request leave no file at all, while a PostScript job
            // cut short is moved as a .spool file into error.
            Send("", close: false);
            Assert.Empty(Files());

            Send("GET / HTTP/1.1\r\nHost: localhost\r\n\r\n", close: false);
            Assert.Empty(Files());

            Send("%!PS-Adobe-3.0\n%%Title: cut", close: false);
            Assert.Empty(Files());
            Assert.EndsWith(".spool", Assert.Single(Files("error")));
        }

        [Fact]
        public void NamesComeFromDriverCommentsThenPjlWithShortTitlesAndSafeCharacters()
        {
            var port = printer.Port + "_lab_";

            // Driver comments win over PJL, and PJL supplies the user and job name when there are
            // none. Titles are cut to 20 characters, so a title of 23 digits keeps the first 20.
            // '/' and NUL become 'x', and without a title the result is null.
            Assert.StartsWith(port + "alice_Report_", Resolve("%%For: alice\n%%Title: Report\n@PJL JOB NAME=\"Other\"\n@PJL COMMENT \"Username: bob;\"\n"));
            Assert.StartsWith(port + "bob_Invoice 42_", Resolve("@PJL JOB NAME=\"Invoice 42\"\n@PJL COMMENT \"Username: bob; App\"\n@PJL ENTER LANGUAGE=PCL\n"));
            Assert.StartsWith(port + "alice_12345678901234567890_", Resolve("%%For: alice\n%%Title: 12345678901234567890123\n"));
            Assert.StartsWith(port + "axb_cxd_", Resolve("%%For: a/b\n%%Title: c\0d\n"));
            Assert.Null(Resolve("@PJL COMMENT \"Username: carol\"\n"));
        }

        [Fact]
        public void ExtensionFollowsTheFirstMarker()
        {
            // The first marker found decides between PostScript and PCL, and text with neither
            // gets ps.
            Assert.Equal("ps", ExtensionResolver.Resolve("%!PS-Adobe\n@PJL ENTER LANGUAGE=PCL"));
            Assert.Equal("ps", ExtensionResolver.Resolve("@PJL ENTER LANGUAGE=POSTSCRIPT"));
            Assert.Equal("pcl", ExtensionResolver.Resolve("@PJL ENTER LANGUAGE=PCL"));
            Assert.Equal("ps", ExtensionResolver.Resolve("plain text"));
        }
    }
}
