/*
 * Builds a two-page setup wizard whose pages depend on the installed product version, and maps the
 * final outcome to the process exit code. With nothing installed or an upgrade available, it shows
 * the install page and then either the progress page or, for an equal version, a same-version
 * failure page. Otherwise it shows the uninstall page and then the progress page. A page's
 * NextRequested jumps straight to index 1, and the progress page's completion event stores the
 * exit code and swaps in a success or failure page. Closing the window then exits with that stored
 * code, or asks for confirmation before any result is shown.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using PrilaRen.Pages;
using PrilaRen.Localization;
using System.Windows.Documents;
using System.Windows.Media.Imaging;


namespace PrilaRen
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Set in the constructor. The pages use it as the owner window for their message boxes.
        /// </summary>
        public static MainWindow Instance { get; private set; }
        public static InstallerMetadataConfig InstallerMetadata { get; private set; }

        /// <summary>
        /// After construction this always holds exactly two shells, and index 1 is the progress or
        /// failure shell that ShowProgressPage and ShowFailurePage rely on.
        /// </summary>
        private readonly List<UserControl> _pages;
        private int _currentPageIndex = 0;

        private InstallPage _installPage;
        private FailurePage _failurePage;
        private UninstallPage _uninstallPage;
        private ProgressPage _progressPage;

        /// <summary>
        /// The code of the result page on screen; null until one is shown.
        /// </summary>
        private int? exitCode = null;

        /// <summary>
        /// A relative path, so it resolves against the process's current working directory.
        /// </summary>
        public static string LogFilePath { get; private set; } = @".\installer.log";

        public MainWindow(string[] args)
        {
            InitializeComponent();
            Instance = this;
            this.Closing += MainWindow_Closing;

            UIConfig uiConfig = UIConfig.Load();
            if (uiConfig != null)
            {
                if (uiConfig.windowWidth > 0)
                {
                    this.Width = uiConfig.windowWidth;
                }
                if (!string.IsNullOrEmpty(uiConfig.appIcon))
                {
                    var iconUri = new Uri("pack://application:,,,/" + uiConfig.appIcon, UriKind.Absolute);
                    this.Icon = BitmapFrame.Create(iconUri);
                }
            }

            // Load config files
            InstallerMetadata = InstallerMetadataConfig.Load();

            App.Logger.WriteLine($"InstallerMetadata:\n'{InstallerMetadata}'");
            // Joins two localized keys with a space. If both are missing, the title reads "!Title!
            // !Setup!".
            this.Title = LocalizationManager.Get("Title") + " " + LocalizationManager.Get("Setup");

            string productVersionInstalled = ProductUpgrade.IsProductInstalled(InstallerMetadata.UpgradeCodeBundle);
            bool upgradeAvailable = ProductUpgrade.IsUpgradeAvailable(productVersionInstalled, InstallerMetadata.Version);

            // A null or empty installed version is logged as "none".
            App.Logger.WriteLine(
                $"Product version installed: {(string.IsNullOrEmpty(productVersionInstalled) ? "none" : productVersionInstalled)}, Upgrade available: {upgradeAvailable}");

            // Only null counts as "not installed" here. An empty string falls to the uninstall
            // branch unless an upgrade is reported.
            if (productVersionInstalled == null || upgradeAvailable)
            {
                // Show Install page first
                if(ProductUpgrade.IsSameVersion(productVersionInstalled, InstallerMetadata?.Version))
                {
                    // The failure page is created in advance with the same-version code. It is
                    // shown only after the EULA is accepted and Install is pressed.
                    _failurePage = new FailurePage(App.INSTALLER_FAILURE_SAMEVERSION, productVersionInstalled);

                    _installPage = new InstallPage();
                    _installPage.NextRequested += (s, e) => ShowFailurePage();

                    _pages = new List<UserControl>
                        {
                            _installPage.WizardShell,
                            _failurePage.WizardShell
                        };
                    App.WriteLogLinks();
                }
                else
                {
                    // The progress page is created now but does no work until ShowProgressPage
                    // calls StartProgress.
                    _progressPage = new ProgressPage(productVersionInstalled, upgradeAvailable, InstallerMetadata);
                    _progressPage.ProgressCompleted += OnProgressCompleted;

                    _installPage = new InstallPage();
                    _installPage.NextRequested += (s, e) => ShowProgressPage();

                    _pages = new List<UserControl>
                        {
                            _installPage.WizardShell,
                            _progressPage.WizardShell
                        };
                }
            }
            else
            {
                // An installed version with no upgrade available leads to the uninstall flow.
                _progressPage = new ProgressPage(productVersionInstalled, upgradeAvailable, InstallerMetadata);
                _progressPage.ProgressCompleted += OnProgressCompleted;

                _uninstallPage = new UninstallPage();
                _uninstallPage.NextRequested += (s, e) => ShowProgressPage();
                _pages = new List<UserControl>
                    {
                        _uninstallPage.WizardShell,
                        _progressPage.WizardShell
                    };
            }
            ShowPage(0); // Always start with the first page
        }

        private void MainWindow_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            // Once a result page is shown, closing ends the process with its code, without asking.
            if (exitCode.HasValue)
            {
                // exitCode was set by OnProgressCompleted or ShowFailurePage, so closing exits
                // with the outcome already shown. In silent mode with no result yet, nothing here
                // runs and the window simply closes.
                Application.Current.Shutdown(exitCode.Value);
            }
            else if (!App.Silent)
            {
                bool result = CustomMessageBox.Show(
                    LocalizationManager.Get("CancelConfirmMessage"),
                    LocalizationManager.Get("CancelConfirmTitle"),
                    CustomMessageBoxButton.YesNo,
                    this);

                // "No" sets e.Cancel so the window stays open and setup continues.
                if (!result)
                {
                    // User chose "No" - cancel closing
                    e.Cancel = true;
                }
                else
                {
                    // "Yes" ends the application with the user-cancel code.
                    Application.Current.Shutdown(App.INSTALLER_USER_CANCEL);
                }

            }
        }

        private void OnProgressCompleted(int exitCode, string productVersionInstalled, bool upgradeAvailable)
        {
            // The parameter shadows the field, hence this.exitCode. It is stored before the page
            // swap so a close from this point exits without a prompt.
            this.exitCode = exitCode;

            // Invoke runs the page swap synchronously on the window's UI thread, so this handler
            // works whichever thread raises the event.
            this.Dispatcher.Invoke(new Action(() =>
            {
                if (exitCode == App.INSTALLER_SUCCESS)
                {
                    // Show success page
                    SuccessPage successPage = new SuccessPage(exitCode, productVersionInstalled, upgradeAvailable);
                    // The result page is put in PageHost directly rather than added to _pages, so
                    // _currentPageIndex stays 1 and Back and Next cannot return to it.
                    PageHost.Content = successPage.WizardShell;
                }
                else if (exitCode == App.INSTALLER_SUCCESS_REBOOT)
                {
                    // Show reboot required page (success with restart required)
                    SuccessPage successRebootPage = new SuccessPage(exitCode, productVersionInstalled, upgradeAvailable);
                    PageHost.Content = successRebootPage.WizardShell;
                }
                else
                {
                    // Show failure page
                    FailurePage failurePage = new FailurePage(exitCode, productVersionInstalled);
                    // Any code other than the two success codes shows the failure page with that
                    // code.
                    PageHost.Content = failurePage.WizardShell;
                }
            }));
        }

        private string GetDerivedPageType(UserControl shell)
        {
            // Maps the known shells back to page names for logging. Other shells, such as the
            // failure shell, log their own type name instead.
            if (shell == _installPage?.WizardShell) return nameof(InstallPage);
            if (shell == _uninstallPage?.WizardShell) return nameof(UninstallPage);
            if (shell == _progressPage?.WizardShell) return nameof(ProgressPage);
            return shell.GetType().Name;
        }

        private void ShowPage(int index)
        {
            // An out-of-range index is logged and ignored, leaving the current page on screen.
            if (index < 0 || index >= _pages.Count)
            {
                App.Logger?.WriteLine($"Invalid page index: {index}");
                return;
            }

            _currentPageIndex = index;
            PageHost.Content = _pages[index];
            string pageType = GetDerivedPageType(_pages[index]);
            App.Logger?.WriteLine($"Showing page: {pageType} (index {index})");
        }

        public void ShowProgressPage()
        {
            // Jumps to index 1 directly instead of going through ShowPage, so no "Showing page"
            // line is logged.
            _currentPageIndex = 1; // Must show only progresspage from now.
            PageHost.Content = _pages[_currentPageIndex];
            
            // Start progress automatically when page is displayed
            _progressPage.StartProgress();
        }

        public void ShowFailurePage()
        {
            // The code is stored first so closing from the failure page exits with the
            // same-version code without a confirmation prompt.
            exitCode = App.INSTALLER_FAILURE_SAMEVERSION;
            _currentPageIndex = 1; // Must show only failure page from now.
            PageHost.Content = _pages[_currentPageIndex];
        }

        private void BackButton_Click(object sender, RoutedEventArgs e)
        {
            // Bounded at 0. With only two pages, this can only step from index 1 back to 0.
            if (_currentPageIndex > 0)
                ShowPage(_currentPageIndex - 1);
        }

        private void NextButton_Click(object sender, RoutedEventArgs e)
        {
            // Bounded at the last index, so Next never moves past the second page.
            if (_currentPageIndex < _pages.Count - 1)
            {
                ShowPage(_currentPageIndex + 1);
            }
        }
    }
}
