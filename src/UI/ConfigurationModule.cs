/*
 * Serves the configuration page and a content-negotiated API that reads and edits the shared
 * ClientSettings singleton: watched upload folders, printers, mail and proxy settings, plus
 * read-only update and message-of-the-day queries. The saving handlers follow one path: bind the
 * request body to a UI model, create any folders it names, validate, copy the values onto the
 * stored settings object with AutoMapper, save, then notify Telemetry and, for printers and proxy,
 * restart the matching parts of the running print service. The static isCreatingSystemPrinter
 * flag, guarded by lockObj, is shared by every instance of the module, so only one CreatePrinter
 * call does its work at a time. Exceptions that handlers rethrow end in OnErrorAction, which turns
 * them into a 500 response carrying the exception message.
 */
using AutoMapper;
using dramerio.Obiwan.Core;
using dramerio.Obiwan.Helper;
using dramerio.Obiwan.Settings;
using dramerio.Obiwan.SystemPrinter;
using dramerio.Obiwan.UI.Models;
using Nancy;
using Nancy.ModelBinding;
using Nancy.Validation;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;

namespace dramerio.Obiwan.UI
{
    /// <summary>
    /// Defines all known Configuration routes.
    /// </summary>
    public class ConfigurationModule : NancyModule
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="ConfigurationModule"/> class.
        /// </summary>
        public ConfigurationModule()
        {
            // The root path and /Configuration render the same view, so the page opens with or
            // without the explicit segment.
            Get["/"] = _ => View["Configuration"];

            Get["/Configuration"] = _ => View["Configuration"];

            //Verzeichnisseinstellungen
            Get["/api/directories"] = _ => GetDirectories();            
            // The body is bound inside SaveDirectory, so the route parameters in p are not used.
            Post["/api/directory"] = p => SaveDirectory(); 
            // {path*} is a greedy capture that also matches slashes, so a whole folder path such
            // as C:/Data/In arrives in p.path; DeleteDirectory turns the slashes back into
            // backslashes.
            Delete["/api/directory/{path*}"] = p => DeleteDirectory(p);

            //Druckereinstellungen
            Get["/api/printers"] = _ => GetPrinters();
            // A missing or unknown id does not fail here; GetPrinter then returns a suggested new
            // printer instead.
            Get["/api/printer/{id}"] = parameters => GetPrinter(parameters);
            Post["/api/printer"] = _ => SavePrinter();
            Delete["/api/printer/{id}"] = parameters => DeletePrinter(parameters);
            // Expects the id of a printer that is already saved, such as the one returned in the
            // body of a SavePrinter response.
            Post["/api/printer/{id}/create"] = parameters => CreatePrinter(parameters);
            // Returns the raw static flag, so the page can poll whether a CreatePrinter call is
            // still running.
            Get["/api/printers/Creating"] = _ => isCreatingSystemPrinter;

            //Mailerstellungen
            Get["/api/mail/settings"] = _ => GetMailSettings();
            // Saves without sending anything; /api/mail/test sends with the posted values and
            // stores nothing.
            Post["/api/mail/settings"] = _ => SaveMailSettings();
            Post["/api/mail/test"] = _ => SendTestmail();
            
            //FileTree Datacontrol
            Post["/api/directoryTree"] = parameters => PostDirectoryTreePlugin(parameters);

            // Proxyeinstellungen
            Get["/api/proxy"] = _ => GetProxy();
            // The route parameters in p are not used; PostProxy binds the body itself.
            Post["/api/proxy"] = p => PostProxy(p);

            // Haupteinstellungen
            Get["/api/shouldUpdate"] = _ => ShouldUpdate();
            Get["/api/motd"] = _ => GetMotd();

            // Fehler
            OnError.AddItemToEndOfPipeline(OnErrorAction);
        }

        /// <summary>
        /// Generiert die DirectoryTree ausgabe für den Mailer
        /// </summary>
        /// <param name="parameters">The <see cref="NancyModule.Request"/> sent from the browser.</param>
        /// <returns>The generated list of directories</returns>
        private object PostDirectoryTreePlugin(dynamic parameters)
        {
            StringBuilder result = new StringBuilder();
            // The "dir" form field arrives URL-escaped and is unescaped here; when the field is
            // missing the value falls back to "/", which selects the drive listing below.
            string rootFolder = Uri.UnescapeDataString((string)Request.Form["dir"] ?? "/");
            DirectoryInfo directory = new DirectoryInfo(rootFolder);

