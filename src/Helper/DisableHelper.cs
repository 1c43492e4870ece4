/*
 * Marks an upload container as disabled when the given file exists and was created more than three
 * days ago; if the file is missing, the container is left unchanged.
 */
using System;
using System.IO;
using dramerio.Obiwan.Settings;

namespace dramerio.Obiwan.Helper
{
    [Obsolete]
    public static class DisableHelper
    {
        [Obsolete]
        public static void CheckAndDisable(UploadContainer uc, string filePath)
        {
            if (!File.Exists(filePath))
            {
                return;
            }

            var fi = new FileInfo(filePath);

            if (fi.CreationTime < DateTime.Now.AddDays(-3))
            {
                uc.IsEnabled = false;
            }
        }
    }
}
