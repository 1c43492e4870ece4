namespace dramerio.Obiwan.Settings
{
    /// <summary>
    /// A network printer listening on Port; its jobs are saved to Path and uploaded from there.
    /// </summary>
    public class Printer : UploadContainer
    {
        public string Name { get; set; }
        public int Port { get; set; }

        public override UploadContainerType Type => UploadContainerType.PrinterQueue;
    }
}