            // Builds the HTML fragment the jQuery File Tree plugin expects: one ul whose li
            // entries carry the next folder to request in their rel attribute.
            result.AppendLine("<ul class=\"jqueryFileTree\" style=\"display:none;\">");

            // "/" is the top level: every logical drive, such as C:\, becomes a collapsed
            // directory entry whose rel holds the escaped drive name for the next request.
            if (rootFolder == @"/")
            {
                foreach (string drive in Directory.GetLogicalDrives())
                {
                    // The rel value is URL-escaped and the link text is HTML-encoded, so a name
                    // containing quotes or angle brackets cannot break the markup.
                    result.AppendLine("\t<li class=\"directory collapsed\"><a href=\"#\" rel=\"" + Uri.EscapeDataString(drive) + "\">" + WebUtility.HtmlEncode(drive) + "</a></li> ");
                }
            }
            else
            {
                // Only subdirectories are listed, never files, so the tree can only be used to
                // pick a folder.
                foreach (var dir in directory.GetDirectories())
                {
                    // The attributes are a flag set that usually includes Directory as well, so
                    // Hidden is tested with a bit mask rather than an equality check.
                    if ((dir.Attributes & FileAttributes.Hidden) != FileAttributes.Hidden)
                    {
                        // rootFolder is expected to end with a separator: for C:\ and Data the
                        // escaped C:\Data is followed by a literal backslash, so the next request
                        // unescapes to C:\Data\ and its children join correctly.
                        result.AppendLine("\t<li class=\"directory collapsed\"><a href=\"#\" rel=\"" + Uri.EscapeDataString(rootFolder + dir.Name) + "\\\">" + WebUtility.HtmlEncode(dir.Name) + "</a></li> ");
                    }
                }
            }
            result.Append("</ul>");

            // The fragment is returned as a plain string, not through Negotiate.
            return result.ToString();
        }

        /// <summary>
        /// Sendet eine Testmail an die fest angegebene Adresse.
        /// </summary>
        /// <returns>The response</returns>
        private object SendTestmail()
        {
            // Unlike the save handlers, every failure here, binding included, is logged and
            // returned as 400 with a reason phrase instead of reaching OnErrorAction.
            MailSettings settings = null;
            try
            {
                log.Debug("Sending Testmail");
                settings = this.Bind<MailSettings>();
                var valResult = this.Validate(settings);
                if (!valResult.IsValid)
                {
                    return Negotiate.WithStatusCode(HttpStatusCode.BadRequest).WithModel(valResult);
                }
                // Sends with the posted values, not the stored ones, so settings can be tried
                // before they are saved.
                Helper.Mailer.Instance.SendTestmail(settings);
                return Negotiate.WithStatusCode(HttpStatusCode.OK).WithModel(new { });
            }
            catch (Exception ex)
            {
                log.Error(ex, "Versenden der Testmail ist fehlgeschlagen.");
                return Negotiate.WithStatusCode(HttpStatusCode.BadRequest).WithReasonPhrase("Testmail konnte nicht versendet werden");
            }
        }

        /// <summary>
        /// Saves the mail settings.
        /// </summary>
        /// <returns>The response</returns>
        private object SaveMailSettings()
        {
            // Validation and saving sit in separate try blocks so the log says which phase failed;
            // both rethrow, and OnErrorAction answers with 500.
            MailSettings settings = null;
            try
            {
                log.Debug("Saving mail settings");
                settings = this.Bind<MailSettings>();
                var valResult = this.Validate(settings);
                if (!valResult.IsValid)
                {
                    return Negotiate.WithModel(valResult).WithStatusCode(HttpStatusCode.BadRequest);
                }
            }
            catch (Exception ex)
            {
                log.Error(ex, "Error while validating mail settings");
                throw;
            }

