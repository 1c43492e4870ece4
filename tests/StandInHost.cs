extern alias standin;
using System;
using System.Collections.Generic;
using System.IO;
using System.ServiceModel;
using StandIn = standin::UploadServiceStandIn;

namespace dramerio.Obiwan.Tests
{
    /// <summary>
    /// The upload service stand-in, hosted in the test process on a free local port. It knows
    /// alice/pw and bob/pw2.
    /// </summary>
    public sealed class StandInHost : IDisposable
    {
        private readonly ServiceHost host;

        public StandInHost(params string[] uploadUrls)
        {
            // A new Guid per host keeps each test's files apart.
            DataFolder = Path.Combine(Path.GetTempPath(), "obiwan-standin", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(DataFolder);
            // FreePort finds a port that is unused at that moment, and the service is bound to it
            // here.
            Url = "http://localhost:" + TestSettings.FreePort() + "/SOAP/UploadService.svc";
            var users = new Dictionary<string, string> { ["alice"] = "pw", ["bob"] = "pw2" };
            var service = new StandIn.UploadService(DataFolder, users, uploadUrls, "admin@stand-in.example");
            host = new ServiceHost(service, new Uri(Url));
            // Raises the small default message size so that larger uploads are not refused.
            host.AddServiceEndpoint(typeof(StandIn.IUploadServiceContract), new BasicHttpBinding { MaxReceivedMessageSize = int.MaxValue }, "");
            host.Open();
        }

        public string Url { get; }
        public string DataFolder { get; }

        public string Uploads => Path.Combine(DataFolder, "uploads");
        public string Outbox => Path.Combine(DataFolder, "outbox");

        public void Dispose()
        {
            host.Close();
        }
    }
}
