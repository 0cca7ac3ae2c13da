using System;
using System.Linq;
using Microsoft.Win32;

namespace PrilaRen
{
    /// <summary>
    /// Finds the installed bundle and compares its version with the offered one. MainWindow's
    /// layouts follow from these rules:
    /// - nothing installed: Install page, then progress (install);
    /// - an older version installed: Install page, then progress (upgrade);
    /// - the same version installed: Install page, then the failure page (same version);
    /// - a newer version installed: Uninstall page, then progress (uninstall of that version).
    /// </summary>
    public static class ProductUpgrade
    {
        private const string UninstallKey = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall";

        /// <summary>
        /// The DisplayVersion of the installed bundle with that upgrade code, or null.
        /// </summary>
        public static string IsProductInstalled(string upgradeCode)
        {
            return GetBundleValue(upgradeCode, "DisplayVersion");
        }

        /// <summary>
        /// A value of the Uninstall entry whose BundleUpgradeCode holds upgradeCode, looked up in
        /// the 64-bit and then the 32-bit registry view; null where there is none.
        /// </summary>
        public static string GetBundleValue(string upgradeCode, string valueName)
        {
            foreach (var view in new[] { RegistryView.Registry64, RegistryView.Registry32 })
            {
                using (var machine = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, view))
                using (var uninstall = machine.OpenSubKey(UninstallKey))
                {
                    foreach (string name in uninstall?.GetSubKeyNames() ?? new string[0])
                    {
                        using (var entry = uninstall.OpenSubKey(name))
                        {
                            object codes = entry?.GetValue("BundleUpgradeCode");
                            if ((codes as string[] ?? new[] { codes as string }).Any(code => string.Equals(code, upgradeCode, StringComparison.OrdinalIgnoreCase)))
                            {
                                return entry.GetValue(valueName) as string;
                            }
                        }
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// True when a version is installed and the offered one is the same or newer.
        /// </summary>
        public static bool IsUpgradeAvailable(string installed, string offered)
        {
            return TryParse(installed, out Version installedVersion) && TryParse(offered, out Version offeredVersion) && offeredVersion >= installedVersion;
        }

        public static bool IsSameVersion(string installed, string offered)
        {
            return TryParse(installed, out Version installedVersion) && TryParse(offered, out Version offeredVersion) && offeredVersion == installedVersion;
        }

        /// <summary>
        /// Missing parts count as 0, so "1.2" equals "1.2.0.0".
        /// </summary>
        private static bool TryParse(string text, out Version version)
        {
            if (!Version.TryParse(text, out version))
            {
                return false;
            }
            version = new Version(version.Major, version.Minor, Math.Max(version.Build, 0), Math.Max(version.Revision, 0));
            return true;
        }
    }
}
