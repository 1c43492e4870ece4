/*
 * Offers static file-system helpers that share no state and can be called in any order. It can
 * probe a folder for write access by briefly creating a temporary file, pick an unused numbered
 * cache folder, create a directory and report failure as a validation error, and find a free file
 * name by appending a counter.
 */
using System;
using System.IO;
using System.Xml.Serialization;
using dramerio.Obiwan.Settings;
using Nancy;
using Nancy.Validation;

namespace dramerio.Obiwan.Helper
{
    public class FileSystemHelper
    {
        /// <summary>
        /// Access is proven by actually writing rather than by reading permissions, and any
        /// exception (missing folder, denied access, bad or null path) gives false.
        /// </summary>
        public static bool HasWriteAccessToFolder(string folderPath)
        {
            try
            {
                // Attempt to create a temporary file in the folder, which is deleted again on close.
                // This will raise an exception if the path is read only or access is denied.
                using (File.Create(Path.Combine(folderPath, Path.GetRandomFileName()), 1, FileOptions.DeleteOnClose))
                { }
                return true;
            }
            catch (Exception e)
            {
                return false;
            }
        }

        public static string SuggestPrinterCachePath()
        {
            string baseDirectory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "smartprint");
            // If OS is 64Bit use appdata of 32bit .Net to accesss Win32 Printer API
            if (Environment.Is64BitOperatingSystem && !Environment.Is64BitProcess)
            {
                // string.Replace is case-sensitive, so only an exact lowercase "system32" in the
                // path is swapped; any other casing leaves the path unchanged.
                baseDirectory = baseDirectory.Replace("system32", "syswow64");
            }

            // Returns the first index whose folder does not exist. For example, with folders 0 and
            // 1 present it returns baseDirectory\2. The folder is not created here, so two calls
            // before creation return the same path.
            for (int i = 0; i < 100000; i++)
            {
                string folderPath = Path.Combine(baseDirectory, i.ToString());
                if (!Directory.Exists(folderPath))
                {
                    return folderPath;
                }

            }
            // Reached only when all 100000 numbered names exist. The GUID-named folder is likewise
            // returned without being created.
            return Path.Combine(baseDirectory, Guid.NewGuid().ToString());
        }

        /// <summary>
        /// An empty result means the folder already existed or was created. On failure the
        /// exception message is recorded under propertyName, so the error can be shown against that
        /// field.
        /// </summary>
        public static ModelValidationResult CreateDirectoryIfRequired(string path, string propertyName)
        {
            try
            {
                if (!Directory.Exists(path))
                {
                    Directory.CreateDirectory(path);
                }
                return new ModelValidationResult();
            }
            catch (Exception ex)
            {
                var result = new ModelValidationResult();
                result.Errors.Add(propertyName, ex.Message);
                return result;
            }
            
        }

        /// <summary>
        /// Example: with report.pdf and report(1).pdf in folder, the loop tries report(1).pdf, then
        /// report(2).pdf, and returns folder\report(2).pdf. Only files are checked, not
        /// directories, and nothing is reserved, so the name can be taken before the caller writes
        /// it.
        /// </summary>
        public static string GetUniquePath(string folder, string filename)
        {
            var nextAvailableFilename = Path.Combine(folder, filename);
            int i = 0;
            while (File.Exists(nextAvailableFilename))
            {

                var nextFilename = $"{Path.GetFileNameWithoutExtension(filename)}({++i}){Path.GetExtension(filename)}";
                nextAvailableFilename = Path.Combine(folder, nextFilename);
            }

            return nextAvailableFilename;
        }
    }
}
