/*
 * Runs each IUploadService call through a Polly retry policy against the same wrapped service and
 * logs the first failure as a warning. Each instance builds two policies, one for synchronous and
 * one for asynchronous calls, and every interface method hands its call to the matching one.
 * UploadServiceFactory places this class innermost, directly around the client. Each attempt that
 * UploadServiceMultiUrlChooser makes against one URL can therefore hit that URL twice.
 */
using Polly;
using System;
using System.ServiceModel;
using System.Threading.Tasks;
using dramerio.Obiwan.UploadService;
using NLog;

namespace dramerio.Obiwan.Helper
{
    /// <summary>
    /// A decorator for UploadServiceClient which retries a call to the Webservice once directly if an error occurs. 
    /// (Behaviour differs from UploadServiceMultiUrlChooser. UploadServiceMultiUrlChooser switches to other Webservices.) 
    /// </summary>
    public class UploadServiceDirectRetrier : IUploadService, IKnowMyUrl
    {
        private readonly IUploadService uploadService;
        /// <summary>
        /// One NLog logger for the class, shared by all instances.
        /// </summary>
        private static Logger log = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Retry() without a count retries once: the call runs at most twice, and the second
        /// exception reaches the caller unchanged.
        /// </summary>
        private readonly Policy pol;
        /// <summary>
        /// The async policy catches exceptions thrown while awaiting the returned task as well as
        /// those thrown before the task is returned.
        /// </summary>
        private readonly Policy asyncPol;

        public UploadServiceDirectRetrier(IUploadService uploadService)
        {
            this.uploadService = uploadService;
            // OnRetry runs just before the second attempt; there is no delay between the two
            // attempts.
            this.pol = Policy.Handle<Exception>().Retry(OnRetry);
            this.asyncPol = Policy.Handle<Exception>().RetryAsync(OnRetry);
        }

        /// <summary>
        /// Receives the exception and the retry number, which is always 1 here because only one
        /// retry is allowed.
        /// </summary>
        void OnRetry(Exception e, int i)
        {
            log.Warn(e, "Error while calling Webservice on first try.");
        }

        public CancelUploadResponse Cancel(CancelUploadRequest cancelRequest)
        {
            // Example: if the first Cancel throws, a warning is logged and Cancel runs again; if
            // that throws too, the exception goes up to the next layer.
            return pol.Execute(() => uploadService.Cancel(cancelRequest));
        }

        public Task<CancelUploadResponse> CancelAsync(CancelUploadRequest cancelRequest)
        {
            return asyncPol.ExecuteAsync(() => uploadService.CancelAsync(cancelRequest));
        }

        public bool CheckCredentials(string userName, string password)
        {
            return pol.Execute(() => uploadService.CheckCredentials(userName, password));
        }

        public Task<bool> CheckCredentialsAsync(string userName, string password)
        {
            return asyncPol.ExecuteAsync(() => uploadService.CheckCredentialsAsync(userName, password));
        }

        public string Commit(CommitRequest req)
        {
            return pol.Execute(() => uploadService.Commit(req));
        }

        public Task<string> CommitAsync(CommitRequest req)
        {
            return asyncPol.ExecuteAsync(() => uploadService.CommitAsync(req));
        }

        public string GetAdminMailAddress(string userName, string password)
        {
            return pol.Execute(() => uploadService.GetAdminMailAddress(userName, password));
        }

        public Task<string> GetAdminMailAddressAsync(string userName, string password)
        {
            return asyncPol.ExecuteAsync(() => uploadService.GetAdminMailAddressAsync(userName, password));
        }

        public string GetSetting(string settingName, string userName, string password)
        {
            return pol.Execute(() => uploadService.GetSetting(settingName, userName, password));

        }

        public Task<string> GetSettingAsync(string settingName, string userName, string password)
        {
            return asyncPol.ExecuteAsync(() => uploadService.GetSettingAsync(settingName, userName, password));

        }

        public string[] GetUploadUrls(string userName, string password)
        {
            return pol.Execute(() => uploadService.GetUploadUrls(userName, password));
        }

        public Task<string[]> GetUploadUrlsAsync(string userName, string password)
        {
            return asyncPol.ExecuteAsync(() => uploadService.GetUploadUrlsAsync(userName, password));
        }

        public void Hello(string userName, string password)
        {
            // Void calls are retried the same way; only an exception, never a returned value,
            // triggers the retry.
            pol.Execute(() => uploadService.Hello(userName, password));
        }

        public Task HelloAsync(string userName, string password)
        {
            return asyncPol.ExecuteAsync(() => uploadService.HelloAsync(userName, password));
        }

        public bool SendMail(SendMailRequest request)
        {
            return pol.Execute(() => uploadService.SendMail(request));
        }

        public Task<bool> SendMailAsync(SendMailRequest request)
        {
            return asyncPol.ExecuteAsync(() => uploadService.SendMailAsync(request));
        }

        public void Telemetry(string userName, string password, string telemetryData)
        {
            pol.Execute(() => uploadService.Telemetry(userName, password, telemetryData));
        }

        public Task TelemetryAsync(string userName, string password, string telemetryData)
        {
            return asyncPol.ExecuteAsync(() => uploadService.TelemetryAsync(userName, password, telemetryData));
        }

        public UploadResponse Upload(UploadRequest request)
        {
            return pol.Execute(() => uploadService.Upload(request));
        }

        public Task<UploadResponse> UploadAsync(UploadRequest request)
        {
            return asyncPol.ExecuteAsync(() => uploadService.UploadAsync(request));
        }

        /// <summary>
        /// Passes the URL question down so outer layers can learn which server this retrier talks
        /// to; UploadServiceMultiUrlChooser records that URL when it marks a server as failed.
        /// </summary>
        public string GetUrl()
        {
            if (uploadService is IKnowMyUrl knows) return knows.GetUrl();
            UploadServiceClient wrapped = uploadService as UploadServiceClient;
            if (wrapped == null) return string.Empty;
            return wrapped.Endpoint.Address.Uri.ToString();
        }
    }
}
