using System;
using System.Collections.Generic;
using System.IO;
using dramerio.Obiwan.Core;
using dramerio.Obiwan.Helper;
using dramerio.Obiwan.Settings;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace dramerio.Obiwan.Tests
{
    /// <summary>
    /// A fresh working directory with settings.xml, loaded as ClientSettings.Instance the way the
    /// service loads it. The upload server is a closed local port unless a test names another.
    /// </summary>
    public static class TestSettings
    {
        public const string ClosedServer = "http://localhost:1/SOAP/UploadService.svc";

        static TestSettings()
        {
            // Runs the program's Main once, which under Mono only says to use mono-service, so
            // that the program is this domain's entry assembly as it is in the service.
            AppDomain.CurrentDomain.ExecuteAssembly(typeof(PrintService).Assembly.Location);
            // The service reads its templates relative to the program folder, its working directory.
            Mailer.Instance.mailTemplateFolderPath = Path.Combine(Path.GetDirectoryName(typeof(PrintService).Assembly.Location), "MailTemplates");
        }

        public static string NewWorkingDirectory()
        {
            var dir = Path.Combine(Path.GetTempPath(), "obiwan-tests", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            Directory.SetCurrentDirectory(dir);
            return dir;
        }

        public static ClientSettings Load(Action<ClientSettings> change = null)
        {
            NewWorkingDirectory();
            Mappings.Initialize();
            var settings = ClientSettings.Create();
            settings.UploadServers = new List<string> { ClosedServer };
            settings.MailSettings = new MailSettings { MailAdminAddress = "admin@example.com" };
            change?.Invoke(settings);
            ClientSettings.Save(settings);
            return ClientSettings.Load("settings.xml");
        }

        public static int FreePort()
        {
            var listener = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
            listener.Start();
            var port = ((System.Net.IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }
    }
}
