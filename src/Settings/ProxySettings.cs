/*
 * A plain holder for the proxy switch, its address and credentials.
 */
namespace dramerio.Obiwan.Settings
{
    public class ProxySettings
    {
        public bool Enabled { get; set; }
        public string Url { get; set; }
        public string Username { get; set; }
        public string Password { get; set; }
    }
}
