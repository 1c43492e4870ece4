/*
 * Reports configuration changes and service lifecycle events through the upload service's
 * Telemetry call, as a JSON object with an "operation" name and a payload. Printer and folder
 * events authenticate with the credentials of the printer or folder concerned. The other events
 * use the first printer, else the first upload folder, and send nothing when neither exists. Each
 * event method catches its own exceptions and logs them only at Trace level. The two
 * SendTelemetryData overloads do not catch.
 */
using dramerio.Obiwan.Maintanance;
using dramerio.Obiwan.Settings;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using NLog;
using System;
using System.Collections.Generic;
using System.Linq;
using System.ServiceModel;

namespace dramerio.Obiwan.Helper
{
    public class Telemetry
    {
        private static ILogger log = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// The printer is serialized to a JSON string and stored as a string value under "printer".
        /// The outer serialization therefore carries it as escaped text, not as a nested object.
        /// </summary>
        public static void AddPrinter(Printer printer)
        {
            try
            {
                var data = new JObject();
                data["operation"] = "PrinterCreated";
                data["printer"] = JsonConvert.SerializeObject(printer);

                SendTelemetryData(
                    printer.Username,
                    Crypto.Decrypt(printer.Password),
                    data);
            }
            catch (Exception ex)
            {
                log.Trace(ex, "Could not write telemetry");
            }
            
        }

        /// <summary>
        /// Uses the credentials of the printer being removed, so it works even when no other
        /// container remains.
        /// </summary>
        public static void DeletePrinter(Printer printer)
        {
            try
            {
                var data = new JObject();
                data["operation"] = "PrinterDeleted";
                data["printer"] = JsonConvert.SerializeObject(printer);

                SendTelemetryData(
                    printer.Username,
                    Crypto.Decrypt(printer.Password),
                    data);
            }
            catch (Exception ex)
            {
                log.Trace(ex, "Could not write telemetry");
            }
        }

        /// <summary>
        /// Same shape as AddPrinter, with the upload container under "upload".
        /// </summary>
        public static void AddFolder(UploadContainer uploadContainer)
        {
            try
            {

                var data = new JObject();
                data["operation"] = "UploadCreated";
                data["upload"] = JsonConvert.SerializeObject(uploadContainer);

                SendTelemetryData(
                    uploadContainer.Username,
                    Crypto.Decrypt(uploadContainer.Password),
                    data);
            }
            catch (Exception ex)
            {
                log.Trace(ex, "Could not write telemetry");
            }
        }

        /// <summary>
        /// Authenticates with the credentials of the folder being deleted.
        /// </summary>
        public static void DeleteFolder(UploadContainer uploadContainer)
        {
            try
            {
                var data = new JObject();
                data["operation"] = "UploadDeleted";
                data["upload"] = JsonConvert.SerializeObject(uploadContainer);

                SendTelemetryData(
                    uploadContainer.Username,
                    Crypto.Decrypt(uploadContainer.Password),
                    data);


            }
            catch (Exception ex)
            {
                log.Trace(ex, "Could not write telemetry");
            }
        }

        /// <summary>
        /// Sends the entire ClientSettings object as a JSON string. A null ClientSettings.Instance
        /// throws and ends up in the Trace log.
        /// </summary>
        public static void SendConfig()
        {
            try
            {
                var clientSettings = Obiwan.Settings.ClientSettings.Instance;
                var container = clientSettings.Printers.FirstOrDefault() ?? clientSettings.UploadFolders.FirstOrDefault();
                if (container == null)
                {
                    return;
                }
                var data = new JObject();
                data["operation"] = "CurrentConfig";
                data["config"] = JsonConvert.SerializeObject(clientSettings);

                SendTelemetryData(
                    container.Username,
                    Crypto.Decrypt(container.Password),
                    data);


            }
            catch (Exception ex)
            {
                log.Trace(ex, "Could not write telemetry");
            }
        }

        public static void ServiceStarted()
        {
            try
            {
                var clientSettings = Obiwan.Settings.ClientSettings.Instance;
                var container = clientSettings.Printers.FirstOrDefault() ?? clientSettings.UploadFolders.FirstOrDefault();
                if (container == null)
                {
                    return;
                }
                var data = new JObject();
                data["operation"] = "ServiceStarted";
                data["ServiceUser"] = System.Environment.UserDomainName + "\\" + Environment.UserName;

                SendTelemetryData(
                    container.Username,
                    Crypto.Decrypt(container.Password),
                    data);
            }
            catch (Exception ex)
            {
                log.Trace(ex, "Could not write telemetry");
            }
        }

        /// <summary>
        /// Mirrors ServiceStarted, with operation "ServiceStopped".
        /// </summary>
        public static void ServiceStopped()
        {
            try
            {
                var clientSettings = Obiwan.Settings.ClientSettings.Instance;
                var container = clientSettings.Printers.FirstOrDefault() ?? clientSettings.UploadFolders.FirstOrDefault();
                if (container == null)
                {
                    return;
                }
                var data = new JObject();
                data["operation"] = "ServiceStopped";
                data["ServiceUser"] = System.Environment.UserDomainName + "\\" + Environment.UserName;

                SendTelemetryData(
                    container.Username,
                    Crypto.Decrypt(container.Password),
                    data);
            }
            catch (Exception ex)
            {
                log.Trace(ex, "Could not write telemetry");
            }
        }

        /// <summary>
        /// Uses the overload that picks the credentials itself, so nothing is sent when no printer
        /// or folder exists.
        /// </summary>
        public static void UnprocessedFiles(LetterStatusReportData unprocessedFiles)
        {
            try
            {

                SendTelemetryData(
                    new JObject()
                    {
                        ["operation"] = "UnprocessedFiles",
                        ["UnprocessedFiles"] = JsonConvert.SerializeObject(unprocessedFiles)
                    });
            }
            catch (Exception ex)
            {
                log.Trace(ex, "Could not write telemetry");
            }
        }

        /// <summary>
        /// The list is stored as a JSON array string, not a nested array.
        /// </summary>
        public static void UnprocessedSpoolFiles(List<string> unprocessedFiles)
        {
            try
            {

                SendTelemetryData(
                    new JObject()
                    {
                        ["operation"] = "UnprocessedSpoolFiles",
                        ["UnprocessedSpoolFiles"] = JsonConvert.SerializeObject(unprocessedFiles)
                    });
            }
            catch (Exception ex)
            {
                log.Trace(ex, "Could not write telemetry");
            }
        }

        /// <summary>
        /// Has no catch: service errors propagate to the caller. A new service is created for each
        /// call.
        /// </summary>
        public static void SendTelemetryData(string userName, string password, JObject data)
        {
            var service = UploadServiceFactory.Create();
            service.Telemetry(
                userName,
                password,
                JsonConvert.SerializeObject(data)
            );
        }

        /// <summary>
        /// Chooses credentials like ServerSettings does: first printer, else first upload folder.
        /// It returns silently when neither exists, but throws if ClientSettings.Instance is null.
        /// </summary>
        public static void SendTelemetryData(JObject data)
        {
            var clientSettings = Obiwan.Settings.ClientSettings.Instance;
            var container = clientSettings.Printers.FirstOrDefault() ?? clientSettings.UploadFolders.FirstOrDefault();
            if (container == null)
            {
                return;
            }

            SendTelemetryData(
                container.Username,
                Crypto.Decrypt(container.Password),
                data
            );
        }
    }
}
