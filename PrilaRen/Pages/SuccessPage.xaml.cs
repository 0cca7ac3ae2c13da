/*
 * Builds the last wizard page after a run, which offers only a Close button. It picks the result
 * message from the installed version and the upgrade flag. It shows the restart note only for the
 * reboot exit code. It wraps its own content in a WizardPageBase, and Close ends the application
 * with the exit code the page was created with.
 */
using System.Windows;
using System.Windows.Controls;

namespace PrilaRen.Pages
{
    public partial class SuccessPage : UserControl
    {
        public WizardPageBase WizardShell { get; }

        /// <summary>
        /// exitCode (INSTALLER_SUCCESS or INSTALLER_SUCCESS_REBOOT) is passed to Shutdown on close.
        /// </summary>
        public SuccessPage(int exitCode, string productVersionInstalled, bool upgradeAvailable)
        {
            InitializeComponent();
            // The same layouts as ProgressPage: installed and no upgrade means it was uninstalled.
            string key = productVersionInstalled != null && !upgradeAvailable ? "SuccessUninstalledText"
                : upgradeAvailable ? "SuccessUpgradedText" : "SuccessInstalledText";
            SuccessText.Text = Localization.LocalizationManager.Get(key);
            if (exitCode == App.INSTALLER_SUCCESS_REBOOT)
            {
                SuccessRestartText.Text = Localization.LocalizationManager.Get("SuccessRestartText");
            }
            else
            {
                // The note is collapsed rather than left empty, so it takes no space for any other
                // exit code.
                SuccessRestartText.Visibility = Visibility.Collapsed;
            }

            WizardShell = new WizardPageBase();
            WizardShell.SetSideImage(UIConfig.Load());
            WizardShell.NextButtonVisibility = Visibility.Collapsed;
            WizardShell.CancelButtonVisibility = Visibility.Collapsed;
            WizardShell.CloseButtonVisibility = Visibility.Visible;
            WizardShell.SetText("CloseButton", Localization.LocalizationManager.Get("Close"));
            // Hands the shell the content that InitializeComponent built, so this line depends on
            // InitializeComponent having run first.
            WizardShell.PageContent = this.Content as UIElement;
            // The lambda captures exitCode, so the code reported to the caller is fixed when the
            // page is constructed.
            WizardShell.CloseButton.Click += (s, e) => Application.Current.Shutdown(exitCode);
        }
    }
}
