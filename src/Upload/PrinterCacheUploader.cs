/*
 * Runs the folder upload loop over enabled printer containers instead of upload folders, and also
 * skips ".spool" files on top of the base ignore rules.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;

using NLog;

using dramerio.Obiwan.Settings;

namespace dramerio.Obiwan.Upload
{
    public class PrinterCacheUploader : UploadfolderUploader
    {
        public PrinterCacheUploader(TimeSpan interval, CancellationToken token) : base(interval, token)
        {
        }

        public override IEnumerable<UploadContainer> GetUploadContainersToCheck()
        {
            return ClientSettings.Instance.Printers.Where(p => p.IsEnabled);
        }

        public override bool ShouldFileBeIgnored(string file, UploadContainer folder)
        {
            if (base.ShouldFileBeIgnored(file, folder))
            {
                return true;
            }

            // The match is exact and case-sensitive: "job.spool" is skipped, "job.SPOOL" is not.
            if (Path.GetExtension(file) == ".spool")
            {
                return true;
            }

            return false;
        }
    }
}
