using System.Windows;

namespace PrilaRen
{
    public enum CustomMessageBoxButton
    {
        OK,
        YesNo,
    }

    public static class CustomMessageBox
    {
        /// <summary>
        /// Shows a modal message box; true where the user chose Yes or OK.
        /// </summary>
        public static bool Show(string message, string title, CustomMessageBoxButton button, Window owner)
        {
            var buttons = button == CustomMessageBoxButton.YesNo ? MessageBoxButton.YesNo : MessageBoxButton.OK;
            var result = owner != null ? MessageBox.Show(owner, message, title, buttons) : MessageBox.Show(message, title, buttons);
            return result == MessageBoxResult.Yes || result == MessageBoxResult.OK;
        }
    }
}
