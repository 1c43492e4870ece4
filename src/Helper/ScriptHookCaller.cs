/*
 * Runs optional PowerShell hook scripts from a Scripts folder beside the executing assembly,
 * before printing and around uploads. Each hook passes the file path, and the error hook also
 * passes the message. A hook whose script file is missing is skipped. Every hook is skipped when
 * powershell.exe was not found at the fixed path while the singleton was built. Scripts run
 * synchronously: the caller blocks until PowerShell exits, and the exit code is not examined.
 */
using NLog;
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Text;

namespace dramerio.Obiwan.Helper
{
    public class ScriptHookCaller
    {
        private static Logger log = LogManager.GetCurrentClassLogger();

        private const string PrePrintScriptName = "PrePrint.ps1";
        private const string PreUploadScriptName = "PreUpload.ps1";
        private const string PostUploadScriptName = "PostUpload.ps1";
        private const string UploadErrorScriptName = "UploadError.ps1";
        /// <summary>
        /// Assigned once by the static constructor; the instance constructor is private.
        /// </summary>
        public static ScriptHookCaller Instance;

        /// <summary>
        /// Stays null when powershell.exe was not found, and RunScript then does nothing. It is
        /// settable, so another executable can be used.
        /// </summary>
        public string PowerShellExePath { get; set; }

        static ScriptHookCaller()
        {
            Instance = new ScriptHookCaller();
        }

        private ScriptHookCaller()
        {
            var path = @"C:\Windows\System32\WindowsPowerShell\v1.0\powershell.exe";
            try
            {
                if (File.Exists(path))
                {
                    this.PowerShellExePath = path;
                }

            }
            catch (Exception ex)
            {
                // Any failure here only disables scripts; construction still succeeds.
                log.Warn(ex, "Auf Powershell kann nicht zugegriffen werdne Powershell skripte deaktiviert");
            }
        }

        /// <summary>
        /// The four Call methods differ only in script name and arguments. Each looks for its
        /// script on every call, so adding or removing a script needs no restart.
        /// </summary>
        public void CallPrePrintScript(string tempFilePath)
        {
            var scriptPath = Path.Combine(GetScriptsFolderPath(), PrePrintScriptName);
            if (!File.Exists(scriptPath))
            {
                return;
            }
            RunScript(scriptPath, tempFilePath);
        }

        public void CallPreUploadScript(string filePath)
        {
            var scriptPath = Path.Combine(GetScriptsFolderPath(), PreUploadScriptName);
            if (!File.Exists(scriptPath))
            {
                return;
            }
            RunScript(scriptPath, filePath);
        }

        public void CallPostUploadScript(string filePath)
        {
            var scriptPath = Path.Combine(GetScriptsFolderPath(), PostUploadScriptName);
            if (!File.Exists(scriptPath))
            {
                return;
            }
            RunScript(scriptPath, filePath);
        }

        public void CallUploadErrorScript(string filePath, string errormessage)
        {
            var scriptPath = Path.Combine(GetScriptsFolderPath(), UploadErrorScriptName);
            if (!File.Exists(scriptPath))
            {
                return;
            }
            // The error message becomes the script's second positional argument after the file
            // path.
            RunScript(scriptPath, filePath, errormessage);
        }

        /// <summary>
        /// Example: script C:\S\PostUpload.ps1 and file C:\a b.pdf give -File "C:\S\PostUpload.ps1"
        /// "C:\a b.pdf". There is no timeout, so a hanging script blocks the caller indefinitely.
        /// </summary>
        private void RunScript(string scriptPath, params string[] args)
        {
            if (String.IsNullOrEmpty(this.PowerShellExePath))
                return;
            var arguments = new StringBuilder("-File " + QuoteArgument(scriptPath));
            foreach (var arg in args)
            {
                arguments.Append(" ").Append(QuoteArgument(arg));
            }
            ProcessStartInfo start = new ProcessStartInfo(this.PowerShellExePath);
            start.Arguments = arguments.ToString();
            using (var execProcess = Process.Start(start))
            {
                execProcess.WaitForExit();
            }
        }

        /// <summary>
        /// Quotes per the Windows command-line rules, where backslashes are literal except before a
        /// quote. Example: a\"b becomes "a\\\"b", and C:\dir\ becomes "C:\dir\\". A null value
        /// becomes "".
        /// </summary>
        private static string QuoteArgument(string value)
        {
            var quoted = new StringBuilder("\"");
            int backslashes = 0;
            foreach (var c in value ?? String.Empty)
            {
                if (c == '\\')
                {
                    backslashes++;
                    continue;
                }
                // Backslashes that precede an embedded quote are doubled, plus one more to escape
                // the quote. Before any other character they are copied unchanged.
                quoted.Append('\\', c == '"' ? backslashes * 2 + 1 : backslashes);
                backslashes = 0;
                quoted.Append(c);
            }
            // Trailing backslashes are doubled so the closing quote is not read as escaped.
            quoted.Append('\\', backslashes * 2);
            return quoted.Append('"').ToString();
        }

        private static string GetScriptsFolderPath()
        {
            // Resolved from the assembly's location, not the working directory, so it does not
            // depend on where the process was started.
            var executingAssemblyPath = Assembly.GetExecutingAssembly().Location;
            var dir = Directory.GetParent(executingAssemblyPath);
            return Path.Combine(dir.FullName, "Scripts");
        }
    }
}
