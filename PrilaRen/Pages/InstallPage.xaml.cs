/*
 * Shows the license text for the loaded culture and enables Install only while its checkbox is
 * ticked. Pressing Install raises NextRequested, so the hosting window decides what comes next.
 * The RTF is read from the pack resource "Content/eula-{culture}.rtf", falling back to the English
 * file when that is missing. Cancel asks for confirmation before ending with the user-cancel code.
 */
using System;
using System.IO;
using System.Windows.Resources;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;

namespace PrilaRen.Pages
{
    public partial class InstallPage : UserControl
    {
        /// <summary>
        /// Raised by the shell's Next button. MainWindow handles it to show the progress or failure
        /// page.
        /// </summary>
        public event EventHandler NextRequested;
        public WizardPageBase WizardShell { get; }

        public InstallPage()
        {
            InitializeComponent();
            UIConfig uiConfig = UIConfig.Load();

            WizardShell = new WizardPageBase();
            WizardShell.SetSideImage(uiConfig);
            CheckboxEULA.Content = Localization.LocalizationManager.Get("EULACheckBox");
            WizardShell.NextButtonVisibility = Visibility.Visible;
            WizardShell.CancelButtonVisibility = Visibility.Visible;
            WizardShell.CloseButtonVisibility = Visibility.Collapsed;
            WizardShell.SetText("NextButton", Localization.LocalizationManager.Get("Install") ?? "");
            WizardShell.SetText("CancelButton", Localization.LocalizationManager.Get("Cancel") ?? "");

            WizardShell.PageContent = this.Content as UIElement;

            // Next only raises NextRequested and does not navigate itself, so the following page
            // is decided by whoever subscribed.
            WizardShell.NextButton.Click += (s, e) =>
            {
                NextRequested?.Invoke(this, EventArgs.Empty);
            };
            WizardShell.CancelButton.Click += CancelButton_Click;
            // Install starts disabled. Checked and Unchecked share one handler, so the button
            // state tracks every change of the box.
            WizardShell.NextButton.IsEnabled = false;
            CheckboxEULA.Checked += CheckboxEULA_CheckedChanged;
            CheckboxEULA.Unchecked += CheckboxEULA_CheckedChanged;

            // This is the culture Load actually chose, so a request for "de-AT" that fell back to
            // neutral looks for "eula-de.rtf".
            string culture = Localization.LocalizationManager.CultureName;
            string eulaPath = $@"Content/eula-{culture}.rtf";
            var resourceUri = new Uri($"pack://application:,,,/{eulaPath}", UriKind.Absolute);
            StreamResourceInfo resourceInfo = null;
            try
            {
                // A missing pack resource can surface as an exception rather than null. Both cases
                // lead to the English fallback below.
                resourceInfo = Application.GetResourceStream(resourceUri);
            }
            catch (Exception ex)
            {
                App.Logger?.WriteLine($"Exception getting resource stream for {resourceUri}: {ex.Message}");
                resourceInfo = null;
            }
            if (resourceInfo != null)
            {
                // Load RTF content into RichTextBox
                this.RichTextBox.Document.Blocks.Clear();
                // The range spans the whole document, and Load replaces its content with the
                // parsed RTF.
                var textRange = new TextRange(RichTextBox.Document.ContentStart, RichTextBox.Document.ContentEnd);
                // The using block disposes the resource stream once the RTF has been read.
                using (resourceInfo.Stream)
                {
                    textRange.Load(resourceInfo.Stream, DataFormats.Rtf);
                }
            }
            else
            {
                // fallback to en rtf file
                resourceUri = new Uri($"pack://application:,,,/Content/eula-en.rtf", UriKind.Absolute);
                // This second lookup is not wrapped in try, so an exception here propagates out of
                // the constructor.
                resourceInfo = Application.GetResourceStream(resourceUri);
                if (resourceInfo != null)
                {
                    this.RichTextBox.Document.Blocks.Clear();
                    var textRange = new TextRange(RichTextBox.Document.ContentStart, RichTextBox.Document.ContentEnd);
                    using (resourceInfo.Stream)
                    {
                        textRange.Load(resourceInfo.Stream, DataFormats.Rtf);
                    }
                }
                else
                {
                    // With neither file available, this is only logged and the document is left as
                    // it was.
                    App.Logger.WriteLine($"EULA file not found: {eulaPath} or Content/eula-en.rtf");
                }
            }
            // In language-debug mode, a bold gray "[de]"-style marker is inserted as the first
            // paragraph of the license text.
            if (Localization.LocalizationManager.LangDebug)
            {
                Paragraph langDebugParagraph = new Paragraph(new Run($"[{culture}]"))
                {
                    FontWeight = FontWeights.Bold,
                    Foreground = System.Windows.Media.Brushes.DarkGray
                };

                RichTextBox.Document.Blocks.InsertBefore(RichTextBox.Document.Blocks.FirstBlock, langDebugParagraph);
            }
        }

        private void NextButton_Click(object sender, RoutedEventArgs e)
        {
            // Window.GetWindow finds the hosting window. If none is found or it is not a
            // MainWindow, nothing happens.
            var window = Window.GetWindow(this) as MainWindow;
            window?.ShowProgressPage();
        }

        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            bool result = CustomMessageBox.Show(
                Localization.LocalizationManager.Get("CancelConfirmMessage"),
                Localization.LocalizationManager.Get("CancelConfirmTitle"),
                CustomMessageBoxButton.YesNo,
                MainWindow.Instance);
            // The application ends only on "Yes"; "No" leaves the page as it is.
            if(result) Application.Current.Shutdown(App.INSTALLER_USER_CANCEL);
        }

        private void CheckboxEULA_CheckedChanged(object sender, RoutedEventArgs e)
        {
            // IsChecked is nullable, and a null (indeterminate) state counts as unchecked, which
            // keeps Install disabled.
            this.WizardShell.NextButton.IsEnabled = CheckboxEULA.IsChecked ?? false;
        }

    }
}
