/*
 * Runs a print and an upload, first without hook scripts and then with them, and uses the log file
 * to check which hooks ran and with what arguments. The constructor points ScriptHookCaller at the
 * powershell file in the nearest stubs folder above the program folder and sends the log into the
 * test's working directory. Dispose undoes both and removes the Scripts folder, so later tests run
 * without hooks.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using dramerio.Obiwan.Helper;
using dramerio.Obiwan.Printing;
using dramerio.Obiwan.Settings;
using dramerio.Obiwan.Upload;
using Xunit;

namespace dramerio.Obiwan.Tests
{
    /// <summary>
    /// The hooks in the Scripts folder next to the program, run through the PowerShell stand-in;
    /// each script appends its name and arguments to the file named by HOOK_LOG.
    /// </summary>
    public class ScriptHookTests : IDisposable
    {
        private static readonly string Scripts = Path.Combine(Path.GetDirectoryName(typeof(ScriptHookCaller).Assembly.Location), "Scripts");
        private readonly StandInHost standIn = new StandInHost();
        private readonly CancellationTokenSource cts = new CancellationTokenSource();
        private readonly string work;
        private readonly string hookLog;

        public ScriptHookTests()
        {
            work = TestSettings.NewWorkingDirectory();
            hookLog = Path.Combine(work, "hooks.log");
            Environment.SetEnvironmentVariable("HOOK_LOG", hookLog);
            var stubs = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
            // Climbs from the program folder through its parents until one of them contains a
            // stubs folder.
            while (!Directory.Exists(Path.Combine(stubs.FullName, "stubs")))
            {
                stubs = stubs.Parent;
            }
            ScriptHookCaller.Instance.PowerShellExePath = Path.Combine(stubs.FullName, "stubs", "powershell");
        }

        public void Dispose()
        {
            cts.Cancel();
            standIn.Dispose();
            ScriptHookCaller.Instance.PowerShellExePath = null;
            if (Directory.Exists(Scripts))
            {
                Directory.Delete(Scripts, true);
            }
        }

        private static void WriteScripts()
        {
            Directory.CreateDirectory(Scripts);
            foreach (var hook in new[] { "PrePrint", "PreUpload", "PostUpload", "UploadError" })
            {
                // Each script prints every argument followed by '|', puts the hook name in front
                // of the line and appends it with a newline to HOOK_LOG, giving one line per call.
                File.WriteAllText(Path.Combine(Scripts, hook + ".ps1"), "for a in \"$@\"; do printf '%s|' \"$a\"; done | sed 's/^/" + hook + " /' >> \"$HOOK_LOG\"; echo >> \"$HOOK_LOG\"\n");
            }
        }

        private void PrintAndUpload(UploadContainer folder, string file)
        {
            // Each call builds a printer on a new free port and saves settings with only the given
            // upload folder added.
            var printer = new Printer { Name = "lab", Port = TestSettings.FreePort(), Path = Path.Combine(work, "prn") };
            TestSettings.Load(s =>
            {
                s.UploadServers = new List<string> { standIn.Url };
                s.UploadFolders.Add(folder);
            });
            new PrintStreamWatcher(printer).Start(cts.Token);
            using (var client = new TcpClient("localhost", printer.Port))
            {
                // Writes five bytes, a minimal PostScript job, so that the PrePrint hook has a
                // spooled file to report.
                client.GetStream().Write(Encoding.ASCII.GetBytes("%!PS\n"), 0, 5);
            }
            Thread.Sleep(500);
            Directory.CreateDirectory(folder.Path);
            File.WriteAllText(Path.Combine(folder.Path, file), "data");
            using (var uploader = new UploadfolderUploader(TimeSpan.FromHours(1), CancellationToken.None))
            {
                // UploadFiles runs one pass, and the test waits for it synchronously.
                uploader.UploadFiles().Wait();
            }
        }

        private static UploadContainer Folder(string path, string user, string password) =>
            new UploadContainer { Path = path, Username = user, Password = Crypto.Encrypt(password), IsEnabled = true };

        [Fact]
        public void EachHookGetsTheArgumentsOfItsStepAndNothingRunsWithoutAScript()
        {
            PrintAndUpload(Folder(Path.Combine(work, "quiet"), "alice", "pw"), "a.txt");
            // Without scripts no hook leaves a trace, so the log file is never created.
            Assert.False(File.Exists(hookLog));

            WriteScripts();
            var good = Path.Combine(work, "in");
            PrintAndUpload(Folder(good, "alice", "pw"), "b.txt");
            var bad = Path.Combine(work, "bad");
            PrintAndUpload(Folder(bad, "bob", "wrong"), "c.txt");

            var lines = File.ReadAllLines(hookLog);
            // Six lines are expected: PrePrint, PreUpload and PostUpload for alice's good folder,
            // then PrePrint, PreUpload and UploadError for bob's wrong password.
            Assert.Equal(6, lines.Length);
            Assert.Matches("^PrePrint " + Regex(Path.Combine(work, "prn")) + "/\\d+_\\d+-\\d+\\.spool\\|$", lines[0]);
            // The upload hooks get the file path with a 36-character GUID suffix appended.
            Assert.Matches("^PreUpload " + Regex(Path.Combine(good, "b.txt")) + "\\.[0-9a-f-]{36}\\|$", lines[1]);
            Assert.Matches("^PostUpload " + Regex(Path.Combine(good, "b.txt")) + "\\.[0-9a-f-]{36}\\|$", lines[2]);
            Assert.StartsWith("PrePrint ", lines[3]);
            Assert.StartsWith("PreUpload " + Path.Combine(bad, "c.txt"), lines[4]);
            // UploadError gets that name with .uploading added, plus a second, non-empty argument.
            Assert.Matches("^UploadError " + Regex(Path.Combine(bad, "c.txt")) + "\\.[0-9a-f-]{36}\\.uploading\\|.+\\|$", lines[5]);
        }

        /// <summary>
        /// Escapes the paths so that their separators and dots match literally in the patterns.
        /// </summary>
        private static string Regex(string text) => System.Text.RegularExpressions.Regex.Escape(text);
    }
}
