// Stand-in for the upload service: keeps uploads, settings, mails and telemetry in a data folder.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.ServiceModel;
using System.Text;
using dramerio.Obiwan.UploadService;

namespace UploadServiceStandIn
{
    [ServiceContract(Name = "IUploadService", Namespace = "http://tempuri.org/")]
    public interface IUploadServiceContract
    {
        [OperationContract]
        void Hello(string userName, string password);

        [OperationContract]
        UploadResponse Upload(UploadRequest request);

        [OperationContract]
        string Commit(CommitRequest req);

        [OperationContract]
        CancelUploadResponse Cancel(CancelUploadRequest cancelRequest);

        [OperationContract]
        string[] GetUploadUrls(string userName, string password);

        [OperationContract]
        void Telemetry(string userName, string password, string telemetryData);

        [OperationContract]
        string GetSetting(string settingName, string userName, string password);

        [OperationContract]
        string GetAdminMailAddress(string userName, string password);

        [OperationContract]
        bool SendMail(SendMailRequest request);
    }

    /// <summary>
    /// Uploads are kept under the transaction guid in DATA/uploads as GUID.pending and, once
    /// committed, GUID.committed, each with GUID.info (file name and IsPrintStream). Mails go to
    /// DATA/outbox, telemetry to DATA/telemetry.log, and settings are read from DATA/settings.txt.
    /// </summary>
    [ServiceBehavior(InstanceContextMode = InstanceContextMode.Single, ConcurrencyMode = ConcurrencyMode.Multiple)]
    public class UploadService : IUploadServiceContract
    {
        private readonly object sync = new object();
        private readonly string dataFolder;
        private readonly Dictionary<string, string> users;
        private readonly string[] uploadUrls;
        private readonly string adminAddress;

        public UploadService(string dataFolder, Dictionary<string, string> users, string[] uploadUrls, string adminAddress)
        {
            this.dataFolder = dataFolder;
            this.users = users;
            this.uploadUrls = uploadUrls;
            this.adminAddress = adminAddress;
            Directory.CreateDirectory(UploadsFolder);
            Directory.CreateDirectory(Path.Combine(dataFolder, "outbox"));
        }

        private string UploadsFolder => Path.Combine(dataFolder, "uploads");

        private string UploadPath(string guid, string state) => Path.Combine(UploadsFolder, Path.GetFileName(guid) + "." + state);

        private void CheckCredentials(string userName, string password)
        {
            if (userName == null || !users.TryGetValue(userName, out var known) || known != password)
            {
                throw new FaultException("Unknown user name or wrong password");
            }
        }

        /// <summary>A reachability check: it answers whatever the credentials are.</summary>
        public void Hello(string userName, string password)
        {
        }

        public UploadResponse Upload(UploadRequest request)
        {
            CheckCredentials(request.UserName, request.Password);
            lock (sync)
            {
                using (var file = File.Create(UploadPath(request.TransactionGuid, "pending")))
                {
                    request.Data.CopyTo(file);
                }
                File.WriteAllLines(UploadPath(request.TransactionGuid, "info"),
                    new[] { "FileName=" + request.FileName, "IsPrintStream=" + request.IsPrintStream, "UserName=" + request.UserName });
            }
            Console.WriteLine("Upload {0}: {1}", request.TransactionGuid, request.FileName);
            return new UploadResponse { Message = "OK" };
        }

        public string Commit(CommitRequest req)
        {
            CheckCredentials(req.UserName, req.Password);
            lock (sync)
            {
                var pending = UploadPath(req.TransactionGuid, "pending");
                if (!File.Exists(pending))
                {
                    return "No pending upload for transaction " + req.TransactionGuid;
                }
                File.Move(pending, UploadPath(req.TransactionGuid, "committed"));
            }
            Console.WriteLine("Commit {0}", req.TransactionGuid);
            return "";
        }

