/*
 * Exercises Utils' process, parsing and file helpers on a Unix host. External tools such as
 * pnputil.exe are replaced by shell scripts placed first on PATH, and real processes (sh and a
 * renamed copy of sleep) take the place of Windows ones. Each test holds a TestDirectory so that
 * the working directory, variables and log are restored afterwards.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using WinUtils;
using Xunit;

namespace WinUtils.Tests
{
    [Collection("Machine")]
    public class UtilsTests
    {
        [Fact]
        public void ExecProcessStreamsBothOutputsAndReturnsTheExitCode()
        {
            using var dir = new TestDirectory();
            var stdout = new List<string?>();
            var stderr = new List<string?>();

            // The handlers receive one line at a time, and e.Data is null at the end of a stream,
            // hence List<string?>. The locks cover both streams' handlers running at once. The
            // script's exit status 3 comes back as the return value.
            int exitCode = Utils.ExecProcess("sh", "-c \"echo out; echo err 1>&2; exit 3\"", dir.Root,
                (s, e) => { lock (stdout) stdout.Add(e.Data); }, (s, e) => { lock (stderr) stderr.Add(e.Data); });

            Assert.Equal(3, exitCode);
            Assert.Contains("out", stdout);
            Assert.Contains("err", stderr);

            // The default handlers log both streams and pick up a "pwshPath:" line.
            Assert.Equal(0, Utils.ExecProcess("sh", "-c \"echo pwshPath:/opt/ps/pwsh; echo oops 1>&2\"", dir.Root));
            Assert.Contains("stdout: pwshPath:/opt/ps/pwsh", dir.Log);
            Assert.Contains("stderr: oops", dir.Log);
            Assert.Contains(dir.Log, line => line.EndsWith("_pwshPath is '/opt/ps/pwsh'"));
            Assert.Contains("ExecProcess exitCode:0", dir.Log);

            // A silent run logs nothing.
            dir.Log.Clear();
            // silent suppresses every one of those log lines.
            Utils.ExecProcess("sh", "-c \"echo quiet\"", dir.Root, silent: true);
            Assert.Empty(dir.Log);
        }

        [Fact]
        public void GetStackTraceListsTheFramesOfAnException()
        {
            try
            {
                throw new InvalidOperationException("thrown");
            }
            catch (Exception e)
            {
                // The exception is thrown and caught in one method, so there is exactly one frame,
                // formatted as "File: ..., Line: n, Column: n".
                var frames = Utils.GetStackTrace(e);
                Assert.Single(frames);
                Assert.Matches(@"^File: .*UtilsTests\.cs, Line: \d+, Column: \d+$", frames[0]);
            }
        }

        [Fact]
        public void GetSSIDTakesTheEightCharactersAfterSubsys()
        {
            // "subsys_" is found in lower case, and the next eight characters are taken, stopping
            // before "&REV_1003". A null ID gives null.
            Assert.Equal("AAAABBBB", Utils.GetSSID(@"HDAUDIO\FUNC_01&VEN_10EC&DEV_0287&subsys_AAAABBBB&REV_1003"));
            Assert.Null(Utils.GetSSID(null!));
        }

        [Fact]
        public void GetHWIDFromListReturnsEmptyForNoPatternsBeforeAskingWmi()
        {
            using var dir = new TestDirectory();
            // Null, an empty array and blank-only patterns all return empty before any WMI query
            // is made.
            Assert.Empty(Utils.GetHWIDFromList(null!));
            Assert.Empty(Utils.GetHWIDFromList(new string[0]));
            Assert.Empty(Utils.GetHWIDFromList(new[] { " ", "" }));
        }

        [Fact]
        public void EnumDriversParsesPnputilOutput()
        {
            using var dir = new TestDirectory();
            // Builds one pnputil record, with each label padded to a column; records are separated
            // by blank lines.
            string Block(string published, string original) =>
                $"Published Name:     {published}\nOriginal Name:      {original}\nProvider Name:      DORVETRO\n" +
                "Class Name:         Audio Processing Objects (APOs)\nClass GUID:         {5989fce8-9cd0-467d-8a6a-5419e31529d4}\n" +
                "Driver Version:     01/02/2024 1.2.3.4\nSigner Name:        Microsoft Windows Hardware Compatibility Publisher\n";
            // oem12 and oem13 share one original name in different case, and oem14 has a different
            // original.
            dir.Write("pnputil.txt", "Microsoft PnP Utility\n\n" + Block("oem12.inf", "thxusbapo.inf") + "\n" +
                Block("oem13.inf", "THXUSBAPO.INF") + "\n" + Block("oem14.inf", "thxhdaudio.inf") + "\n");
            string script = dir.Write("bin/pnputil.exe", $"#!/bin/sh\ncat '{dir.Root}/pnputil.txt'\n");
            File.SetUnixFileMode(script, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
            dir.SetVariable("PATH", Path.GetDirectoryName(script) + ":" + Environment.GetEnvironmentVariable("PATH"));

            var drivers = Utils.EnumDrivers()!;

            Assert.Equal(new[] { "oem12.inf", "oem13.inf", "oem14.inf" }, drivers.Select(d => d.PublishedName));
            var first = drivers[0];
            Assert.Equal("thxusbapo.inf", first.OriginalName);
            Assert.Equal("DORVETRO", first.ProviderName);
            Assert.Equal("Audio Processing Objects (APOs)", first.ClassName);
            Assert.Equal("{5989fce8-9cd0-467d-8a6a-5419e31529d4}", first.ClassGuid);
            Assert.Equal("01/02/2024 1.2.3.4", first.DriverVersion);
            Assert.Equal("Microsoft Windows Hardware Compatibility Publisher", first.SignerName);

            // The count of 2 shows that original names are compared without regard to case.
            // HasMulti needs more than one, HasTHXUSBInstall is false with only oem14, and
            // HasDORVETROSystemInstall is true only once oem14 is included.
            Assert.Equal(2, Utils.THXUSBInstallCount(drivers));
            Assert.True(Utils.HasMultiTHXUSBInstall(drivers));
            Assert.False(Utils.HasMultiTHXUSBInstall(drivers.Take(1).ToList()));
            Assert.True(Utils.HasTHXUSBInstall(drivers));
            Assert.False(Utils.HasTHXUSBInstall(drivers.Skip(2).ToList()));
            Assert.True(Utils.HasDORVETROSystemInstall(drivers));
            Assert.False(Utils.HasDORVETROSystemInstall(drivers.Take(2).ToList()));
        }

        [Fact]
        public void GetExtensionInfFindsTheExtensionInfInAFolderTree()
        {
            using var dir = new TestDirectory();
            dir.Write("pkg/base.inf", "[Version]\nClass=MEDIA\n");
            // An INF of another class gives null. An INF in a subfolder whose Class is Extension,
            // with spaces around '=', is found and returned with its full path.
            Assert.Null(Utils.GetExtensionInf(Path.Combine(dir.Root, "pkg")));

            string extension = dir.Write("pkg/ext/thxext.inf", "[Version]\nClass = Extension\nClassGuid={e2f84ce7-8efa-411c-aa69-97454ca4cb57}\n");
            Assert.Equal(extension, Utils.GetExtensionInf(Path.Combine(dir.Root, "pkg")));
        }

        [Fact]
        public void GetProcessAndStopProcessFindAndEndAChildByName()
        {
            using var dir = new TestDirectory();
            // A unique name lets GetProcess match only this child.
            string name = "wusleep" + Guid.NewGuid().ToString("N").Substring(0, 6);
            string sleep = Path.Combine(dir.Root, name);
            File.Copy(File.Exists("/bin/sleep") ? "/bin/sleep" : "/usr/bin/sleep", sleep);
            File.SetUnixFileMode(sleep, UnixFileMode.UserRead | UnixFileMode.UserExecute);
            using var child = Process.Start(sleep, "60");

            var found = Utils.GetProcess(name)!;
            Assert.Equal(new[] { child.Id }, found.Select(p => p.Id));

            Utils.StopProcess(name);
            // StopProcess ends the child within 10 seconds. Afterwards GetProcess returns an empty
            // list, not null.
            Assert.True(child.WaitForExit(10000));
            Assert.Empty(Utils.GetProcess(name)!);
        }

        [Fact]
        public void ExpandArchiveReplacesSameNamedFilesAndFolders()
        {
            using var dir = new TestDirectory();
            string zip = Path.Combine(dir.Root, "update.zip");
            using (var archive = ZipFile.Open(zip, ZipArchiveMode.Create))
            {
                using (var writer = new StreamWriter(archive.CreateEntry("a.txt").Open())) writer.Write("new");
                using (var writer = new StreamWriter(archive.CreateEntry("d/sub/b.txt").Open())) writer.Write("b");
            }
            // a.txt is replaced. Folder d is replaced as a whole, so old.txt goes. keep.txt is
            // left alone because the archive lacks it, and the extractTemp staging folder is
            // removed.
            dir.Write("dest/a.txt", "old");
            dir.Write("dest/d/old.txt", "old");
            dir.Write("dest/keep.txt", "keep");
            string dest = Path.Combine(dir.Root, "dest");

            Utils.ExpandArchive(zip, dest);

            Assert.Equal("new", File.ReadAllText(Path.Combine(dest, "a.txt")));
            Assert.Equal("b", File.ReadAllText(Path.Combine(dest, "d", "sub", "b.txt")));
            Assert.False(File.Exists(Path.Combine(dest, "d", "old.txt")));
            Assert.True(File.Exists(Path.Combine(dest, "keep.txt")));
            Assert.False(Directory.Exists(Path.Combine(dest, "extractTemp")));

            // CopyDirectory overwrites by default and refuses a clash when told not to.
            dir.Write("src/a.txt", "copied");
            Utils.CopyDirectory(Path.Combine(dir.Root, "src"), dest);
            Assert.Equal("copied", File.ReadAllText(Path.Combine(dest, "a.txt")));
            // With overwrite false, the existing a.txt makes the copy throw IOException.
            Assert.Throws<IOException>(() => Utils.CopyDirectory(Path.Combine(dir.Root, "src"), dest, overwrite: false));
        }
    }
}