            try
            {
                // The mapping below copies onto an existing instance, so a target is created first
                // when no mail settings have been stored yet.
                if (ClientSettings.Instance.MailSettings == null)
                {
                    ClientSettings.Instance.MailSettings = new MailSettings();
                }
                // Copying onto the stored object keeps the same reference that
                // ClientSettings.Instance holds, instead of replacing it.
                Mapper.Map(settings, ClientSettings.Instance.MailSettings);
                ClientSettings.Save(ClientSettings.Instance);
                Telemetry.SendConfig();
            }
            catch (Exception ex)
            {
                log.Error(ex, "Error while saving mail settings to settings.xml");
                throw;
            }

            return Negotiate.WithStatusCode(HttpStatusCode.OK).WithModel(new { });
        }

        /// <summary>
        /// Gets the mail settings.
        /// </summary>
        /// <returns>The <see cref="MailSettings"/> Configured in the settings.xml"/></returns>
        private object GetMailSettings()
        {
            // When nothing is stored, a fresh MailSettings is returned but not added to the
            // settings.
            var mailSettings =  ClientSettings.Instance.MailSettings ?? new MailSettings();
            // When settings are stored, ?? yields that same instance, so the default sender
            // address below is set on the stored object in memory and is written to disk on the
            // next save.
            if (string.IsNullOrEmpty(mailSettings.MailSenderAddress))
            {
                mailSettings.MailSenderAddress = "smartprint@printservice.example";
            }
            return mailSettings;
        }

        /// <summary>
        /// Gets all currently configured directories.
        /// </summary>
        /// <returns>The current list of <see cref="ConfiguredDirectory"/>.</returns>
        public List<ConfiguredDirectory> GetDirectories()
        {
            // Each stored UploadContainer is mapped to the ConfiguredDirectory UI model, so the
            // response holds copies rather than the live settings objects.
            return ClientSettings.Instance.UploadFolders.Select(f => Mapper.Map<ConfiguredDirectory>(f)).ToList();
        }

        /// <summary>
        /// Saves a directory from the request to the settings file.
        /// </summary>
        /// <returns>The response.</returns>
        public object SaveDirectory()
        {
            log.Debug("Saving upload folder settings");
            // Binding happens outside any try block, so a binding failure goes straight to
            // OnErrorAction.
            var configured = this.Bind<ConfiguredDirectory>();

            // create folders in case they do not exist yet
            var res = FileSystemHelper.CreateDirectoryIfRequired(configured.Path, "Path");
            // Folders are created before this.Validate runs, so a folder can already exist on disk
            // when validation later rejects the request.
            if (!res.IsValid)
            {
                return Negotiate.WithStatusCode(HttpStatusCode.BadRequest).WithModel(res);
            }

            // create archive/output folder in case it is not set to empty directory
            if (!string.IsNullOrEmpty(configured.Archive))
            {
                // Archive is optional: an empty value creates no folder and skips this check.
                res = FileSystemHelper.CreateDirectoryIfRequired(configured.Archive, "Archive");
                if (!res.IsValid)
                {
                    // The errors are joined into one newline-separated string only for the debug
                    // log; the client receives the structured result.
                    string errorMessage = string.Join("\r\n", res.Errors.SelectMany(e => e.Value)
                                .Select(subErr => subErr.ErrorMessage));
                    log.Debug(errorMessage);

                    return Negotiate.WithStatusCode(HttpStatusCode.BadRequest).WithModel(res);
                }
            }
            
            try
            {
                // Runs the validator for ConfiguredDirectory after the folders exist.
                var validationResult = this.Validate(configured);

                if (!validationResult.IsValid)
                {
                    string errorMessage = string.Join("\r\n", validationResult.Errors.SelectMany(e => e.Value)
                                .Select(subErr => subErr.ErrorMessage));
                    log.Debug(errorMessage);
                    return Negotiate.WithStatusCode(HttpStatusCode.BadRequest).WithModel(validationResult);
                }
            }
            catch (Exception ex)
            {
                log.Error(ex, "Error while validating upload folder settings, validation reason: Saving");
                throw;
            }

