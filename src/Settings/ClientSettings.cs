/*
 * Holds the client configuration as a static Instance that is read from and written to XML. Load
 * deserializes a file or, if the file is missing, uses built-in defaults from Create. Save writes
 * the given settings to settings.xml in the current directory. The mail password is encrypted for
 * the file: Save encrypts it on an AutoMapper-mapped object before serializing, and Load decrypts
 * it after reading. Before writing, Save also adds missing mail settings and fills in an admin
 * address from the server.
 */
using AutoMapper;
using dramerio.Obiwan.Helper;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Xml.Serialization;

namespace dramerio.Obiwan.Settings
{
    public class ClientSettings
    {
        private static NLog.Logger log = NLog.LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Set only by Load and null until Load has run; the task runners and the print watcher
        /// read this shared instance.
        /// </summary>
        public static ClientSettings Instance { get; private set; }
        public List<string> UploadServers { get; set; }
        public string Host { get; set; }
        public List<UploadContainer> UploadFolders { get; set; }
        public List<Printer> Printers { get; set; }
        public MailSettings MailSettings { get; set; }
        public ProxySettings ProxySettings { get; set; }
        public bool DisableHourlyTasks { get; set; }
        public bool DisableDailyTasks { get; set; }

        public string Version
        {
            get
            {
                if (Assembly.GetExecutingAssembly() != null)
                {
                    // Reports the file version of the executing assembly's file.
                    return FileVersionInfo.GetVersionInfo(Assembly.GetExecutingAssembly().Location).FileVersion;
                }
                else
                {
                    return "0.0.0.0";
                }
            }
        }

        /// <summary>
        /// Timeout im TcpClient bevor eine Verbindung automatisch beendet wird.
        /// Ist der Wert 0 (der default) wird kein Timeout gesetzt
        /// </summary>
        public int ReadTimeoutSeconds { get; set; }


        public static void Save(ClientSettings settings)
        {
            try
            {
                if (settings.MailSettings == null)
                {
                    settings.MailSettings = new MailSettings();
                }

                if (string.IsNullOrEmpty(settings.MailSettings.MailAdminAddress))
                {
                    // An empty admin address is filled from the server settings, so that value is
                    // stored in the file.
                    settings.MailSettings.MailAdminAddress = ServerSettings.Instance.GetServersideAdminMailAddress();
                }

                var cloned = Mapper.Map<ClientSettings>(settings);
                EncryptMailPassword(cloned);

                var serializer = new XmlSerializer(typeof(ClientSettings));
                // Always writes settings.xml relative to the current directory, whatever path Load
                // used; FileMode.Create replaces any existing file.
                using (var stream = new FileStream("settings.xml", FileMode.Create, FileAccess.Write))
                {
                    serializer.Serialize(stream, cloned);
                    log.Debug("Client Settings saved to settings.xml");
                }
            }
            catch (Exception ex)
            {
                log.Error(ex, "Error while saving ClientSettings.");
                // Errors are logged and rethrown, so callers such as the daily URL check must
                // handle them.
                throw;
            }
        }

        public static ClientSettings Load(string path)
        {
            // A missing file yields defaults that are installed as Instance but are not written to
            // disk.
            if (!File.Exists(path))
            {
                log.Info("Client Settings not found. Creating empty Instance");
                var result = Create();
                Instance = result;
                return result;
            }

            try
            {
                var serializer = new XmlSerializer(typeof(ClientSettings));
                ClientSettings result = null;
                using (var stream = new FileStream(path, FileMode.Open, FileAccess.Read))
                {
                    result = (ClientSettings)serializer.Deserialize(stream);
                }

                // Instance is assigned before decryption, but it is the same object, so readers
                // see the decrypted password once Load returns.
                Instance = result;
                log.Debug("Client settings loaded");

                DecryptMailPassword(result);
                return result;

            }
            catch (Exception ex)
            {
                log.Error(ex, "Error loading client settings");
                // If deserialization fails, Instance keeps its previous value.
                throw;
            }
        }

        public static ClientSettings Create()
        {
            // The defaults are two upload servers, empty folder and printer lists, a local host
            // address and a disabled proxy; MailSettings stays null until Save creates it.
            return new ClientSettings()
            {
                UploadServers = new List<string>()
                    {
                        "https://upload-server.example/SOAP/UploadService.svc",
                        "http://localhost:7727/SOAP/UploadService.svc"
                    },
                UploadFolders = new List<UploadContainer>(),
                Printers = new List<Printer>(),
                Host = "http://localhost:13370",
                ProxySettings = new ProxySettings()
                {
                    Enabled = false
                }
            };
        }

        private static void EncryptMailPassword(ClientSettings settings)
        {
            // Null or empty passwords are left as they are, so Crypto is only called with a real
            // value.
            if (!string.IsNullOrEmpty(settings.MailSettings?.MailPassword))
            {
                settings.MailSettings.MailPassword = Crypto.Encrypt(settings.MailSettings.MailPassword);
            }
        }

        private static void DecryptMailPassword(ClientSettings settings)
        {
            if (!string.IsNullOrEmpty(settings.MailSettings?.MailPassword))
            {
                settings.MailSettings.MailPassword = Crypto.Decrypt(settings.MailSettings.MailPassword);
            }
        }
    }
}
