/*
 * Offers to remove the installed version inside the shared wizard shell, with Next and Cancel
 * shown and Close hidden. The Next button is relabelled Uninstall and only raises NextRequested;
 * the page itself removes nothing, so the subscriber decides what follows. Cancel asks for
 * confirmation first and ends the application with the user-cancel code only when the user
 * confirms.
 */
using System;
using System.Windows;
using System.Windows.Controls;

namespace PrilaRen.Pages
{
    /// <summary>
    /// Shown when the installed version is newer than the offered one: Uninstall removes it.
    /// </summary>
    public partial class UninstallPage : UserControl
    {
        /// <summary>
        /// Raised by the Uninstall button; MainWindow shows the progress page.
        /// </summary>
        public event EventHandler NextRequested;
        /// <summary>
        /// Holds the shell that the host displays; the page's own XAML content is placed inside it.
        /// </summary>
        public WizardPageBase WizardShell { get; }

        public UninstallPage()
        {
            InitializeComponent();
            UninstallText.Text = Localization.LocalizationManager.Get("UninstallText");

            WizardShell = new WizardPageBase();
            WizardShell.SetSideImage(UIConfig.Load());
            WizardShell.NextButtonVisibility = Visibility.Visible;
            WizardShell.CancelButtonVisibility = Visibility.Visible;
            WizardShell.CloseButtonVisibility = Visibility.Collapsed;
            // Only the label changes; the button is still the shell's NextButton, which is wired
            // below.
            WizardShell.SetText("NextButton", Localization.LocalizationManager.Get("Uninstall"));
            WizardShell.SetText("CancelButton", Localization.LocalizationManager.Get("Cancel"));
            WizardShell.PageContent = this.Content as UIElement;

            // The null-conditional call means a click with no subscriber does nothing.
            WizardShell.NextButton.Click += (s, e) => NextRequested?.Invoke(this, EventArgs.Empty);
            WizardShell.CancelButton.Click += CancelButton_Click;
        }

        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            // Only a true result from the Yes/No box ends the application; any other answer
            // returns and leaves the page open.
            if (CustomMessageBox.Show(
                Localization.LocalizationManager.Get("CancelConfirmMessage"),
                Localization.LocalizationManager.Get("CancelConfirmTitle"),
                CustomMessageBoxButton.YesNo,
                MainWindow.Instance))
            {
                Application.Current.Shutdown(App.INSTALLER_USER_CANCEL);
            }
        }
    }
}