            try
            {
                // Matching uses the Id posted with the form; a new entry is expected to arrive
                // with Id 0.
                var uploadFolder = Mapper.Map<UploadContainer>(configured);
                // An unknown Id, zero or not, adds a new UploadContainer to the stored list.
                var old = ClientSettings.Instance.UploadFolders.FirstOrDefault(f => f.Id == uploadFolder.Id);
                if (old == null)
                {
                    old = new UploadContainer();
                    ClientSettings.Instance.UploadFolders.Add(old);
                }

                // Values are copied onto the stored instance, so the object already in
                // UploadFolders is updated in place.
                Mapper.Map(uploadFolder, old);

                // calculate new id
                if(old.Id == 0)
                {
                    // Max includes the new entry itself with Id 0: with ids 1, 2 and 5 stored the
                    // new one gets 6, and when it is the only entry Max is 0 and it gets 1.
                    var maxId = ClientSettings.Instance.UploadFolders.Max(f => f.Id);
                    old.Id = maxId + 1;
                }

                // The settings are saved before Telemetry runs, so a Telemetry failure yields a
                // 500 while the folder stays saved.
                ClientSettings.Save(ClientSettings.Instance);
                Telemetry.AddFolder(old);
                Telemetry.SendConfig();
                log.Info("Verzeichnisüberwachungskonfiguration für Verzeichnis {0} gespeichert", uploadFolder.Path);
            }
            catch (Exception ex)
            {
                log.Error(ex, "Error while saving upload folder settings to settings.xml");
                throw;
            }

            return Negotiate.WithStatusCode(HttpStatusCode.OK).WithModel(new { });
        }

        /// <summary>
        /// Deletes the directory.
        /// </summary>
        /// <param name="p">The parameter containing the requested path.</param>
        /// <returns>The response.</returns>
        public object DeleteDirectory(dynamic p)
        {
            // The ?. guards against a missing capture, and as string gives null for any non-string
            // value; both lead to the 400 below.
            var path = p.path?.Value as string;
            if (string.IsNullOrEmpty(path))
            {
                string reason = "Pfad nicht in request enthalten";
                log.Debug("Verzeichnis {0} nicht gelöscht: {1}", path, reason);
                return Negotiate.WithModel(new { Reason = reason }).WithStatusCode(HttpStatusCode.BadRequest);
            }
            
            // Stored paths use backslashes, so C:/Data becomes C:\Data; the comparison that
            // follows is an exact, case-sensitive string equality.
            path = path.Replace('/', '\\');
            UploadContainer uploadFolder = ClientSettings.Instance.UploadFolders.FirstOrDefault(f => f.Path == path);
            if (uploadFolder == null)
            {
                string reason = "Pfad wurde nicht in den bestehenden Settings gefunden";
                log.Debug("Verzeichnis {0} nicht gelöscht: {1}", path, reason);
                return Negotiate.WithModel(new { Reason = reason }).WithStatusCode(HttpStatusCode.NotFound);
            }

            // The entry is removed from memory, the file is saved, and only then is Telemetry
            // told, in the same order SaveDirectory uses.
            ClientSettings.Instance.UploadFolders.Remove(uploadFolder);
            ClientSettings.Save(ClientSettings.Instance);
            Telemetry.DeleteFolder(uploadFolder);
            Telemetry.SendConfig();

            log.Info("Verzeichnis {0} aus Überwachung entfernt", path);
            return Negotiate.WithStatusCode(HttpStatusCode.OK).WithModel(new { });
        }

        /// <summary>
        /// Gets all currently configured printers.
        /// </summary>
        /// <returns>The current list of <see cref="ConfiguredPrinter"/>.</returns>
        public List<ConfiguredPrinter> GetPrinters()
        {
            // Maps each stored Printer to the ConfiguredPrinter UI model, in the order of the
            // stored list.
            return ClientSettings.Instance.Printers.Select(p => Mapper.Map<ConfiguredPrinter>(p)).ToList();
        }

