/*
 * Builds a final failure page inside a WizardPageBase shell that shows only a Close button. The
 * reason text is chosen by exit code: the downgrade and same-version codes get their own messages,
 * and any other code gets a generic setup-failed message plus a restart hint. Close ends the
 * application with the stored code. The log link tries to open App.LogPathHtml and shows a
 * localized error box if that fails.
 */
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;

namespace PrilaRen.Pages
{
    public partial class FailurePage : UserControl
    {
        public WizardPageBase WizardShell { get; }

        /// <summary>
        /// Holds the code passed in so CloseButton_Click can exit the process with it.
        /// </summary>
        private int exitCode = 0;

        public FailurePage(int exitCode, string productVersionInstalled)
        {
            this.exitCode = exitCode;
            InitializeComponent();
            UIConfig uiConfig = UIConfig.Load();

            WizardShell = new WizardPageBase();
            WizardShell.SetSideImage(uiConfig);
            WizardShell.NextButtonVisibility = Visibility.Collapsed;
            WizardShell.CancelButtonVisibility = Visibility.Collapsed;
            WizardShell.CloseButtonVisibility = Visibility.Visible;
            WizardShell.SetText("CloseButton", Localization.LocalizationManager.Get("Close") ?? "");

            // The page's XAML content is handed to the shell as its body. If that content is not a
            // UIElement, the body becomes null.
            WizardShell.PageContent = this.Content as UIElement;
            WizardShell.SetText("FailureTitle", Localization.LocalizationManager.Get("FailureTitle") ?? "");
            WizardShell.SetText("FailureMessage", Localization.LocalizationManager.Get("FailureMessage") ?? "");

            // Set dynamic text based on error code
            if(exitCode == App.INSTALLER_FAILURE_DOWNGRADE)
            {
                FailureReasonText.Text = Localization.LocalizationManager.Get("FailureDowngradeText") + " " +
                    Localization.LocalizationManager.Get("FailureLogInfoText");
                // Text is cleared and the block collapsed so the restart hint takes no layout
                // space for this code.
                FailureRestartText.Text = null;
                FailureRestartText.Visibility = Visibility.Collapsed;
            }
            else if (exitCode == App.INSTALLER_FAILURE_SAMEVERSION)
            {
                FailureReasonText.Text = Localization.LocalizationManager.Get("FailureSameVersionInstalledText") + " " +
                    Localization.LocalizationManager.Get("FailureLogInfoText");
                FailureRestartText.Text = null;
                FailureRestartText.Visibility = Visibility.Collapsed;
            }
            else
            {
                // Any code other than downgrade or same-version, including 0, gets the generic
                // message and a visible restart hint.
                FailureReasonText.Text = Localization.LocalizationManager.Get("FailureSetupFailText") + " " +
                    Localization.LocalizationManager.Get("FailureLogInfoText");
                FailureRestartText.Text = Localization.LocalizationManager.Get("FailureRestartText") ?? "";
                FailureRestartText.Visibility = Visibility.Visible;
            }

            // Clears the link's inlines before adding one run of localized text, so only the
            // translated label remains.
            FailureLogLinkText.Inlines.Clear();

            FailureLogLinkText.Inlines.Add(Localization.LocalizationManager.Get("FailureLogLinkText"));

            // Hook Close button to exit installer
            WizardShell.CloseButton.Click += CloseButton_Click;
        }

        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            // Shutdown ends the application with the code chosen when the page was built.
            Application.Current.Shutdown(exitCode);
        }

        private void FailureLogLink_Click(object sender, RoutedEventArgs e)
        {
            // Open the log file
            try
            {
                // Any exception from Process.Start is caught, and a localized error box owned by
                // the main window is shown instead.
                Process.Start(App.LogPathHtml);
            }
            catch
            {
                CustomMessageBox.Show(
                    Localization.LocalizationManager.Get("LogError"),
                    Localization.LocalizationManager.Get("Error"),
                    CustomMessageBoxButton.OK,
                    MainWindow.Instance);
            }
        }
    }
}
