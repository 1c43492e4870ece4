/*
 * Points a WCF client's BasicHttpBinding at the configured proxy, with basic proxy authentication
 * when a username is set. A null, disabled or URL-less setting, or a binding of another type,
 * leaves the client untouched.
 */
using dramerio.Obiwan.Settings;
using System;
using System.ServiceModel;

namespace dramerio.Obiwan.Helper
{
    public static class ProxyExtension
    {
        public static void SetProxy<TChannel>(this ClientBase<TChannel> client, ProxySettings settings) where TChannel : class
        {
            if(settings == null)
                return;
            if (!settings.Enabled)
                return;

            if (String.IsNullOrEmpty(settings.Url))
                return;

            var basicHttpBinding = client.Endpoint.Binding as BasicHttpBinding;
            if(basicHttpBinding == null)
                return;

            basicHttpBinding.ProxyAddress = new Uri(settings.Url);
            basicHttpBinding.UseDefaultWebProxy = false;
            // Transport client credentials are switched off. Only the proxy receives credentials,
            // below.
            basicHttpBinding.Security.Transport.ClientCredentialType = HttpClientCredentialType.None;

            // A proxy URL without a username stops here, so the proxy is used without
            // authentication.
            if (String.IsNullOrEmpty(settings.Username))
                return;

            basicHttpBinding.Security.Transport.ProxyCredentialType = HttpProxyCredentialType.Basic;
            client.ClientCredentials.UserName.UserName = settings.Username;
            // The stored password is decrypted before use.
            client.ClientCredentials.UserName.Password = Crypto.Decrypt(settings.Password);

        }
    }
}