        /// <summary>
        /// Gets the printer with the requested id or a suggestion for a new printer.
        /// </summary>
        /// <returns>The current Printer.</returns>
        public ConfiguredPrinter GetPrinter(dynamic parameters)
        {
            // TryParse leaves id at 0 for a missing or non-numeric value, and any id that matches
            // no printer falls through to a suggestion.
            int id = 0;
            int.TryParse(parameters.id, out id);
            Printer printer = ClientSettings.Instance.Printers.FirstOrDefault(p => p.Id == id);
            if (printer == null)
            {
                printer = new Printer()
                {
                    Archive = string.Empty,
                    Name = "dramerio",
                    Password = string.Empty,
                    Path = FileSystemHelper.SuggestPrinterCachePath(),
                    Username = string.Empty,
                    IsEnabled = true
                };
                // The suggested port is the highest stored port, raised to at least 9099, plus
                // one: with no printers it is 9100, with ports 9100 and 9105 it is 9106, and with
                // only 9000 it is 9100.
                int port = (ClientSettings.Instance.Printers.Count > 0) ? ClientSettings.Instance.Printers.Max(p => p.Port) : 0;
                port = Math.Max(9099, port);
                printer.Port = port + 1;

            }
            // The suggestion is only returned; it is not added to the settings until SavePrinter
            // receives it.
            return Mapper.Map<ConfiguredPrinter>(printer);
        }

        /// <summary>
        /// Saves a printer from the request to the settings file.
        /// </summary>
        /// <returns>The response.</returns>
        public object SavePrinter()
        {
            log.Debug("Saving printer settings");
            var configured = this.Bind<ConfiguredPrinter>();

            // Unlike SaveDirectory, folder creation sits inside this try, so IO failures there are
            // logged before they are rethrown.
            try
            {
                // create folders in case they do not exist yet
                var res = FileSystemHelper.CreateDirectoryIfRequired(configured.Path, "Path");
                if (!res.IsValid)
                {
                    string errors = string.Join("\r\n", res.Errors.SelectMany(e => e.Value)
                                .Select(subErr => subErr.ErrorMessage));
                    log.Debug(errors);
                    return Negotiate.WithStatusCode(HttpStatusCode.BadRequest).WithModel(res);
                }

                // create archive/output folder in case it is not set to empty directory
                if (!string.IsNullOrEmpty(configured.Archive))
                {
                    res = FileSystemHelper.CreateDirectoryIfRequired(configured.Archive, "Archive");
                    if (!res.IsValid)
                    {
                        string errors = string.Join("\r\n", res.Errors.SelectMany(e => e.Value)
                                    .Select(subErr => subErr.ErrorMessage));
                        log.Debug(errors);
                        return Negotiate.WithStatusCode(HttpStatusCode.BadRequest).WithModel(res);
                    }
                }


                var validationResult = this.Validate(configured);

                if (!validationResult.IsValid)
                {
                    string errors = string.Join("\r\n", validationResult.Errors.SelectMany(e => e.Value)
                                .Select(subErr => subErr.ErrorMessage));
                    log.Debug(errors);
                    return Negotiate.WithStatusCode(HttpStatusCode.BadRequest).WithModel(validationResult);
                }
            }
            catch (Exception ex)
            {
                log.Error(ex, "Error while validating upload folder settings, validation reason: Saving Printer");
                throw;
            }

            Printer printerToUpdate = null;
            try
            {
                // Matching works as in SaveDirectory: Id 0 or an unknown Id adds a new Printer to
                // the stored list.
                var printer = Mapper.Map<Printer>(configured);
                printerToUpdate = ClientSettings.Instance.Printers.FirstOrDefault(p => p.Id == printer.Id);
                if (printerToUpdate == null)
                {
                    printerToUpdate = new Printer();
                    ClientSettings.Instance.Printers.Add(printerToUpdate);
                }

                // Values are copied onto the stored instance, so the object already in the
                // Printers list is updated in place.
                Mapper.Map((UploadContainer)printer, (UploadContainer)printerToUpdate);
                
                // calculate new id
                if (printerToUpdate.Id == 0)
                {
                    // Uses the same max-plus-one scheme as upload folders; the new entry's own Id
                    // 0 takes part in Max.
                    var maxId = ClientSettings.Instance.Printers.Max(f => f.Id);
                    printerToUpdate.Id = maxId + 1;
                }

                ClientSettings.Save(ClientSettings.Instance);
                Telemetry.AddPrinter(printerToUpdate);
                Telemetry.SendConfig();
                // Runs after the save, so the restarted watchers read the new printer list.
                PrintService.RunningService.RestartPrintStreamWatchers();
                log.Info("Drucker {0} gespeichert", printer.Name);
            }
            catch (Exception ex)
            {
                log.Error(ex, "Error while saving printer settings to settings.xml");
                throw;
            }

