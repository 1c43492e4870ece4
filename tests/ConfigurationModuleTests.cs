using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Text;
using dramerio.Obiwan.Settings;
using Nancy.Hosting.Self;
using Newtonsoft.Json.Linq;
using Xunit;

namespace dramerio.Obiwan.Tests
{
    public class ConfigurationModuleTests : IDisposable
    {
        private readonly StandInHost standIn = new StandInHost();
        private readonly NancyHost host;
        private readonly HttpClient client;

        public ConfigurationModuleTests()
        {
            TestSettings.Load(s => s.UploadServers = new List<string> { standIn.Url });
            var uri = new Uri("http://localhost:" + TestSettings.FreePort() + "/");
            host = new NancyHost(uri);
            host.Start();
            client = new HttpClient { BaseAddress = uri };
        }

        public void Dispose()
        {
            client.Dispose();
            host.Dispose();
            standIn.Dispose();
        }

        private HttpResponseMessage Post(string path, string json)
        {
            return client.PostAsync(path, new StringContent(json, Encoding.UTF8, "application/json")).Result;
        }

        [Fact]
        public void PostedFolderIsSavedEncryptedAndListed()
        {
            var folder = Path.Combine(Directory.GetCurrentDirectory(), "scans");
            var response = Post("api/directory", new JObject { ["Path"] = folder, ["Username"] = "u", ["Password"] = "secret", ["IsEnabled"] = true }.ToString());

            Assert.Equal(200, (int)response.StatusCode);
            Assert.True(Directory.Exists(folder));
            var saved = File.ReadAllText("settings.xml");
            Assert.Contains(folder, saved);
            Assert.DoesNotContain("secret", saved);
            var listed = JArray.Parse(client.GetStringAsync("api/directories").Result);
            Assert.Equal(folder, (string)listed[0]["Path"]);
            Assert.Equal("secret", (string)listed[0]["Password"]);
            Assert.Equal(1, (int)listed[0]["Id"]);
        }
    

        [Fact]
        public void SavedFolderIsSentToTelemetry()
        {
            var folder = Path.Combine(Directory.GetCurrentDirectory(), "scans");

            Post("api/directory", new JObject { ["Path"] = folder, ["Username"] = "alice", ["Password"] = "pw" }.ToString());

            var telemetry = File.ReadAllText(Path.Combine(standIn.DataFolder, "telemetry.log"));
            Assert.Contains("UploadCreated", telemetry);
            Assert.Contains("CurrentConfig", telemetry);
        }
    }
}
