/*
 * Starts a NancyHost on a free port over settings that hold one upload folder with id 1 and use a
 * StandInHost as upload server. It then calls the settings API over HTTP and checks the validators
 * and the upload client factory directly. ServerSettings.Instance is replaced in the constructor,
 * and again before each server-side value is written to settings.txt in the host's data folder.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.ServiceModel;
using dramerio.Obiwan.Helper;
using dramerio.Obiwan.Settings;
using dramerio.Obiwan.Validation;
using Nancy.Hosting.Self;
using Newtonsoft.Json.Linq;
using Xunit;

namespace dramerio.Obiwan.Tests
{
    /// <summary>The settings API through ConfigurationModule and the rules it rests on.</summary>
    public class SettingsApiTests : IDisposable
    {
        private readonly StandInHost standIn = new StandInHost();
        private readonly NancyHost host;
        private readonly HttpClient client;

        public SettingsApiTests()
        {
            TestSettings.Load(s =>
            {
                s.UploadServers = new List<string> { standIn.Url };
                // This folder with Id 1 sits at index 0 of the directory listing, which is why the
                // posted folder is read at index 1.
                s.UploadFolders.Add(new UploadContainer { Id = 1, Path = "in", Username = "alice", Password = Crypto.Encrypt("pw") });
            });
            ServerSettings.Instance = new ServerSettings();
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

        private void ServerSetting(string line) => File.WriteAllText(Path.Combine(standIn.DataFolder, "settings.txt"), line + "\n");

        private string Get(string path) => client.GetStringAsync(path).Result;

        private HttpResponseMessage Post(string path, string json)
        {
            return client.PostAsync(path, new StringContent(json, System.Text.Encoding.UTF8, "application/json")).Result;
        }

        [Fact]
        public void PostedFolderIsSavedEncryptedAndListed()
        {
            var folder = Path.Combine(Directory.GetCurrentDirectory(), "scans");
            var response = Post("api/directory", new JObject { ["Path"] = folder, ["Username"] = "u", ["Password"] = "secret", ["IsEnabled"] = true }.ToString());

            Assert.Equal(200, (int)response.StatusCode);
            // Saving a folder also creates it on disk.
            Assert.True(Directory.Exists(folder));
            var saved = File.ReadAllText("settings.xml");
            Assert.Contains(folder, saved);
            Assert.DoesNotContain("secret", saved);
            var listed = JArray.Parse(Get("api/directories"));
            Assert.Equal(folder, (string)listed[1]["Path"]);
            // The listing gives the password back decrypted and assigns the new folder Id 2, one
            // past the existing one.
            Assert.Equal("secret", (string)listed[1]["Password"]);
            Assert.Equal(2, (int)listed[1]["Id"]);
        }

        [Fact]
        public void SavedFolderIsSentToTelemetry()
        {
            var folder = Path.Combine(Directory.GetCurrentDirectory(), "scans");

            Post("api/directory", new JObject { ["Path"] = folder, ["Username"] = "alice", ["Password"] = "pw" }.ToString());

            var telemetry = File.ReadAllText(Path.Combine(standIn.DataFolder, "telemetry.log"));
            // Saving a folder sends both an UploadCreated event and the CurrentConfig to
            // telemetry.
            Assert.Contains("UploadCreated", telemetry);
            Assert.Contains("CurrentConfig", telemetry);
        }

        [Fact]
        public void MessageOfTheDayComesFromTheServerOrIsEmpty()
        {
            // Before any motd line is written, the API answers with an empty string.
            Assert.Equal("", Get("api/motd"));

            ServerSettings.Instance = new ServerSettings();
            ServerSetting("motd=Wartung am Freitag");

            Assert.Equal("Wartung am Freitag", Get("api/motd"));
        }

        [Fact]
        public void UpdateIsRequiredOnlyForANewerServerVersion()
        {
            Assert.Equal("false", Get("api/shouldUpdate"));

            foreach (var (version, expected) in new[] { ("1.0.0.0", "false"), ("0.9", "false"), ("1.0.0.1", "true") })
            {
                ServerSettings.Instance = new ServerSettings();
                ServerSetting("version=" + version);
                Assert.Equal(expected, Get("api/shouldUpdate"));
            }
        }

        [Fact]
        public void DirectoryTreeListsVisibleSubfolders()
        {
            var root = Directory.GetCurrentDirectory() + "/";
            Directory.CreateDirectory(root + "visible");
            Directory.CreateDirectory(root + ".hidden");
            // The folder to list is sent as the form field dir, with a trailing slash.
            var form = new FormUrlEncodedContent(new Dictionary<string, string> { ["dir"] = root });

            var tree = client.PostAsync("api/directoryTree", form).Result.Content.ReadAsStringAsync().Result;

            Assert.StartsWith("<ul class=\"jqueryFileTree\"", tree);
            Assert.Contains(">visible</a>", tree);
            // display:none is stripped first, so that only a listed .hidden folder could match
            // 'hidden'.
            Assert.DoesNotContain("hidden", tree.Replace("display:none", ""));
        }

        [Fact]
        public void UnhandledErrorAnswers500WithItsMessage()
        {
            // Truncated JSON makes the request fail, and the answer is 500 with a JSON body that
            // carries Message.
            var response = client.PostAsync("api/directory", new StringContent("{\"Path\": [", System.Text.Encoding.UTF8, "application/json")).Result;

            Assert.Equal(500, (int)response.StatusCode);
            Assert.NotNull((string)JObject.Parse(response.Content.ReadAsStringAsync().Result)["Message"]);
        }

        [Fact]
        public void UnknownPrinterIdSuggestsTheNextPortAndAFreeFolder()
        {
            var suggestion = JObject.Parse(Get("api/printer/7"));
            // With no printers, the suggested port is 9100 and the path is a numbered folder under
            // smartprint that does not exist yet.
            Assert.Equal(9100, (int)suggestion["Port"]);
            Assert.False(Directory.Exists((string)suggestion["Path"]));
            Assert.Matches(@"smartprint[\\/]\d+$", (string)suggestion["Path"]);

            ClientSettings.Instance.Printers.Add(new Printer { Id = 1, Port = 9300 });
            ClientSettings.Instance.Printers.Add(new Printer { Id = 2, Port = 5000 });
            // An unknown id gets one past the highest port, so 9300 and 5000 give 9301, while a
            // known id returns its own port.
            Assert.Equal(9301, (int)JObject.Parse(Get("api/printer/7"))["Port"]);
            Assert.Equal(5000, (int)JObject.Parse(Get("api/printer/2"))["Port"]);
        }

        [Fact]
        public void ProxyNeedsAParseableUrlOnlyWhenEnabled()
        {
            var validator = new ProxySettingsvalidator();

            Assert.True(validator.Validate(new ProxySettings { Enabled = false }).IsValid);
            // Enabled without a Url yields exactly one error with this message, and a Url that
            // does not parse also fails.
            Assert.Equal("Proxy Adresse darf nicht leer sein", Assert.Single(validator.Validate(new ProxySettings { Enabled = true }).Errors).ErrorMessage);
            Assert.False(validator.Validate(new ProxySettings { Enabled = true, Url = "not a url" }).IsValid);
            Assert.True(validator.Validate(new ProxySettings { Enabled = true, Url = "http://proxy:3128" }).IsValid);
        }

        [Fact]
        public void ProxyIsSetOnTheBindingOnlyWhenEnabledWithAUrlAndCredentialsOnlyWithAUser()
        {
            Func<ProxySettings, ClientBase<UploadService.IUploadService>> client = proxy =>
            {
                ClientSettings.Instance.ProxySettings = proxy;
                return (ClientBase<UploadService.IUploadService>)UploadServiceFactory.CreateUnwrapped(standIn.Url);
            };
            Func<ClientBase<UploadService.IUploadService>, BasicHttpBinding> binding = c => (BasicHttpBinding)c.Endpoint.Binding;

            // Disabled, or enabled with an empty Url, leaves ProxyAddress null.
            Assert.Null(binding(client(new ProxySettings { Enabled = false, Url = "http://proxy:3128" })).ProxyAddress);
            Assert.Null(binding(client(new ProxySettings { Enabled = true, Url = "" })).ProxyAddress);
            var anonymous = client(new ProxySettings { Enabled = true, Url = "http://proxy:3128" });
            Assert.Equal(new Uri("http://proxy:3128"), binding(anonymous).ProxyAddress);
            // With a Url but no username, the binding uses no proxy credentials and the client
            // carries no user name.
            Assert.Equal(HttpProxyCredentialType.None, binding(anonymous).Security.Transport.ProxyCredentialType);
            Assert.Null(anonymous.ClientCredentials.UserName.UserName);
        }
    }
}