            // Returns the stored printer with its assigned Id, unlike SaveDirectory's empty body,
            // so the client can go on to call /api/printer/{id}/create.
            return Negotiate.WithStatusCode(HttpStatusCode.OK).WithModel(printerToUpdate);
        }

        /// <summary>
        /// Deletes the printer.
        /// </summary>
        /// <param name="p">The parameter containing the requested printerId.</param>
        /// <returns>The response.</returns>
        public object DeletePrinter(dynamic p)
        {
            log.Trace("Deleting printer settings");
            // A missing id gives 400; a non-numeric one becomes 0 below and, unless a printer is
            // stored with Id 0, ends in the 404.
            if (p.id == null)
            {
                string reason = "Id nicht in request enthalten";
                return Negotiate.WithModel(new { Reason = reason }).WithStatusCode(HttpStatusCode.BadRequest);
            }

            int id = 0;
            int.TryParse(p.id, out id);
            log.Trace("PrinterId to be deleted: {0}", id);

            Printer printer = ClientSettings.Instance.Printers.FirstOrDefault(f => f.Id == id);
            if (printer == null)
            {
                string reason = "Id wurde nicht in den bestehenden Settings gefunden";
                return Negotiate.WithModel(new { Reason = reason }).WithStatusCode(HttpStatusCode.NotFound);
            }

            // Removes the entry, saves, notifies Telemetry and restarts the watchers, in the same
            // order SavePrinter uses.
            ClientSettings.Instance.Printers.Remove(printer);
            ClientSettings.Save(ClientSettings.Instance);
            Telemetry.DeletePrinter(printer);
            Telemetry.SendConfig();
            PrintService.RunningService.RestartPrintStreamWatchers();

            log.Info("Drucker {0} gelöscht", printer.Name);
            return Negotiate.WithStatusCode(HttpStatusCode.OK).WithModel(new { });
        }

        /// <summary>
        /// Creates the system printer port and the system printer for a configured printer.
        /// </summary>
        /// <param name="parameters">The parameters containing the printer id.</param>
        /// <returns>The response.</returns>
        public object CreatePrinter(dynamic parameters)
        {
            // The lock only guards checking and setting the flag; the slow port work runs outside
            // it, so the flag keeps a second caller out and that caller gets 400 at once instead
            // of waiting.
            lock (lockObj)
            {
                if (isCreatingSystemPrinter)
                {
                    return Negotiate.WithModel("Es wird bereits ein Drucker angelegt").WithStatusCode(HttpStatusCode.BadRequest); 
                }
                isCreatingSystemPrinter = true;
            }

            try
            {
                int id = 0;
                
                int.TryParse(parameters.id, out id);
                // Id 0 is treated as absent and answered with 404, unlike DeletePrinter, which
                // answers a missing id with 400.
                if (id == 0)
                {
                    return Negotiate.WithModel(new { Reason = "Id nicht in request enthalten" })
                        .WithStatusCode(HttpStatusCode.NotFound);
                }
                Printer printer = ClientSettings.Instance.Printers.FirstOrDefault(p => p.Id == id);
                if(printer == null)
                {
                    return Negotiate.WithModel(new { Reason = "Id nicht in settings enthalten" })
                        .WithStatusCode(HttpStatusCode.NotFound);
                }

                // The port name is the printer name with a fixed prefix, so two printers with the
                // same name would share one port name.
                string printerPortName = $"dramerio_{printer.Name}";

                // The port is created first because the system printer is then attached to it by
                // name.
                PortManager.AddMonitorPrinterPort(printerPortName, (uint)printer.Port);
                PortManager.AddPrinterToPort(printer.Name, printerPortName);

                return Negotiate.WithStatusCode(HttpStatusCode.OK).WithModel(new { });
            }
            catch(Exception ex)
            {
                log.Error(ex, "Error while Creating Printer");
                throw;
            }
            finally
            {
                // The finally block runs on every exit, the early returns and rethrown exceptions
                // included, so the flag is always cleared.
                lock (lockObj)
                {
                    isCreatingSystemPrinter = false;
                }
            }
        }

