/*
 * Saves settings with a plain mail password and checks that the object still holds it, that
 * settings.xml does not contain it, and that loading the file gives it back.
 */
using System.IO;
using dramerio.Obiwan.Settings;
using Xunit;

namespace dramerio.Obiwan.Tests
{
    public class ClientSettingsTests
    {
        [Fact]
        public void SaveKeepsThePlainMailPasswordInMemoryAndAnEncryptedOneOnDisk()
        {
            var settings = TestSettings.Load();
            settings.MailSettings.MailPassword = "mailsecret";

            ClientSettings.Save(settings);

            Assert.Equal("mailsecret", settings.MailSettings.MailPassword);
            Assert.DoesNotContain("mailsecret", File.ReadAllText("settings.xml"));
            Assert.Equal("mailsecret", ClientSettings.Load("settings.xml").MailSettings.MailPassword);
        }
    }
}
