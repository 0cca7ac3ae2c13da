using System;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;

namespace PrilaRen.Pages
{
    /// <summary>
    /// Runs the product's setup bundle quietly, or the installed bundle's quiet uninstall, and
    /// reports its exit code. The setup log (setup.log) is written beside installer.log.
    /// </summary>
    public partial class ProgressPage : UserControl
    {
        // Windows Installer's ERROR_INSTALL_FAILURE, for a setup that could not be started.
        private const int SetupNotStarted = 1603;

        public event Action<int, string, bool> ProgressCompleted;
        public WizardPageBase WizardShell { get; }

        private readonly string productVersionInstalled;
        private readonly bool upgradeAvailable;
        private readonly InstallerMetadataConfig metadata;
        private readonly bool uninstall;

        public ProgressPage(string productVersionInstalled, bool upgradeAvailable, InstallerMetadataConfig metadata)
        {
            this.productVersionInstalled = productVersionInstalled;
            this.upgradeAvailable = upgradeAvailable;
            this.metadata = metadata;
            // MainWindow's uninstall layout: a version is installed and no upgrade is offered.
            uninstall = productVersionInstalled != null && !upgradeAvailable;
            InitializeComponent();
            ProgressText.Text = Localization.LocalizationManager.Get(uninstall ? "ProgressUninstallText" : upgradeAvailable ? "ProgressUpgradeText" : "ProgressInstallText");

            WizardShell = new WizardPageBase();
            WizardShell.SetSideImage(UIConfig.Load());
            // Setup can't be stopped half-way: no button is offered while it runs.
            WizardShell.NextButtonVisibility = Visibility.Collapsed;
            WizardShell.CancelButtonVisibility = Visibility.Collapsed;
            WizardShell.CloseButtonVisibility = Visibility.Collapsed;
            WizardShell.PageContent = this.Content as UIElement;
        }

        /// <summary>
        /// Starts setup off the UI thread; ProgressCompleted is raised on that thread.
        /// </summary>
        public void StartProgress()
        {
            ProgressBar.IsIndeterminate = true;
            Task.Run(() =>
            {
                int exitCode = RunSetup();
                App.Logger.WriteLine($"Setup exit code: {exitCode}");
                App.WriteLogLinks();
                ProgressCompleted?.Invoke(exitCode, productVersionInstalled, upgradeAvailable);
            });
        }

        private int RunSetup()
        {
            string setupLog = Path.Combine(Path.GetDirectoryName(Path.GetFullPath(MainWindow.LogFilePath)), "setup.log");
            string options = $" /norestart /log \"{setupLog}\"";
            try
            {
                ProcessStartInfo start;
                if (uninstall)
                {
                    // A whole command line, e.g. "C:\ProgramData\Package Cache\{…}\Setup.exe" /uninstall /quiet
                    string command = ProductUpgrade.GetBundleValue(metadata.UpgradeCodeBundle, "QuietUninstallString")
                        ?? throw new InvalidOperationException($"No QuietUninstallString for {metadata.UpgradeCodeBundle}");
                    int split = command.StartsWith("\"") ? command.IndexOf('"', 1) + 1 : command.IndexOf(' ');
                    if (split <= 0)
                    {
                        split = command.Length;
                    }
                    start = new ProcessStartInfo(command.Substring(0, split).Trim('"'), command.Substring(split).Trim() + options);
                }
                else
                {
                    // An upgrade runs the newer bundle, which replaces the installed one.
                    start = new ProcessStartInfo(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, metadata.SetupPackage), "/install /quiet" + options);
                }
                start.UseShellExecute = false;
                App.Logger.WriteLine($"Running {start.FileName} {start.Arguments}");
                using (Process process = Process.Start(start))
                {
                    process.WaitForExit();
                    return process.ExitCode;
                }
            }
            catch (Exception e)
            {
                App.Logger.WriteLine($"Setup could not be run: {e}");
                return SetupNotStarted;
            }
        }
    }
}