        /// <summary>
        /// Gets the proxy settings configured in the settings.xml.
        /// </summary>
        /// <returns>The <see cref="ProxySettings"/>.</returns>
        public object GetProxy()
        {
            // Returned as stored, so the password is in the encrypted form PostProxy writes.
            return ClientSettings.Instance.ProxySettings;
        }

        /// <summary>
        /// Saves the proxy settings to the settings.xml
        /// </summary>
        /// <param name="parameters">The parameters.</param>
        /// <returns>The response.</returns>
        public object PostProxy(dynamic parameters)
        {
            try
            {
                // BindAndValidate both binds the body and fills ModelValidationResult, which the
                // next line checks.
                var settings = this.BindAndValidate<ProxySettings>();
                if (!this.ModelValidationResult.IsValid)
                {
                    return Negotiate.WithStatusCode(HttpStatusCode.BadRequest).WithModel(ModelValidationResult);
                }

                // Only a non-empty password is encrypted; an empty or null one is stored as
                // posted.
                if (!string.IsNullOrEmpty(settings.Password))
                {
                    settings.Password = Crypto.Encrypt(settings.Password);
                }

                // The whole ProxySettings object is replaced rather than mapped onto the existing
                // one.
                ClientSettings.Instance.ProxySettings = settings;
                ClientSettings.Save(ClientSettings.Instance);
                // Restarts the uploaders after the save so they run with the new proxy settings.
                PrintService.RunningService.RestartUploaders();
            }
            catch (Exception ex)
            {
                log.Error(ex, "On PostProxy");
                throw;
            }

            // No status code is set, so Nancy answers with its default 200.
            return Negotiate.WithModel(new { });
        }

        /// <summary>
        /// Determines whether currently logged on user should be logged off to enforce an update.
        /// </summary>
        /// <returns><c>true</c> if a logoff is required; <c>false</c> otherwise.</returns>
        public object ShouldUpdate()
        {
            try
            {
                // Any failure while checking versions is reported as false, so the page does not
                // log the user off because of an error.
                return VersionComparer.IsUpdateRequired();
            }
            catch (Exception ex)
            {
                log.Debug(ex, "Error while getting current target version number");
                return false;
            }
        }

        /// <summary>
        /// Gets the message of the day configured in the server's registry (if any).
        /// </summary>
        /// <returns><c>null</c> if there is no message for the current user; the message otherwise.</returns>
        public string GetMotd()
        {
            try
            {
                // Reads the "motd" key; any exception yields null, the same result as having no
                // message.
                return ServerSettings.Instance.Get("motd");
            }
            catch (Exception ex)
            {
                // usually expected if key does not exist or there are insufficient reading rights (NO LOG LEVEL WARNING, CAUSES PERFORMANCE LOSS AND USELESS QUEREIS)
                log.Debug(ex, "Could not get 'Message of the day' (motd)");
                return null;
            }
        }

        /// <summary>
        /// Called when an error occured.
        /// </summary>
        /// <param name="context">The context of the error.</param>
        /// <param name="ex">The occurred error.</param>
        /// <returns>A error code.</returns>
        private object OnErrorAction(NancyContext context, Exception ex)
        {
            // Only the exception message is sent to the client, as a negotiated model with status
            // 500.
            return Negotiate.WithModel(new { Message = ex.Message }).WithStatusCode(HttpStatusCode.InternalServerError);
        }

        /// <summary>
        /// Static, so every module instance writes to one class logger.
        /// </summary>
        private static NLog.Logger log = NLog.LogManager.GetCurrentClassLogger();
        /// <summary>
        /// Nancy normally creates a module per request, so the flag has to be static to block
        /// creation across requests.
        /// </summary>
        private static bool isCreatingSystemPrinter = false;
        /// <summary>
        /// Guards only the reads and writes of isCreatingSystemPrinter in CreatePrinter.
        /// </summary>
        private static object lockObj = new object();
    }
}
