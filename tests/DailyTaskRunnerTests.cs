/*
 * Starts the daily task runner with one upload server, a StandInHost built with a second URL, and
 * expects that URL to appear in settings.xml; after the token is cancelled, the runner's task must
 * be completed.
 */
using System.Collections.Generic;
using System.IO;
using System.Threading;
using dramerio.Obiwan.Maintanance;
using dramerio.Obiwan.Settings;
using Xunit;

namespace dramerio.Obiwan.Tests
{
    public class DailyTaskRunnerTests
    {
        [Fact]
        public void FirstRunAddsTheServersUrlsToSettings()
        {
            const string newUrl = "http://127.0.0.1:7727/SOAP/UploadService.svc";
            using (var standIn = new StandInHost(newUrl))
            using (var cts = new CancellationTokenSource())
            {
                TestSettings.Load(s =>
                {
                    s.UploadServers = new List<string> { standIn.Url };
                    s.UploadFolders.Add(new UploadContainer { Path = "in", Username = "alice", Password = Crypto.Encrypt("pw") });
                });

                var stopped = DailyTaskRunner.StartTaskRunner(cts.Token);
                // Polls every 500 ms for at most 60 rounds, about 30 seconds, and stops early once
                // the file holds the new URL.
                for (int i = 0; i < 60 && !File.ReadAllText("settings.xml").Contains(newUrl); i++)
                {
                    Thread.Sleep(500);
                }
                cts.Cancel();

                Assert.Contains(newUrl, File.ReadAllText("settings.xml"));
                Assert.True(stopped.IsCompleted);
            }
        }
    }
}
