namespace dramerio.Obiwan.UI.Models
{
    /// <summary>
    /// An upload folder as the API reads and writes it, with the password in plain text.
    /// </summary>
    public class ConfiguredDirectory
    {
        public int Id { get; set; }
        public string Path { get; set; }
        public string Archive { get; set; }
        public string Username { get; set; }
        public string Password { get; set; }
        public bool IsEnabled { get; set; }
    }
}
