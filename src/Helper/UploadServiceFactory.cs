/*
 * Builds the upload service chain: a WCF UploadServiceClient for one URL, then the decorators
 * wrapped around it in a fixed order, innermost first.
 */
using dramerio.Obiwan.Settings;
using System;
using System.Linq;
using System.ServiceModel;
using System.ServiceModel.Channels;
using dramerio.Obiwan.UploadService;
using System.ServiceModel.Description;

namespace dramerio.Obiwan.Helper
{
    public class UploadServiceFactory
    {
        public static IUploadService Create()
        {
            // Create always starts with the first configured server; switching to the others is
            // left to UploadServiceMultiUrlChooser.
            var url = ClientSettings.Instance?.UploadServers.FirstOrDefault();
            if (url == null) throw new InvalidConfigurationException("UploadServer sind nicht definiert oder nicht geladen");

            IUploadService obj = CreateUnwrapped(url);
            obj = ApplyDecoratorsUntil(null, obj);
            return obj;
        }

        public static IUploadService CreateUnwrapped(string url)
        {
            // The first argument names the endpoint configuration whose binding is used, and url
            // replaces its address.
            UploadServiceClient result = new UploadServiceClient("BasicHttpBinding_IUploadService", url);

            var proxySettings = ClientSettings.Instance.ProxySettings;
            result.SetProxy(proxySettings);

            return result;

        }
        /// <summary>
        /// Wraps the retrier, then the URL chooser, then the circuit breaker, and stops before the
        /// given type; null applies all three. Example: typeof(UploadServiceMultiUrlChooser)
        /// returns just the retrier around the client.
        /// </summary>
        public static IUploadService ApplyDecoratorsUntil(Type decoratorType, IUploadService objectToBeWrapped) {

            if (decoratorType == typeof(UploadServiceDirectRetrier)) return objectToBeWrapped;
            objectToBeWrapped = new UploadServiceDirectRetrier(objectToBeWrapped);

            if (decoratorType == typeof(UploadServiceMultiUrlChooser)) return objectToBeWrapped;
            objectToBeWrapped = new UploadServiceMultiUrlChooser(objectToBeWrapped);

            if (decoratorType == typeof(UploadServiceCircuitBreaker)) return objectToBeWrapped;
            objectToBeWrapped = new UploadServiceCircuitBreaker(objectToBeWrapped);

            return objectToBeWrapped;
        }

    }
}
