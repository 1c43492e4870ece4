/*
 * Wraps another IUploadService so that every call, sync or async, runs through a Polly circuit
 * breaker chosen by the request's user name. The breakers live in two static maps, one for
 * synchronous and one for asynchronous calls. Their failure counts are therefore shared by every
 * instance of this class, but a sync call and an async call never share one. UploadServiceFactory
 * puts this class outermost, so it only sees exceptions that got past the URL switching and the
 * direct retry below it. GetUrl just asks the wrapped object for its URL.
 */
using dramerio.Obiwan.UploadService;
using Polly;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace dramerio.Obiwan.Helper
{
    public class UploadServiceCircuitBreaker : IUploadService, IKnowMyUrl
    {
        /// <summary>
        /// The inner chain; each interface method hands the same call on to it unchanged.
        /// </summary>
        private IUploadService wrappedObject;

        public UploadServiceCircuitBreaker(IUploadService wrappedObject)
        {
            this.wrappedObject = wrappedObject;
        }

        /// <summary>
        /// One synchronous breaker per user name, created on first use and never removed; being
        /// static, it lets a newly built wrapper continue the same failure count.
        /// </summary>
        private static Dictionary<string, Policy> breakerPolicies= new Dictionary<string, Policy>();
        /// <summary>
        /// The async twin of breakerPolicies; Polly keeps sync and async breakers as separate
        /// policies, so each user can have one of each.
        /// </summary>
        private static Dictionary<string, Policy> asyncBreakerPolicies = new Dictionary<string, Policy>();
        /// <summary>
        /// Returns the user's breaker, creating it on first request. Under Polly's breaker rules,
        /// 50 consecutive exceptions open it for 60 minutes, and calls then fail with
        /// BrokenCircuitException without reaching the wrapped service; a success before that
        /// resets the count. A null user name makes the dictionary throw ArgumentNullException.
        /// </summary>
        public Policy GetPolicy(string userName)
        {
            // Calls come from several threads at once (timers, print jobs, the page), so the
            // shared map is only read and filled under its lock.
            lock (breakerPolicies)
            {
                if (!breakerPolicies.ContainsKey(userName))
                {
                    breakerPolicies.Add(userName, Policy
                   .Handle<Exception>().CircuitBreaker(50, TimeSpan.FromMinutes(60)));
                }
                return breakerPolicies[userName];
            }
        }

        /// <summary>
        /// Works like GetPolicy but for ExecuteAsync calls, with a separately counted breaker, so
        /// failures of async calls never open the sync breaker.
        /// </summary>
        public Policy GetAsyncPolicy(string userName)
        {
            lock (asyncBreakerPolicies)
            {
                if (!asyncBreakerPolicies.ContainsKey(userName))
                {
                    asyncBreakerPolicies.Add(userName, Policy
                    .Handle<Exception>().CircuitBreakerAsync(50, TimeSpan.FromMinutes(60)));
                }
                return asyncBreakerPolicies[userName];
            }

        }

        #region

        public bool CheckCredentials(string userName, string password)
        {
            // Example: after 50 failing calls in a row for user "a", across any of these methods,
            // this throws at once for "a" during the next hour, while other users still reach the
            // service.
            return GetPolicy(userName).Execute(() => wrappedObject.CheckCredentials(userName, password));
        }

        public Task<bool> CheckCredentialsAsync(string userName, string password)
        {
            return GetAsyncPolicy(userName).ExecuteAsync(() => wrappedObject.CheckCredentialsAsync(userName, password));
        }

        public string Commit(CommitRequest req)
        {
            return GetPolicy(req.UserName).Execute(() => wrappedObject.Commit(req));
        }

        public Task<string> CommitAsync(CommitRequest req)
        {
            return GetAsyncPolicy(req.UserName).ExecuteAsync(() => wrappedObject.CommitAsync(req));
        }
        public string[] GetUploadUrls(string userName, string password)
        {
            return GetPolicy(userName).Execute(() => wrappedObject.GetUploadUrls(userName, password));
        }

        public Task<string[]> GetUploadUrlsAsync(string userName, string password)
        {
            return GetAsyncPolicy(userName).ExecuteAsync(() => wrappedObject.GetUploadUrlsAsync(userName, password));
        }

        public void Hello(string userName, string password)
        {
            // Void calls are wrapped as actions; an open circuit still throws here, so Hello does
            // not fail silently.
            GetPolicy(userName).Execute(() => wrappedObject.Hello(userName, password));
        }

        public Task HelloAsync(string userName, string password)
        {
            return GetAsyncPolicy(userName).ExecuteAsync(() => wrappedObject.HelloAsync(userName, password));
        }

        public void Telemetry(string userName, string password, string telemetryData)
        {
            GetPolicy(userName).Execute(() => wrappedObject.Telemetry(userName, password, telemetryData));
        }

        public Task TelemetryAsync(string userName, string password, string telemetryData)
        {
            return GetAsyncPolicy(userName).ExecuteAsync(() => wrappedObject.TelemetryAsync(userName, password, telemetryData));
        }

        public UploadResponse Upload(UploadRequest request)
        {
            return GetPolicy(request.UserName).Execute(() => wrappedObject.Upload(request));
        }

        public Task<UploadResponse> UploadAsync(UploadRequest request)
        {
            return GetAsyncPolicy(request.UserName).ExecuteAsync(() => wrappedObject.UploadAsync(request));
        }

        public CancelUploadResponse Cancel(CancelUploadRequest cancelRequest)
        {
            return GetPolicy(cancelRequest.UserName).Execute(() => wrappedObject.Cancel(cancelRequest));
        }

        public Task<CancelUploadResponse> CancelAsync(CancelUploadRequest cancelRequest)
        {
            return GetAsyncPolicy(cancelRequest.UserName).ExecuteAsync(() => wrappedObject.CancelAsync(cancelRequest));
        }

        public string GetSetting(string settingName, string userName, string password)
        {
            return GetPolicy(userName).Execute(() => wrappedObject.GetSetting(settingName, userName, password));
        }

        public Task<string> GetSettingAsync(string settingName, string userName, string password)
        {
            return GetAsyncPolicy(userName).ExecuteAsync(() => wrappedObject.GetSettingAsync(settingName, userName, password));
        }

        /// <summary>
        /// Reports the wrapped object's URL: an IKnowMyUrl layer answers itself, a bare
        /// UploadServiceClient gives its endpoint address, and anything else gives an empty string.
        /// No breaker is involved.
        /// </summary>
        public string GetUrl()
        {
            if (wrappedObject is IKnowMyUrl wrappedKnow) return wrappedKnow.GetUrl();
            UploadServiceClient wrapped = wrappedObject as UploadServiceClient;
            if (wrapped == null) return string.Empty;
            return wrapped.Endpoint.Address.Uri.ToString();
        }
        public string GetAdminMailAddress(string userName, string password)
        {
            return GetPolicy(userName).Execute(() => wrappedObject.GetAdminMailAddress(userName, password));
        }

        public Task<string> GetAdminMailAddressAsync(string userName, string password)
        {
            return GetAsyncPolicy(userName).ExecuteAsync(() => wrappedObject.GetAdminMailAddressAsync(userName, password));
        }

        public bool SendMail(SendMailRequest request) {
            return GetPolicy(request.Username).Execute(() => wrappedObject.SendMail(request));
        }

        public Task<bool> SendMailAsync(SendMailRequest request)
        {
            return GetAsyncPolicy(request.Username).ExecuteAsync(() => wrappedObject.SendMailAsync(request));
        }

        #endregion
    }

}
