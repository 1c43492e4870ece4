/*
 * Starts PrintService in-process with its settings copied into the program folder, then talks to
 * its HTTP API. Saving a printer opens a TCP listener on its port and deleting the printer closes
 * it again. Saving a proxy keeps its password out of settings.xml in plain text, and upload
 * clients created afterwards pick the proxy up.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Net.Sockets;
using System.ServiceModel;
using System.Text;
using System.Threading;
using dramerio.Obiwan.Core;
using dramerio.Obiwan.Helper;
using dramerio.Obiwan.Settings;
using Newtonsoft.Json.Linq;
using Xunit;

namespace dramerio.Obiwan.Tests
{
    /// <summary>The service started as under mono-service, with settings.xml in the program folder.</summary>
    public class PrintServiceTests : IDisposable
    {
        /// <summary>
        /// Subclass that exposes the protected OnStart and OnStop, so the tests can start and stop
        /// the service directly.
        /// </summary>
        private class StartableService : PrintService
        {
            public void StartService() => OnStart(new string[0]);
            public void StopService() => OnStop();
        }

        private readonly StandInHost standIn = new StandInHost();
        private readonly StartableService service = new StartableService();
        private readonly HttpClient client;

        public PrintServiceTests()
        {
            // The API host gets a free port, and daily and hourly tasks are switched off in the
            // saved settings.
            var host = "http://localhost:" + TestSettings.FreePort();
            TestSettings.Load(s =>
            {
                s.Host = host;
                s.UploadServers = new List<string> { standIn.Url };
                s.DisableDailyTasks = s.DisableHourlyTasks = true;
            });
            // The copy overwrites any earlier one and is deleted again in Dispose after the
            // service stops.
            File.Copy("settings.xml", Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "settings.xml"), true);
            service.StartService();
            client = new HttpClient { BaseAddress = new Uri(host) };
        }

        public void Dispose()
        {
            service.StopService();
            File.Delete(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "settings.xml"));
            standIn.Dispose();
        }

        private HttpResponseMessage Send(HttpMethod method, string path, JObject body = null)
        {
            // A missing body is sent as empty JSON content rather than as no content.
            var request = new HttpRequestMessage(method, path) { Content = new StringContent(body?.ToString() ?? "", Encoding.UTF8, "application/json") };
            return client.SendAsync(request).Result;
        }

        private static bool Answers(int port)
        {
            try
            {
                // A connection succeeds only while something listens on the port; a refused one
                // raises SocketException.
                using (new TcpClient("localhost", port)) { return true; }
            }
            catch (SocketException)
            {
                return false;
            }
        }

        [Fact]
        public void SavedPrinterGetsAListenerAndLosesItWhenDeleted()
        {
            var port = TestSettings.FreePort();
            var folder = Path.Combine(Path.GetTempPath(), "obiwan-tests", Guid.NewGuid().ToString("N"));
            var printer = new JObject { ["Name"] = "lab", ["Port"] = port, ["Path"] = folder, ["Username"] = "alice", ["Password"] = "pw", ["IsEnabled"] = true };

            Assert.Equal(200, (int)Send(HttpMethod.Post, "api/printer", printer).StatusCode);
            // The 300 ms pauses give the service time to open or close the listener before the
            // port is probed.
            Thread.Sleep(300);
            Assert.True(Answers(port));

            // The printer is deleted by id 1, which the test expects the first saved printer to
            // get.
            Assert.Equal(200, (int)Send(HttpMethod.Delete, "api/printer/1").StatusCode);
            Thread.Sleep(300);
            Assert.False(Answers(port));
        }

        [Fact]
        public void SavedProxyIsStoredEncryptedAndUsedByNewClients()
        {
            var invalid = Send(HttpMethod.Post, "api/proxy", new JObject { ["Enabled"] = true });
            // Enabled without a Url is rejected with status 400, and the validator's message is in
            // the body.
            Assert.Equal(400, (int)invalid.StatusCode);
            Assert.Contains("Proxy Adresse darf nicht leer sein", invalid.Content.ReadAsStringAsync().Result);

            var proxy = new JObject { ["Enabled"] = true, ["Url"] = "http://localhost:3128", ["Username"] = "pu", ["Password"] = "pp" };
            Assert.Equal(200, (int)Send(HttpMethod.Post, "api/proxy", proxy).StatusCode);

            Assert.DoesNotContain("<Password>pp</Password>", File.ReadAllText("settings.xml"));
            // A client created after the save uses the proxy address and credentials, with the
            // default web proxy switched off.
            var unwrapped = (ClientBase<UploadService.IUploadService>)UploadServiceFactory.CreateUnwrapped(standIn.Url);
            var binding = (BasicHttpBinding)unwrapped.Endpoint.Binding;
            Assert.Equal(new Uri("http://localhost:3128"), binding.ProxyAddress);
            Assert.False(binding.UseDefaultWebProxy);
            Assert.Equal("pu", unwrapped.ClientCredentials.UserName.UserName);
            Assert.Equal("pp", unwrapped.ClientCredentials.UserName.Password);
        }
    }
}
