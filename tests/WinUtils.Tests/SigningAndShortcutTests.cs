/*
 * Checks reading signatures and writing shortcuts. The signing tests read fixed files from data/
 * beside the test assembly. The shortcut tests write into a TestDirectory and read each shortcut
 * back as text, matching its key=value lines such as TargetPath=.
 */
using System;
using System.IO;
using System.Linq;
using WinUtils;
using Xunit;

namespace WinUtils.Tests
{
    /// <summary>
    /// data/ holds a small .NET library (file version 1.2.3.4) signed with osslsigncode by a
    /// throwaway certificate "DORVETRO Test Outer" (signed.dll), the same with a nested signature
    /// by "DORVETRO Test Nested" (dual.dll), and a PKCS#7 catalog signed by the outer one.
    /// </summary>
    [Collection("Machine")]
    public class SigningAndShortcutTests
    {
        /// <summary>
        /// Resolved against AppContext.BaseDirectory, not the working directory, which
        /// TestDirectory changes.
        /// </summary>
        private static readonly string Data = Path.Combine(AppContext.BaseDirectory, "data");

        [Fact]
        public void GetSigningReportsSignerAndVersionOfAFileAndOfAFolder()
        {
            using var dir = new TestDirectory();
            // A file path yields exactly one entry, with File as the bare file name and Version as
            // the file version.
            var single = Assert.Single(Utils.GetSigning(Path.Combine(Data, "signed.dll")));
            Assert.Equal("signed.dll", single.File);
            Assert.Equal("1.2.3.4", single.Version);
            Assert.Equal("DORVETRO Test Outer", single.Signer);

            Directory.CreateDirectory(Path.Combine(dir.Root, "pkg", "sub"));
            File.Copy(Path.Combine(Data, "signed.dll"), Path.Combine(dir.Root, "pkg", "sub", "signed.dll"));
            File.Copy(Path.Combine(Data, "dual.dll"), Path.Combine(dir.Root, "pkg", "dual.dll"));
            File.Copy(Path.Combine(Data, "catalog.cat"), Path.Combine(dir.Root, "pkg", "catalog.cat"));
            dir.Write("pkg/unsigned.bin", "no signature");

            // A folder path with a trailing separator is searched with its subfolders, and each
            // entry is keyed by bare name. dual.dll reports its nested signer, the catalog reports
            // its PKCS#7 signer, and an unsigned file reports "Unknown" rather than being dropped.
            var signers = Utils.GetSigning(Path.Combine(dir.Root, "pkg") + "/").ToDictionary(s => s.File!, s => s.Signer);
            Assert.Equal("DORVETRO Test Outer", signers["signed.dll"]);
            Assert.Equal("DORVETRO Test Nested", signers["dual.dll"]);
            Assert.Equal("DORVETRO Test Outer", signers["catalog.cat"]);
            Assert.Equal("Unknown", signers["unsigned.bin"]);

            // A folder named without a trailing separator is searched itself, not its parent.
            File.Copy(Path.Combine(Data, "signed.dll"), Path.Combine(dir.Root, "outside.dll"));
            // outside.dll sits in the parent, outside pkg, and must not appear. Sorting makes the
            // comparison independent of enumeration order.
            Assert.Equal(new[] { "catalog.cat", "dual.dll", "signed.dll", "unsigned.bin" },
                Utils.GetSigning(Path.Combine(dir.Root, "pkg")).Select(s => s.File).OrderBy(f => f));
        }

        [Fact]
        public void GetCertificateFromExecutableGivesTheSignerOrNull()
        {
            using var dir = new TestDirectory();
            // The certificate's Subject carries the signer as a CN=. A plain MZ file and a missing
            // file both give null instead of throwing.
            Assert.Contains("CN=DORVETRO Test Outer", Utils.GetCertificateFromExecutable(Path.Combine(Data, "signed.dll"))!.Subject);
            Assert.Null(Utils.GetCertificateFromExecutable(dir.Write("plain.exe", "MZ not a signed file")));
            Assert.Null(Utils.GetCertificateFromExecutable(Path.Combine(dir.Root, "missing.exe")));
        }

        [Fact]
        public void ShortcutsAreCreatedAndRemoved()
        {
            using var dir = new TestDirectory();
            string shortcut = Path.Combine(dir.Root, "app.lnk");
            // The working directory is taken from the target's folder: /opt/app/app.exe gives
            // /opt/app.
            Utils.CreateShortcut("/opt/app/app.exe", shortcut, "/opt/app/app.ico", "The app");
            string text = File.ReadAllText(shortcut);
            Assert.Contains("TargetPath=/opt/app/app.exe\n", text);
            Assert.Contains("WorkingDirectory=/opt/app\n", text);
            Assert.Contains("IconLocation=/opt/app/app.ico\n", text);
            Assert.Contains("Description=The app\n", text);
            Utils.RemoveShortcut(shortcut);
            Assert.False(File.Exists(shortcut));

            // The public desktop is "" here, so the shortcut lands in the working directory.
            Utils.CreateDesktopShortcut(@"Shell:AppsFolder\App_x!App", "Spatial", "icon.ico", "Public link", usePublicDesktop: true);
            Assert.Contains(@"TargetPath=Shell:AppsFolder\App_x!App", File.ReadAllText("Spatial.lnk"));
            Utils.RemoveDesktopShortcut("Spatial", usePublicDesktop: true);
            Assert.False(File.Exists("Spatial.lnk"));
        }

        [Fact]
        public void DesktopShortcutsGoToTheUsersDesktop()
        {
            using var dir = new TestDirectory();
            // HOME and XDG_CONFIG_HOME are redirected so that the user's desktop resolves to
            // Root/Desktop.
            dir.SetVariable("HOME", dir.Root);
            dir.SetVariable("XDG_CONFIG_HOME", Path.Combine(dir.Root, ".config"));
            string desktop = Directory.CreateDirectory(Path.Combine(dir.Root, "Desktop")).FullName;

            // The app ID becomes the AppsFolder argument, so "App_x" gives
            // shell:AppsFolder\App_x!App, with explorer.exe as the target.
            Utils.CreateShortcutUWP("Desktop", "App_x", "explorer.exe", "Spatial.lnk", "icon.ico", "UWP link");
            // The expected path joins the desktop path and the file name with a backslash.
            string text = File.ReadAllText(desktop + @"\Spatial.lnk");
            Assert.Contains(@"Arguments=shell:AppsFolder\App_x!App", text);
            Assert.Contains("TargetPath=explorer.exe", text);

            // "User" becomes User.lnk in the user's desktop, because usePublicDesktop is left at
            // its default.
            Utils.CreateDesktopShortcut("target.exe", "User", "icon.ico", "User link");
            Assert.True(File.Exists(Path.Combine(desktop, "User.lnk")));
            Utils.RemoveDesktopShortcut("User");
            Assert.False(File.Exists(Path.Combine(desktop, "User.lnk")));
        }
    }
}
