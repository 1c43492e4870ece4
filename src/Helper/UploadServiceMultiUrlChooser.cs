/*
 * Sends each IUploadService call to the current inner service. When the call throws, it marks that
 * server's URL as failed, replaces the inner service with a new chain for the next configured URL
 * that has not failed, and repeats the call. The failed-URL set and its timestamp persist across
 * calls on the same instance, so a later call starts at the server that last worked. Execute and
 * ExecuteAsync hold the loop, SwitchTargetUrl picks the next URL, and RecreateWithUrl rebuilds the
 * layers below this one through UploadServiceFactory.
 */
using dramerio.Obiwan.Settings;
using dramerio.Obiwan.UploadService;
using NLog;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace dramerio.Obiwan.Helper
{
    public class UploadServiceMultiUrlChooser : IUploadService, IKnowMyUrl
    {
        /// <summary>
        /// Replaced on each successful switch; the call lambdas read this field each time they run,
        /// so a repeated call goes to the new service.
        /// </summary>
        private IUploadService uploadService;

        /// <summary>
        /// URLs that have failed, compared as plain strings against the configured UploadServers
        /// entries.
        /// </summary>
        HashSet<string> burnedUrls = new HashSet<string> ();
        /// <summary>
        /// Time of the most recent failure; it stays at MinValue until a failure occurs.
        /// </summary>
        DateTime youngestBurnedUrlTimestamp = DateTime.MinValue;

        public UploadServiceMultiUrlChooser(IUploadService uploadService)
        {
            this.uploadService = uploadService;
        }

        #region

        /// <summary>
        /// Turns a void call into one that returns a dummy 0, so both kinds of call share one loop.
        /// </summary>
        private void Execute(Action act)
        {
            this.Execute<int>(() => { act(); return 0; });
        }
        /// <summary>
        /// Loops until func succeeds or SwitchTargetUrl finds no other URL, then rethrows the last
        /// exception with its stack. Example with servers A, B, C and A current: A fails, so it
        /// switches to B; B fails, so it switches to C; C fails, all three are burned, and the
        /// exception reaches the caller.
        /// </summary>
        private T Execute<T>(Func<T> func)
        {
            T result = default(T);
            while (true)
            {
                try
                {
                    result = func();
                }
                catch (Exception) 
                {
                    if (!SwitchTargetUrl()) throw;
                    continue;
                }
                break;
            };
            return result;
        }

        private Task ExecuteAsync( Func<Task> asyncFunc)
        {
            return this.ExecuteAsync<int>(async () => { await asyncFunc(); return 0; });
        }
        private async Task<T> ExecuteAsync<T>(Func<Task<T>> asyncFunc)
        {
            T result;
            while (true)
            {
                try
                {
                    // ConfigureAwait(false) lets the loop continue on any thread instead of the
                    // caller's context; an exception thrown before the task is returned is caught
                    // too.
                    result = await asyncFunc().ConfigureAwait(false);
                }
                catch (Exception)
                {
                    if (!SwitchTargetUrl()) throw;
                    continue;
                }

                break;
            }
            return result;
        }

        /// <summary>
        /// Sets a new target Url for the UploadServiceClient and creates a new one if necessary.
        /// 
        /// </summary>
        /// <returns>returns false if there is no other URL to connect to. In this case the query should be dropped.</returns>
        private bool SwitchTargetUrl()
        {
            var cnt = ClientSettings.Instance?.UploadServers?.Count;
            // With no settings or only one server there is nothing to switch to, so the caller
            // rethrows at once.
            if (cnt.GetValueOrDefault() < 2) return false;

            // in den letzten x-Minuten wurde ein Webservice nicht angesprochen => Liste zurücksetzen:
            if ( burnedUrls.Any() && DateTime.Now - youngestBurnedUrlTimestamp > TimeSpan.FromMinutes(10))
                burnedUrls.Clear();

            // Stops once every configured URL is already marked, checked before the current URL is
            // added again.
            if ((ClientSettings.Instance?.UploadServers?.Count).GetValueOrDefault() <= burnedUrls.Count()) return false;

            // The inner layers report the URL of the client they wrap through IKnowMyUrl; a directly
            // wrapped UploadServiceClient exposes its endpoint. Anything else throws
            // NotSupportedException from inside the caller's catch, replacing the call's own
            // exception.
            UploadServiceClient us = uploadService as UploadServiceClient;
            IKnowMyUrl knows = uploadService as IKnowMyUrl;
            if (us == null && knows == null) throw new NotSupportedException("Clients other than UploadServiceClient are not supported");

            // It must match the UploadServers entries: OriginalString keeps the URL text as
            // configured, while the inner layers report Uri.ToString(), which may normalise it.
            string currentUrl = knows != null ? knows.GetUrl() : us.Endpoint.Address.Uri.OriginalString;
            // The set ignores duplicates, so re-adding a burned URL changes nothing, but the
            // timestamp still moves forward, which delays the ten-minute reset.
            burnedUrls.Add(currentUrl);
            youngestBurnedUrlTimestamp = DateTime.Now;

            // Picks the first unburned URL in configured order, so the order of the list sets the
            // preference.
            foreach (var url in ClientSettings.Instance.UploadServers)
            {
                if (!burnedUrls.Contains(url))
                {
                    // The old inner service is discarded, and its URL stays in burnedUrls.
                    uploadService = RecreateWithUrl(url);
                    return true;
                }
            }
            // Reached when every configured URL, the current one included, is now burned.
            return false;
        }

        /// <summary>
        /// Builds a fresh client for url and wraps it only with the layers below this class, so no
        /// second chooser or circuit breaker appears inside.
        /// </summary>
        private IUploadService RecreateWithUrl(string url)
        {
            IUploadService newObject = UploadServiceFactory.CreateUnwrapped(url);
            newObject = UploadServiceFactory.ApplyDecoratorsUntil(GetType(), newObject);
            return newObject;
        }

        /// <summary>
        /// Used by UploadServiceCircuitBreaker.GetUrl; reports the URL of the currently chosen
        /// inner service.
        /// </summary>
        public string GetUrl()
        {
            if (uploadService is IKnowMyUrl knows) return knows.GetUrl();
            UploadServiceClient wrapped = uploadService as UploadServiceClient;
            if (wrapped == null) return string.Empty;
            return wrapped.Endpoint.Address.Uri.ToString();
        }

        #endregion

        #region

        public bool CheckCredentials(string userName, string password)
        {
            return Execute(() => uploadService.CheckCredentials(userName, password));
        }

        public Task<bool> CheckCredentialsAsync(string userName, string password)
        {
            return ExecuteAsync(() => uploadService.CheckCredentialsAsync(userName, password));
        }

        public string Commit(CommitRequest req)
        {
            return Execute(() => uploadService.Commit(req));
        }

        public Task<string> CommitAsync(CommitRequest req)
        {
            return ExecuteAsync(() => uploadService.CommitAsync(req));
        }
        public void Hello(string userName, string password)
        {
            Execute(() => uploadService.Hello(userName, password));
        }

        public Task HelloAsync(string userName, string password)
        {
            return ExecuteAsync(() => uploadService.HelloAsync(userName, password));
        }

        public UploadResponse Upload(UploadRequest request)
        {
            return Execute(() => uploadService.Upload(request));
        }

        public Task<UploadResponse> UploadAsync(UploadRequest request)
        {
            return ExecuteAsync(() => uploadService.UploadAsync(request));
        }

        public string[] GetUploadUrls(string userName, string password)
        {
            return Execute(() => uploadService.GetUploadUrls(userName, password));
        }

        public Task<string[]> GetUploadUrlsAsync(string userName, string password)
        {
            return ExecuteAsync(() => uploadService.GetUploadUrlsAsync(userName, password));
        }

        public void Telemetry(string userName, string password, string telemetryData)
        {
            Execute(() => uploadService.Telemetry(userName, password, telemetryData));
        }

        public Task TelemetryAsync(string userName, string password, string telemetryData)
        {
            return ExecuteAsync(() => uploadService.TelemetryAsync(userName, password, telemetryData));
        }

        public CancelUploadResponse Cancel(CancelUploadRequest cancelRequest)
        {
            return Execute(() => uploadService.Cancel(cancelRequest));
        }

        public Task<CancelUploadResponse> CancelAsync(CancelUploadRequest cancelRequest)
        {
            return ExecuteAsync(() => uploadService.CancelAsync(cancelRequest));
        }

        public string GetSetting(string settingName, string userName, string password)
        {
            return Execute(() => uploadService.GetSetting(settingName, userName, password));
        }

        public Task<string>GetSettingAsync(string settingName, string userName, string password)
        {
            return ExecuteAsync(() => uploadService.GetSettingAsync(settingName, userName, password));
        }

        public string GetAdminMailAddress(string userName, string password)
        {
            return Execute(() => uploadService.GetAdminMailAddress(userName, password));
        }

        public Task<string> GetAdminMailAddressAsync(string userName, string password)
        {
            return ExecuteAsync(() => uploadService.GetAdminMailAddressAsync(userName, password));
        }

        public bool SendMail(SendMailRequest request)
        {
            return Execute(() => uploadService.SendMail(request));
        }

        public Task<bool> SendMailAsync(SendMailRequest request)
        {
            return ExecuteAsync(() => uploadService.SendMailAsync(request));
        }
        #endregion
    }
}
