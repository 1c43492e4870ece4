/*
 * Lists the kinds of destination an upload can go to.
 */
namespace dramerio.Obiwan.Settings
{
   public enum UploadContainerType
    {
        /// <summary>
        /// Zero, so an unassigned value of this enum defaults to Undefined.
        /// </summary>
        Undefined=0,
        PrinterQueue=1,
        UploadFolder=2
    }
}
