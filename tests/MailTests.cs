/*
 * Sends mail through the Mailer singleton to an SmtpSink on a local port and reads each message
 * back as raw text from the sink's Mails collection. Before each test, the constructor saves
 * settings that point at the sink. The throttle test uses reflection to replace Mailer's private
 * breaker with a fresh one and to backdate its records.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using dramerio.Obiwan.Helper;
using dramerio.Obiwan.Settings;
using dramerio.Obiwan.Validation;
using Xunit;

namespace dramerio.Obiwan.Tests
{
    public class MailTests : IDisposable
    {
        private readonly SmtpSink sink = new SmtpSink();

        public MailTests()
        {
            TestSettings.Load(s => s.MailSettings = new MailSettings
            {
                MailServer = "127.0.0.1",
                MailPort = sink.Port,
                MailAdminAddress = "admin@example.com",
                MailSenderAddress = "printer@example.com"
            });
        }

        public void Dispose() => sink.Dispose();

        private string NextMail()
        {
            // Waits up to five seconds; on a timeout the assertion fails instead of returning an
            // empty mail.
            Assert.True(sink.Mails.TryTake(out var mail, TimeSpan.FromSeconds(5)));
            return mail;
        }

        [Fact]
        public void TestMailUsesTheGivenSettingsNotTheSavedOnes()
        {
            Mailer.Instance.SendTestmail(new MailSettings
            {
                MailServer = "127.0.0.1",
                MailPort = sink.Port,
                MailAdminAddress = "new-admin@example.com",
                MailSenderAddress = "new-sender@example.com"
            });

            var mail = NextMail();
            // The headers come from the settings passed in, not from the admin and sender
            // addresses that the constructor saved.
            Assert.Contains("From: new-sender@example.com", mail);
            Assert.Contains("To: new-admin@example.com", mail);
            Assert.Contains("Die E-Mail-Einstellungen funktionieren", mail);
        }

        [Fact]
        public void ErrorMailsOpenTheThrottleAtFiveAndCloseItAfterAQuietPeriod()
        {
            var breakerField = typeof(Mailer).GetField("breaker", BindingFlags.NonPublic | BindingFlags.Instance);
            var breaker = Activator.CreateInstance(breakerField.FieldType);
            // With a fresh breaker of the same type, mails sent by other tests do not count toward
            // the limit.
            breakerField.SetValue(Mailer.Instance, breaker);
            var errors = new Dictionary<string, string> { ["a.txt.error"] = "refused" };
            Func<int> sendAndCount = () =>
            {
                Mailer.Instance.SendErrormail(errors);
                // Scores 0 when no message reaches the sink within two seconds, which is how a
                // held-back mail shows.
                return sink.Mails.TryTake(out var mail, TimeSpan.FromSeconds(2)) ? 1 : 0;
            };

            // Six sends in a row give five mails, because the sixth is held back.
            Assert.Equal(5, Enumerable.Range(0, 6).Sum(_ => sendAndCount()));

            // Fifteen minutes and more later: the mails of the burst are old and the open period is over.
            var sent = (List<DateTime>)breaker.GetType().GetField("SentMails").GetValue(breaker);
            for (int i = 0; i < sent.Count; i++)
            {
                sent[i] = sent[i].AddMinutes(-16);
            }
            breaker.GetType().GetField("restartDateTime", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(breaker, DateTime.Now.AddSeconds(-1));

            Assert.Equal(1, sendAndCount());
            Assert.Equal(1, sendAndCount());
        }

        [Fact]
        public void SenderAddressIsCheckedOnlyWithAMailServer()
        {
            var validator = new MailSettingsValidator();

            // The admin address alone passes. Once MailServer is set, a missing or malformed
            // sender fails, and a malformed admin address fails even without a server.
            Assert.True(validator.Validate(new MailSettings { MailAdminAddress = "admin@example.com" }).IsValid);
            Assert.False(validator.Validate(new MailSettings { MailAdminAddress = "admin@example.com", MailServer = "smtp" }).IsValid);
            Assert.False(validator.Validate(new MailSettings { MailAdminAddress = "admin@example.com", MailServer = "smtp", MailSenderAddress = "nobody" }).IsValid);
            Assert.False(validator.Validate(new MailSettings { MailAdminAddress = "not an address" }).IsValid);
        }
    }
}
