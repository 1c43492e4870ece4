/*
 * Writes one structured Info-level NLog event for each uploaded file. The file name, directory,
 * URL, source and transaction id go in as separate event properties, so layouts can render each
 * one on its own.
 */
using NLog;
using dramerio.Obiwan.Settings;

namespace dramerio.Obiwan.Logging
{
    public class Reporter
    {
        private static NLog.Logger log;

        static Reporter()
        {
            log = NLog.LogManager.GetCurrentClassLogger();
        }

        public static void FileUploaded(string fileName, string fileDirectory, string url, UploadContainerType source, string transactionGuid)
        {
            // Returns early when Info logging is off, so no event or property dictionary is built.
            if (!log.IsInfoEnabled)
            {
                return;
            }

            var logEvent = new LogEventInfo();
            logEvent.Level = LogLevel.Info;
            logEvent.Properties["file"] = fileName;
            logEvent.Properties["directory"] = fileDirectory;
            logEvent.Properties["url"] = url;
            logEvent.Properties["source"] = source.ToString();
            logEvent.Properties["transactionGuid"] = transactionGuid;
            logEvent.Message = "File '" + fileName + "' uploaded";

            log.Log(logEvent);
        }
    }
}