        public CancelUploadResponse Cancel(CancelUploadRequest cancelRequest)
        {
            CheckCredentials(cancelRequest.UserName, cancelRequest.Password);
            lock (sync)
            {
                var pending = UploadPath(cancelRequest.TransactionGuid, "pending");
                if (File.Exists(pending))
                {
                    File.Delete(pending);
                    File.Delete(UploadPath(cancelRequest.TransactionGuid, "info"));
                    return new CancelUploadResponse { CancelResult = CancelResult.RequestCanceled };
                }
                var result = File.Exists(UploadPath(cancelRequest.TransactionGuid, "committed"))
                    ? CancelResult.RequestAlreadyCompleted
                    : CancelResult.RequestNotFound;
                return new CancelUploadResponse { CancelResult = result };
            }
        }

        public string[] GetUploadUrls(string userName, string password)
        {
            CheckCredentials(userName, password);
            return uploadUrls;
        }

        public void Telemetry(string userName, string password, string telemetryData)
        {
            CheckCredentials(userName, password);
            lock (sync)
            {
                File.AppendAllText(Path.Combine(dataFolder, "telemetry.log"), telemetryData.Replace("\n", " ") + Environment.NewLine);
            }
        }

        public string GetSetting(string settingName, string userName, string password)
        {
            CheckCredentials(userName, password);
            var file = Path.Combine(dataFolder, "settings.txt");
            if (!File.Exists(file))
            {
                return null;
            }
            return File.ReadAllLines(file)
                .Select(line => line.Split(new[] { '=' }, 2))
                .Where(pair => pair.Length == 2 && pair[0].Trim() == settingName)
                .Select(pair => pair[1].Trim())
                .FirstOrDefault();
        }

        public string GetAdminMailAddress(string userName, string password)
        {
            CheckCredentials(userName, password);
            return adminAddress;
        }

        public bool SendMail(SendMailRequest request)
        {
            CheckCredentials(request.Username, request.Password);
            var mail = new StringBuilder()
                .AppendLine("To: " + string.Join(", ", request.Recipients ?? new string[0]))
                .AppendLine("Subject: " + request.Subject)
                .AppendLine()
                .AppendLine(request.HtmlBody);
            var file = Path.Combine(dataFolder, "outbox", DateTime.Now.ToString("yyyyMMdd-HHmmss-fff") + "-" + Guid.NewGuid().ToString("N").Substring(0, 8) + ".eml");
            File.WriteAllText(file, mail.ToString());
            Console.WriteLine("Mail '{0}' written to {1}", request.Subject, file);
            return true;
        }
    }

    public static class Program
    {
        /// <summary>
        /// Arguments: [--listen URL] [--data DIR] [--user NAME=PASSWORD]... [--upload-url URL]...
        /// [--admin ADDRESS]. Runs until it is killed.
        /// </summary>
        public static void Main(string[] args)
        {
            var listen = "http://localhost:7727/SOAP/UploadService.svc";
            var data = "uploadservice-data";
            var users = new Dictionary<string, string>();
            var urls = new List<string>();
            string admin = null;
            for (int i = 0; i + 1 < args.Length; i += 2)
            {
                switch (args[i])
                {
                    case "--listen": listen = args[i + 1]; break;
                    case "--data": data = args[i + 1]; break;
                    case "--user":
                        var pair = args[i + 1].Split(new[] { '=' }, 2);
                        users[pair[0]] = pair.Length > 1 ? pair[1] : string.Empty;
                        break;
                    case "--upload-url": urls.Add(args[i + 1]); break;
                    case "--admin": admin = args[i + 1]; break;
                    default: throw new ArgumentException("Unknown argument " + args[i]);
                }
            }

            var service = new UploadService(Path.GetFullPath(data), users, urls.ToArray(), admin);
            using (var host = new ServiceHost(service, new Uri(listen)))
            {
                var binding = new BasicHttpBinding { MaxReceivedMessageSize = int.MaxValue, MaxBufferSize = int.MaxValue };
                binding.ReaderQuotas.MaxStringContentLength = int.MaxValue;
                host.AddServiceEndpoint(typeof(IUploadServiceContract), binding, "");
                host.Open();
                Console.WriteLine("Upload service stand-in listening on {0}, data in {1}", listen, Path.GetFullPath(data));
                System.Threading.Thread.Sleep(System.Threading.Timeout.Infinite);
            }
        }
    }
}
