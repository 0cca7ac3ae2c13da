using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Windows;
using PrilaRen.Localization;

namespace PrilaRen
{
    /// <summary>
    /// The start. Command line: an optional culture (e.g. de-DE), /silent (no confirmation when
    /// the window closes) and /langdebug (tags every string with its culture). The process exits
    /// with the code given to Shutdown.
    /// </summary>
    public partial class App : Application
    {
        public const int INSTALLER_SUCCESS = 0;
        public const int INSTALLER_SUCCESS_REBOOT = 3010;
        public const int INSTALLER_USER_CANCEL = 1602;
        public const int INSTALLER_FAILURE_DOWNGRADE = 1638;
        // Windows Installer has no code of its own for this; 1000 is not one of its codes.
        public const int INSTALLER_FAILURE_SAMEVERSION = 1000;

        public static TextWriter Logger { get; private set; }
        public static bool Silent { get; private set; }

        /// <summary>
        /// The HTML page beside installer.log that links the log files.
        /// </summary>
        public static string LogPathHtml => Path.ChangeExtension(Path.GetFullPath(PrilaRen.MainWindow.LogFilePath), ".html");

        protected override void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);
            // The progress page logs from a worker thread too.
            Logger = TextWriter.Synchronized(new StreamWriter(PrilaRen.MainWindow.LogFilePath, true) { AutoFlush = true });
            Logger.WriteLine($"{DateTime.Now:s} {string.Join(" ", e.Args)}");

            string cultureParam = null;
            foreach (string arg in e.Args)
            {
                string option = arg.TrimStart('/', '-').ToLowerInvariant();
                if (option == "silent")
                {
                    Silent = true;
                }
                else if (option == "langdebug")
                {
                    LocalizationManager.LangDebug = true;
                }
                else
                {
                    cultureParam = arg;
                }
            }
            LocalizationManager.Load(CultureInfo.CurrentUICulture.Name, cultureParam);

            new PrilaRen.MainWindow(e.Args).Show();
        }

        /// <summary>
        /// Writes the page at LogPathHtml with a link to installer.log and to each setup log
        /// beside it.
        /// </summary>
        public static void WriteLogLinks()
        {
            string logFile = Path.GetFullPath(PrilaRen.MainWindow.LogFilePath);
            var logs = new[] { logFile }.Concat(Directory.GetFiles(Path.GetDirectoryName(logFile), "setup*.log"));
            var links = logs.Select(log => $"<li><a href=\"{new Uri(log).AbsoluteUri}\">{WebUtility.HtmlEncode(Path.GetFileName(log))}</a></li>");
            File.WriteAllText(LogPathHtml, "<!DOCTYPE html>\n<html><head><meta charset=\"utf-8\"><title>Setup logs</title></head>\n<body><ul>\n" +
                string.Join("\n", links) + "\n</ul></body></html>\n");
        }
    }
}
