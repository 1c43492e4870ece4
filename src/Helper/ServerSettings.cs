/*
 * Fetches named settings from the upload service with the first printer's credentials, or the
 * first upload folder's when there are no printers, and caches them in memory. The whole cache is
 * dropped once 15 minutes have passed since the last drop, checked on each Get. The admin mail
 * address is fetched fresh on every call.
 */
using NLog;
using System;
using System.Collections.Generic;
using System.Linq;

namespace dramerio.Obiwan.Helper
{
    public class ServerSettings
    {
        private Dictionary<string, string> cachedSettings = new Dictionary<string, string>();
        private DateTime lastClean = DateTime.Now;
        public static ServerSettings Instance = new ServerSettings();

        public string Get(string settingName)
        {
            // Expiry is checked only when Get is called. Example: entries cached from 10:00
            // survive until the first Get after 10:15, which clears everything.
            if (DateTime.Now - lastClean > TimeSpan.FromMinutes(15))
            {
                cachedSettings.Clear();
                lastClean = DateTime.Now;
            }

            if (cachedSettings.ContainsKey(settingName))
            {
                return cachedSettings[settingName];
            }

            var clientSettings = Settings.ClientSettings.Instance;
            var container = clientSettings.Printers.FirstOrDefault() ?? clientSettings.UploadFolders.FirstOrDefault();
            if (container == null)
            {
                // Returns without caching, so a later call tries the service again.
                return null;
            }
            var setting = UploadServiceFactory.Create().GetSetting(settingName, container.Username, Settings.Crypto.Decrypt(container.Password));

            // A null answer from the service is cached too and returned until the next clear.
            cachedSettings.Add(settingName, setting);
            return setting;
        }

        public string GetServersideAdminMailAddress()
        {
            
            var clientSettings = Settings.ClientSettings.Instance;
            var container = clientSettings.Printers.FirstOrDefault() ?? clientSettings.UploadFolders.FirstOrDefault();
            if (container == null)
            {
                return null;
            }
            // Throws if ClientSettings.Instance is null, since there is no catch here.
            return UploadServiceFactory.Create().GetAdminMailAddress(container.Username, Settings.Crypto.Decrypt(container.Password));
        }
    }
}
