/*
 * Builds a descriptive file name for a received print stream from its first lines. The name holds
 * the port, the printer name, a user and a title taken from PostScript or PJL comments, a random
 * hex number and an extension guessed from the content. Resolve stores each part in fields before
 * formatting, so one instance should not serve two calls at once. Any exception makes it return
 * null.
 */
using System;
using System.IO;
using System.Text;
using dramerio.Obiwan.Settings;
using NLog;

namespace dramerio.Obiwan.Printing
{
    public class FileNameResolver
    {
        private int port;
        private string user;
        private string title;
        private string extension;
        private NLog.Logger log = NLog.LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Contains the first lines of the stream
        /// </summary>
        private string partOfContent;

        /// <summary>
        /// Resolves the filename from the given printstream
        /// </summary>
        /// <param name="printer"></param>
        /// <param name="stream"></param>
        /// <returns>Null if we couldn't resolve the file name</returns>
        public string Resolve(Printer printer, FileStream stream)
        {
            log.Trace("Resolving FileName from Printstream");

            try
            {
                port = printer.Port;

                partOfContent = ReadContent(stream);

                user = GetUser();
                title = GetTitle();
                extension = GetExtension();

                // For example, port 9100, printer Office, user u1, title Report, random value
                // 1A2B3C and extension ps give 9100_Office_u1_Report_1A2B3C.ps; a null user or
                // title leaves an empty segment.
                var fileName = string.Format("{0}_{1}_{2}_{3}_{4}.{5}",
                    port, printer.Name, user, title, new Random().Next().ToString("X"), extension);

                // Every character that is invalid in file names, such as a colon or backslash,
                // becomes x.
                fileName = ReplaceSpecialChars(fileName);
                return fileName;
            }
            catch (Exception ex)
            {
                log.Error(ex, "Could not resolve file name from printstream.");
                return null;
            }
        }

        private string ReadContent(FileStream stream)
        {
            log.Trace("Reading content from cached printstream (local filestream)");

            // The caller has just written the stream, so it is rewound before reading.
            stream.Position = 0;

            // The reader is left undisposed, because disposing it would also close the caller's
            // stream, which is still used afterwards.
            var reader = new StreamReader(stream);

            var content = new StringBuilder();
            // Reads at most 39 lines and stops at the first empty line or at the end of the
            // stream, so tokens after a blank line are never seen.
            for (int i = 1; i < 40; ++i)
            {
                var line = reader.ReadLine();

                if (string.IsNullOrEmpty(line))
                {
                    break;
                }

                content.AppendLine(line);
            }

            return content.ToString();
        }

        private string GetUser()
        {
            log.Trace("Resolving UserName from driver comments");

            var user = UsernameResolver.ReadUsernameFromDriverComment(partOfContent);

            if (!string.IsNullOrEmpty(user))
            {
                return user;
            }

            log.Trace("Resolving UserName from PJL comments");

            user = UsernameResolver.ReadUsernameFromPjlComment(partOfContent);

            return user;
        }

        private string GetTitle()
        {
            log.Trace("Resolving Title from driver comments");

            var title = TitleResolver.ReadFromDriverComments(partOfContent);

            // Driver comments give an empty string when the token is missing, which triggers the
            // PJL fallback.
            if (string.IsNullOrEmpty(title))
            {
                log.Trace("Resolving Title from PJL comments");

                title = TitleResolver.ReadFromPortComments(partOfContent);
            }

            if (title == null)
            {
                return null;
            }

            // A 25-character title, for example, keeps only its first 20 characters.
            if (title.Length > 20)
            {
                log.Trace("Title is longer than 20 char. Cutting the Title to 20 chars.");
                title = title.Substring(0, 20);
            }

            return title;
        }

        private string GetExtension()
        {
            return ExtensionResolver.Resolve(partOfContent);
        }

        private string ReplaceSpecialChars(string fileName)
        {
            foreach (var c in Path.GetInvalidFileNameChars())
            { 
                fileName = fileName.Replace(c, 'x');   
            }
            return fileName;
        }
    }
}
