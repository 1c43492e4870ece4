/*
 * Reports whether the server setting "version" names a newer version than this assembly; a missing
 * or empty setting gives false, and unparsable text makes Version throw.
 */
using dramerio.Obiwan.Settings;
using System;
using System.Reflection;

namespace dramerio.Obiwan.Helper {
    public class VersionComparer {
        public static bool IsUpdateRequired() {
            Version current = Assembly.GetExecutingAssembly().GetName().Version;
            string configured = ServerSettings.Instance.Get("version");
            if (string.IsNullOrEmpty(configured)) return false;
            Version requested = new Version(configured);
            return requested.CompareTo(current) > 0;
        }
    }
}
