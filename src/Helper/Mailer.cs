/*
 * Sends HTML mails rendered from Handlebars templates. They go over SMTP when a mail server is
 * configured, and otherwise through the upload service's SendMail using stored container
 * credentials. SendErrormail and SendTestmail choose template and subject and pass down through
 * SendMail, RenderMailTemplate and Send. Error mails also pass a circuit breaker that counts sends
 * and blocks further error mails for 15 minutes once 5 have gone out within a minute. Send catches
 * and logs its own exceptions, and ClientSettings.Instance must be loaded or
 * EnsureClientSettingsLoaded throws.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Mail;
using System.Xml.Serialization;
using System.IO;
using dramerio.Obiwan.Settings;
using dramerio.Obiwan.UploadService;
using HandlebarsDotNet;
using NLog;

namespace dramerio.Obiwan.Helper
{
    public class Mailer
    {
        /// <summary>
        /// The constructor is private, so this is the only instance. The breaker's history
        /// therefore lives as long as the process.
        /// </summary>
        public static Mailer Instance = new Mailer();

        private Mailer()
        {

        }

        private static ILogger log = LogManager.GetCurrentClassLogger();
        /// <summary>
        /// Relative path, so templates are looked up against the process's current working
        /// directory. The field is public and can be redirected.
        /// </summary>
        public string mailTemplateFolderPath = "MailTemplates";
        private MailerCircuitBreaker breaker = new MailerCircuitBreaker();

        /// <summary>
        /// Closed lets error mails through. Open blocks them until restartDateTime. HalfOpen means
        /// that time has passed but no send has yet decided whether to close or reopen; only Open
        /// stops SendErrormail.
        /// </summary>
        private class MailerCircuitBreaker
        {
            TimeSpan breakThreshold = TimeSpan.FromMinutes(1); // Open circuit if 5 or more mails are sent within 1 minute
            TimeSpan keepOpenTime = TimeSpan.FromMinutes(15); // Time to keep circuit open
            /// <summary>
            /// Counts sends, not failures, despite the name: reaching 5 sends inside breakThreshold
            /// opens the circuit.
            /// </summary>
            int maxAllowedErrorsWithinThresholdTime = 5;
            /// <summary>
            /// Every MailSent call appends here, including sends made after the open period has
            /// passed.
            /// </summary>
            public List<DateTime> SentMails = new List<DateTime>();
            /// <summary>
            /// Null while the circuit is closed. Otherwise it holds the moment until which the
            /// circuit stays open.
            /// </summary>
            private DateTime? restartDateTime;

            public enum State
            {
                Open = 0,
                HalfOpen = 1,
                Closed = 2
            }

            /// <summary>
            /// Called after each error mail. Example: sends at 10:00:05, :15, :25 and :35, then
            /// this one at :45, give 5 within the last minute, so the circuit opens until 10:15:45.
            /// </summary>
            public void MailSent(DateTime time)
            {
                SentMails.Add(time);

                if (restartDateTime != null)
                {
                    // Circuit is open

                    if (DateTime.Now < restartDateTime)
                        return;

                    // Once the open period is over, the first send decides the next state. If
                    // another send was recorded within the last 10 seconds, the circuit stays open
                    // another 15 minutes; otherwise it closes.
                    var outdatedDateTime = DateTime.Now - TimeSpan.FromSeconds(10);
                    // The current send, added last just above, is left out, so only earlier mails
                    // can reopen the circuit.
                    if (SentMails.Take(SentMails.Count - 1).Any(d => d > outdatedDateTime))
                    {
                        restartDateTime = DateTime.Now + keepOpenTime;
                    }
                    else
                    {
                        restartDateTime = null;
                    }
                    return;
                }

                var thresholdDateTime = DateTime.Now - breakThreshold;
                // The count includes the send just added, since its time is newer than the
                // threshold.
                int recentErrors = SentMails.Where(d => d > thresholdDateTime).Count();
                if (recentErrors >= maxAllowedErrorsWithinThresholdTime)
                {
                    restartDateTime = DateTime.Now + keepOpenTime;
                }
                else
                {
                    if (recentErrors == 0)
                        SentMails.Clear();
                }

            }

            /// <summary>
            /// Not a pure read: when closed with 5 or more recent sends, it opens the circuit
            /// itself. HalfOpen persists until MailSent clears or renews restartDateTime.
            /// </summary>
            public State GetState()
            {
                if (restartDateTime != null)
                {
                    if (DateTime.Now < restartDateTime)
                        return State.Open;

                    return State.HalfOpen;
                }

                var thresholdDateTime = DateTime.Now - breakThreshold;
                int recentErrors = SentMails.Where(d => d > thresholdDateTime).Count();
                if (recentErrors >= maxAllowedErrorsWithinThresholdTime)
                {
                    restartDateTime = DateTime.Now + keepOpenTime;
                    return State.Open;
                }
                return State.Closed;
            }
        }

        /// <summary>
        /// Each entry becomes an item with currentfile (the key) and errormessage (the value) for
        /// the template. Any exception, including a null dictionary or unloaded settings, is only
        /// logged as a warning.
        /// </summary>
        public void SendErrormail(Dictionary<string, string> fileErrors)
        {
            try
            {

                EnsureClientSettingsLoaded();
                if (breaker.GetState() == MailerCircuitBreaker.State.Open)
                {
                    return;
                }
                var mailData = fileErrors.Select(kvp => new { currentfile = kvp.Key, errormessage = kvp.Value }).ToArray();
                if (mailData.Length < 1)
                    return;

                SendMail("ErrorMail", "smartprint Fehlermeldung", mailData);
                // Runs even when delivery failed, because Send swallows its own errors, so the
                // breaker counts attempts.
                breaker.MailSent(DateTime.Now);

            }
            catch (Exception e)
            {
                log.Warn(e, "Could not send Errormail");
            }


        }

        /// <summary>
        /// Sends with the given settings, not the saved ones. With no MailServer it returns
        /// silently and sends nothing, even though Send could use the cloud path.
        /// </summary>
        public void SendTestmail(MailSettings settings)
        {
            if (settings == null)
            {
                // Throws here, unlike the other paths, which return silently or log.
                throw new Exception("MailSettings sind nicht korrekt oder fehlen");
            }


            if (String.IsNullOrEmpty(settings.MailServer))
            {
                return;
            }

            // A null context renders the template without data.
            SendMail("TestMail", "smartprint Testnachricht", null, settings);


        }

        /// <summary>
        /// With settings left null, Send falls back to the saved ClientSettings mail settings.
        /// </summary>
        public void SendMail(string templateName, string subject, object context = null, MailSettings settings = null)
        {

            var body = RenderMailTemplate(templateName, context);

            Send(subject, body, settings);
        }

        /// <summary>
        /// Turns "X" into "&lt;mailTemplateFolderPath&gt;/X.html" (joined with the platform's
        /// separator), relative to the current working directory. A missing template gives an
        /// empty body, not an error.
        /// </summary>
        public string RenderMailTemplate(string templateName, object context)
        {
            if (!templateName.EndsWith(".html", StringComparison.CurrentCultureIgnoreCase))
                templateName = templateName + ".html";
            templateName = Path.Combine(mailTemplateFolderPath, templateName);

            if (!File.Exists(templateName))
            {
                return String.Empty;
            }
            // The template is read and compiled again on every call; nothing is cached.
            var template = Handlebars.Compile(File.ReadAllText(templateName));
            return template(context);
        }

        private void Send(string subject, string body, MailSettings settings = null)
        {
            try
            {
                EnsureClientSettingsLoaded();
                // Explicitly passed settings win over the saved ones.
                var mailSettings = settings ?? ClientSettings.Instance.MailSettings;

                // Also true when there are no mail settings at all, which sends the mail through
                // the cloud route.
                if (String.IsNullOrEmpty(mailSettings?.MailServer))
                {
                    // Use dramerio Cloud to send Mail
                    var clientSettings = ClientSettings.Instance;
                    // Credentials come from the first printer, else the first upload folder. With
                    // neither, reading container.Username throws and the catch below logs it.
                    var container = clientSettings.Printers.FirstOrDefault() ?? clientSettings.UploadFolders.FirstOrDefault();
                    var uploadService = UploadServiceFactory.Create();

                    // With no admin address the recipient list stays empty, and the request is
                    // still sent.
                    var recipients = new List<string>();
                    if (!String.IsNullOrWhiteSpace(mailSettings?.MailAdminAddress))
                    {
                        recipients.Add(mailSettings.MailAdminAddress);
                    }
                    var req = new SendMailRequest
                    {
                        Subject = subject,
                        Recipients = recipients.ToArray(),
                        HtmlBody = body,
                        Username = container.Username,
                        Password = Crypto.Decrypt(container.Password)

                    };

                    log.Debug("No Mailserver configured. Sending Mail using dramerio Cloud");
                    var success = uploadService.SendMail(req);
                    // A false result is only logged; the caller is not told.
                    if (!success)
                    {
                        log.Error("Mail could not be sent. Mail information: Subject: " + req?.Subject + "\\r\\n Body: " + req?.HtmlBody + "\\r\\n User: " + req?.Username);
                    }
                    (uploadService as IDisposable)?.Dispose();

                }
                else
                {
                    // SMTP route: the mail goes to the admin address from a fixed default sender.
                    // When MailSenderAddress is set, it replaces that sender as both From and
                    // Sender. The fixed support address is always added as Bcc.
                    using (var mail = new MailMessage("support@printservice.example", mailSettings.MailAdminAddress))
                    {
                        if (!String.IsNullOrEmpty(mailSettings.MailSenderAddress))
                        {
                            mail.From = mail.Sender = new MailAddress(mailSettings.MailSenderAddress);
                        }
                        mail.Bcc.Add("support@printservice.example");
                        mail.Subject = subject;
                        mail.IsBodyHtml = true;
                        mail.Body = body;
                        using (var emailClient = CreateSmtpClient(mailSettings))
                        {
                            emailClient.Send(mail);
                        }
                    }

                }
            }
            catch (Exception e)
            {
                log.Error(e, "Could not send mail");
            }
        }

        /// <summary>
        /// Throws instead of returning false, so the surrounding catch decides: SendErrormail logs
        /// a warning and Send logs an error.
        /// </summary>
        private void EnsureClientSettingsLoaded()
        {
            
            if (ClientSettings.Instance == null)
            {
                log.Error("Could not send Mail because client settings are not loaded");
                throw new Exception("ClientSettings not loaded");
            }

        }

        /// <summary>
        /// Credentials are set only when MailUser is non-empty; otherwise the client keeps its
        /// default. SSL follows MailUseSsl.
        /// </summary>
        private SmtpClient CreateSmtpClient(MailSettings settings)
        {
            var smtp = new SmtpClient(settings.MailServer);
            smtp.Port = settings.MailPort;
            if (!String.IsNullOrEmpty(settings.MailUser))
            {
                smtp.Credentials = new NetworkCredential(settings.MailUser, settings.MailPassword);
            }
            smtp.EnableSsl = settings.MailUseSsl;
            return smtp;
        }
    }
}
