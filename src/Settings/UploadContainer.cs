namespace dramerio.Obiwan.Settings
{
    /// <summary>
    /// A watched folder whose files are uploaded with its credentials. Password is kept encrypted
    /// (see Crypto).
    /// </summary>
    public class UploadContainer
    {
        public int Id { get; set; }
        public string Path { get; set; }
        public string Archive { get; set; }
        public string Username { get; set; }
        public string Password { get; set; }
        public bool IsEnabled { get; set; }

        public virtual UploadContainerType Type => UploadContainerType.UploadFolder;
    }
}
