/*
 * Checks Utils' device and INF queries against a machine described by files. Machine() points
 * DORVETRO_DEVICES at a JSON device tree and writes published INFs, plus their driver-store
 * originals, where Utils reads them. The tree is built so that oem13.inf is used by children of
 * both headsets, which forces the safe/unsafe split in SafeUninstall. Headset B and its child are
 * marked not present for the phantom and Present checks. Each test disposes its TestDirectory,
 * which restores variables and clears Utils.MediaDevices, so each test reloads its own device
 * list.
 */
using System.IO;
using System.Linq;
using WinUtils;
using Xunit;

namespace WinUtils.Tests
{
    /// <summary>
    /// Utils' device and INF jobs on a device file and INF folders made in a temporary working
    /// directory: two DORVETRO headsets that share one child driver, and one Realtek device.
    /// </summary>
    [Collection("Machine")]
    public class DeviceTests
    {
        /// <summary>
        /// The instance IDs from the JSON below, kept as constants so that asserts name a device
        /// instead of repeating escaped strings.
        /// </summary>
        private const string HeadsetA = @"USB\VID_1532&PID_0527\1";
        private const string HeadsetB = @"USB\VID_1532&PID_0600\2";
        private const string Realtek = @"HDAUDIO\FUNC_01&VEN_10EC&DEV_0287&SUBSYS_AAAABBBB\3";
        /// <summary>
        /// These are the children: the APO belongs to Headset A only, while two instances of the
        /// shared component sit under Headset A and Headset B.
        /// </summary>
        private const string ApoA = @"SWD\DRIVERENUM\DORVETRO_APO&1";
        private const string SharedA = @"SWD\DRIVERENUM\DORVETRO_SHARED&1";
        private const string SharedB = @"SWD\DRIVERENUM\DORVETRO_SHARED&2";

        /// <summary>
        /// In this raw literal a doubled backslash is JSON's escape for one, so the first entry's
        /// InstanceID decodes to HeadsetA. Headset A's own driver is Microsoft's; its DORVETRO
        /// parts come from the extension oem14.inf and its children. Headset B has a DORVETRO
        /// driver of its own and "IsPresent": false. The HDAUDIO device has only a same-provider
        /// extension. Entries without IsPresent are expected to read as present.
        /// </summary>
        private const string Devices = """
            [
              { "Class": "Media", "InstanceID": "USB\\VID_1532&PID_0527\\1", "HardwareIds": ["USB\\VID_1532&PID_0527"],
                "FriendlyName": "Headset A", "Manufacturer": "(Generic USB Audio)", "DriverProvider": "Microsoft", "DriverInfPath": "wdma_usb.inf",
                "ExtensionInfs": [ { "Provider": "DORVETRO", "InfPath": "oem14.inf", "OriginalName": "thxext.inf", "HardwareId": "USB\\VID_1532&PID_0527&EXT" } ],
                "Children": [
                  { "Class": "AudioProcessingObject", "InstanceID": "SWD\\DRIVERENUM\\DORVETRO_APO&1", "HardwareIds": ["SWC\\DORVETRO_APO"],
                    "FriendlyName": "APO A", "DriverProvider": "DORVETRO", "DriverInfPath": "oem12.inf", "Version": "1.2.3.4" },
                  { "Class": "SoftwareComponent", "InstanceID": "SWD\\DRIVERENUM\\DORVETRO_SHARED&1", "HardwareIds": ["SWC\\DORVETRO_SHARED"],
                    "FriendlyName": "Shared A", "DriverProvider": "DORVETRO", "DriverInfPath": "oem13.inf", "Version": "1.2.3.4" } ] },
              { "Class": "Media", "InstanceID": "USB\\VID_1532&PID_0600\\2", "HardwareIds": ["USB\\VID_1532&PID_0600"],
                "FriendlyName": "Headset B", "DriverProvider": "DORVETRO", "DriverInfPath": "oem15.inf", "IsPresent": false,
                "Children": [
                  { "Class": "SoftwareComponent", "InstanceID": "SWD\\DRIVERENUM\\DORVETRO_SHARED&2", "HardwareIds": ["SWC\\DORVETRO_SHARED"],
                    "FriendlyName": "Shared B", "DriverProvider": "DORVETRO", "DriverInfPath": "oem13.inf", "Version": "1.2.3.4", "IsPresent": false } ] },
              { "Class": "Media", "InstanceID": "HDAUDIO\\FUNC_01&VEN_10EC&DEV_0287&SUBSYS_AAAABBBB\\3", "HardwareIds": ["HDAUDIO\\FUNC_01&VEN_10EC&DEV_0287&SUBSYS_AAAABBBB"],
                "FriendlyName": "Realtek Audio", "DriverProvider": "Realtek", "DriverInfPath": "oem30.inf",
                "ExtensionInfs": [ { "Provider": "Realtek", "InfPath": "oem31.inf" } ] }
            ]
            """;

        private static string Inf(string hardwareId, string driverVer) =>
            $"[Version]\nSignature=\"$WINDOWS NT$\"\nProvider=%Mfg%\nDriverVer={driverVer}\n\n[Manufacturer]\n%Mfg%=Models,NTamd64\n\n" +
            $"[Models.NTamd64]\n%Dev% = Install, {hardwareId} ; the device\n\n[Strings]\nMfg=\"DORVETRO\"\n";

        /// <summary>
        /// Writes the device file and each published INF into INF (Path.Combine of the Windows
        /// folder) and \INF (the Windows folder + "\INF"), with its original in the driver store.
        /// </summary>
        private static TestDirectory Machine()
        {
            var dir = new TestDirectory();
            dir.SetVariable("DORVETRO_DEVICES", dir.Write("devices.json", Devices));
            // Each tuple is the published name, the driver-store original name and the INF text.
            // oem12 and oem13 share one DriverVer, and oem14 and oem15 share another.
            var published = new (string Published, string Original, string Text)[]
            {
                ("oem12.inf", "thxapo.inf", Inf(@"SWC\DORVETRO_APO", "01/02/2024,1.2.3.4")),
                ("oem13.inf", "thxshared.inf", Inf(@"SWC\DORVETRO_SHARED", "01/02/2024,1.2.3.4")),
                ("oem14.inf", "thxext.inf", Inf(@"USB\VID_1532&PID_0527&EXT", "05/06/2024,2.0.0.0")),
                ("oem15.inf", "thxusbapo.inf", Inf(@"USB\VID_1532", "05/06/2024,2.0.0.0")),
            };
            foreach (var (name, original, text) in published)
            {
                // Path.Combine puts the file under Root/INF.
                dir.Write(Path.Combine("INF", name), text);
                // The relative path starts with a literal backslash, which is an ordinary
                // file-name character here, so this creates a folder named "\INF" in Root. With
                // both copies written, a lookup finds the file whichever way it builds the INF
                // folder path.
                dir.Write("\\INF/" + name, text);
                // The original sits in a per-package folder named <original>_amd64_0, which is the
                // copy that GetOriginalInf is expected to resolve.
                dir.Write($"DriverStore/FileRepository/{original}_amd64_0/{original}", text);
            }
            // oem20.inf matches the same hardware ID as oem12.inf but has no original, and the
            // GetDeviceInfoByInf test expects it to be absent from the output.
            dir.Write("\\INF/oem20.inf", Inf(@"SWC\DORVETRO_APO", "01/02/2024,1.2.3.4") + "; not in the driver store\n");
            return dir;
        }

        [Fact]
        public void GetDORVETRODevicesListsMediaDevicesWithADORVETRODriver()
        {
            using var dir = Machine();
            // Headset A is listed although its own driver is Microsoft's, and Headset B is listed
            // although it is not present. The HDAUDIO device is left out. The order follows the
            // JSON.
            Assert.Equal(new[] { HeadsetA, HeadsetB }, Utils.GetDORVETRODevices());

            // Removing the variable makes the call return an empty list rather than throw.
            dir.SetVariable("DORVETRO_DEVICES", null);
            Assert.Empty(Utils.GetDORVETRODevices());
        }

        [Fact]
        public void DeviceLookupsFindTopLevelDevicesAndTheirChildren()
        {
            using var dir = Machine();
            // A fragment of the ID is enough to match; an unknown fragment gives null.
            Assert.Equal(HeadsetB, Utils.GetMediaDevice("PID_0600")!.InstanceID);
            Assert.Null(Utils.GetMediaDevice("PID_9999"));

            Assert.Equal(HeadsetA, Utils.GetDeviceFromHardwareId(@"USB\VID_1532&PID_0527")!.InstanceID);
            // The second argument selects a child of the matched device by its hardware ID; an
            // unknown child gives null even though the parent exists.
            Assert.Equal(ApoA, Utils.GetDeviceFromHardwareId(@"USB\VID_1532&PID_0527", @"SWC\DORVETRO_APO")!.InstanceID);
            Assert.Null(Utils.GetDeviceFromHardwareId(@"USB\VID_1532&PID_0527", @"SWC\NONE"));

            Assert.Equal("Headset A", Utils.GetDeviceFromInstanceId(HeadsetA)!.FriendlyName);
            var child = Utils.GetDeviceFromInstanceId(SharedA)!;
            // Children link back to their Parent, and EnumeratorName is the first segment of the
            // instance ID: "SWD" from SWD\DRIVERENUM\....
            Assert.Equal(HeadsetA, child.Parent!.InstanceID);
            Assert.Equal("SWD", child.EnumeratorName);

            // With a child ID the child's DriverInfPath is returned. Without one, the device's own
            // INF is returned, wdma_usb.inf, not its extension.
            Assert.Equal("oem12.inf", Utils.GetPublishedInf(@"USB\VID_1532&PID_0527", @"SWC\DORVETRO_APO"));
            Assert.Equal("wdma_usb.inf", Utils.GetPublishedInf(@"USB\VID_1532&PID_0527"));
        }

        [Fact]
        public void PublishedInfsMapToTheirDriverStoreOriginals()
        {
            using var dir = Machine();
            // The result is a path into the driver store, so only its file name is compared; an
            // unpublished name gives null.
            Assert.Equal("thxapo.inf", Path.GetFileName(Utils.GetOriginalInf("oem12.inf")));
            Assert.Null(Utils.GetOriginalInf("oem99.inf"));

            // Returns one row per device whose DriverInfPath is the given INF, from either
            // headset, in JSON order.
            var rows = Utils.GetDevicesFromInf("oem13.inf");
            Assert.Equal(new[] { SharedA, SharedB }, rows.Select(r => r.InstanceId));
            // The expected original is upper-cased apart from the extension, unlike the on-disk
            // thxshared.inf.
            Assert.All(rows, r => Assert.Equal("THXSHARED.inf", r.OriginalInf));
            // Shared B carries "IsPresent": false, and Shared A has no such key, so it reads as
            // present.
            Assert.Equal(new[] { true, false }, rows.Select(r => r.Present));
            Assert.Equal("1.2.3.4", rows[0].DriverVersion);
        }

        [Fact]
        public void SafeUninstallSeparatesSharedChildDrivers()
        {
            using var dir = Machine();
            var result = Utils.SafeUninstall(HeadsetA)!;

            // oem12 (used only under Headset A) and oem14 (its extension) are safe. Microsoft's
            // wdma_usb.inf is not listed. oem13 is held back because Headset B's child also uses
            // it.
            Assert.Equal(new[] { "oem12.inf", "oem14.inf" }, result.SafeToRemove!.Drivers!.Keys);
            Assert.Equal("thxapo.inf", result.SafeToRemove.Drivers["oem12.inf"]);
            Assert.Equal("thxext.inf", result.SafeToRemove.Drivers["oem14.inf"]);
            // All of Headset A's devices are listed, including Shared A, although Shared A's
            // driver stays installed.
            Assert.Equal(new[] { HeadsetA, ApoA, SharedA }, result.SafeToRemove.Devices);
            var unsafeDriver = Assert.Single(result.UnsafeToRemove!);
            Assert.Equal("oem13.inf", unsafeDriver.Driver);
            Assert.Equal("thxshared.inf", unsafeDriver.OriginalName);
            // The blocking device is reported as the top-level Headset B, not its child Shared B.
            Assert.Equal(new[] { HeadsetB }, unsafeDriver.Devices);

            // Headset B's own DORVETRO driver is safe; its shared child is not.
            var other = Utils.SafeUninstall(HeadsetB)!;
            // Headset B's own driver is safe even though the device is not present.
            Assert.Equal("thxusbapo.inf", other.SafeToRemove!.Drivers!["oem15.inf"]);
            Assert.Equal(new[] { HeadsetA }, Assert.Single(other.UnsafeToRemove!).Devices);

            // An unknown instance and a device without a DORVETRO driver both give null.
            Assert.Null(Utils.SafeUninstall(@"USB\UNKNOWN\1"));
            Assert.Null(Utils.SafeUninstall(Realtek));

            // Two children of one device that use one published INF list that INF once.
            dir.SetVariable("DORVETRO_DEVICES", dir.Write("twins.json", """
                [ { "Class": "Media", "InstanceID": "USB\\VID_1532&PID_0700\\4", "DriverProvider": "Microsoft", "Children": [
                    { "InstanceID": "SWD\\DORVETRO_APO&4", "HardwareIds": ["SWC\\DORVETRO_APO"], "DriverProvider": "DORVETRO", "DriverInfPath": "oem12.inf" },
                    { "InstanceID": "SWD\\DORVETRO_APO&5", "HardwareIds": ["SWC\\DORVETRO_APO"], "DriverProvider": "DORVETRO", "DriverInfPath": "oem12.inf" },
                    { "InstanceID": "SWD\\DORVETRO_SHARED&4", "HardwareIds": ["SWC\\DORVETRO_SHARED"], "DriverProvider": "DORVETRO", "DriverInfPath": "oem13.inf" },
                    { "InstanceID": "SWD\\DORVETRO_SHARED&5", "HardwareIds": ["SWC\\DORVETRO_SHARED"], "DriverProvider": "DORVETRO", "DriverInfPath": "oem13.inf" } ] },
                  { "Class": "Media", "InstanceID": "USB\\VID_1532&PID_0800\\5", "DriverProvider": "Microsoft", "Children": [
                    { "InstanceID": "SWD\\DORVETRO_SHARED&6", "HardwareIds": ["SWC\\DORVETRO_SHARED"], "DriverProvider": "DORVETRO", "DriverInfPath": "oem13.inf" } ] } ]
                """));
            // Under PID_0700 two children use oem12 and two use oem13. oem12 is listed once, and
            // oem13 is unsafe because PID_0800's child uses it. Devices counts 5: the parent and
            // its four children.
            var twins = Utils.SafeUninstall(@"USB\VID_1532&PID_0700\4")!;
            Assert.Equal(new[] { "oem12.inf" }, twins.SafeToRemove!.Drivers!.Keys);
            Assert.Equal(5, twins.SafeToRemove.Devices!.Count);
            Assert.Equal(new[] { @"USB\VID_1532&PID_0800\5" }, Assert.Single(twins.UnsafeToRemove!).Devices);
        }

        [Fact]
        public void ShowPhantomDevicesPrintsEachClassWithItsProblemState()
        {
            using var dir = Machine();
            // The method group is run with Console.Out redirected, so only what it prints is
            // captured.
            string output = dir.CaptureConsole(Utils.ShowPhantomDevices);

            // Splitting on the three headers gives 4 parts: whatever precedes the first header,
            // then the media, APO and software-component sections in that order.
            string[] parts = output.Split(new[] { "dorvetro_devices:", "dorvetro_apo_devices:", "dorvetro_sw_devices:" }, System.StringSplitOptions.None);
            Assert.Equal(4, parts.Length);
            // Each entry prints the quoted name, provider and INF, the instance ID, the hardware
            // IDs (each followed by a space) and the problem state on tab-indented lines.
            Assert.Contains("Name:'Headset A'\n\tProvider: Microsoft Inf:wdma_usb.inf\n\t" + HeadsetA + " \n\tUSB\\VID_1532&PID_0527 \n\tProblemCode: CM_PROB_NONE Present: True", parts[1]);
            Assert.Contains("Name:'APO A'", parts[2]);
            Assert.Contains("Name:'Shared A'", parts[3]);
            // The absent Shared B is printed as CM_PROB_PHANTOM with Present False.
            Assert.Contains("ProblemCode: CM_PROB_PHANTOM Present: False", parts[3]);
            Assert.DoesNotContain("Realtek", output);
        }

        [Fact]
        public void EnumDORVETRODevicesListsTheDriverAndTheDORVETROChildren()
        {
            using var dir = Machine();
            // The extension's hardware ID comes first, with oem14. The DORVETRO children follow,
            // and the first row carries the parent's FriendlyName. Every row's DeviceID is the
            // search text.
            var withExtension = Utils.EnumDORVETRODevices("PID_0527");
            Assert.Equal(new[] { @"USB\VID_1532&PID_0527&EXT", ApoA, SharedA }, withExtension.Select(d => d.InstanceID));
            Assert.Equal(new[] { "oem14.inf", "oem12.inf", "oem13.inf" }, withExtension.Select(d => d.PublishedName));
            Assert.Equal(new[] { "thxext.inf", "thxapo.inf", "thxshared.inf" }, withExtension.Select(d => d.OriginalName));
            Assert.Equal("Headset A", withExtension[0].Name);
            Assert.All(withExtension, d => Assert.Equal("PID_0527", d.DeviceID));

            // Without a DORVETRO extension, the device's own instance and driver come first, then
            // its DORVETRO child. Shared B is listed although it is absent.
            var withoutExtension = Utils.EnumDORVETRODevices("PID_0600");
            Assert.Equal(new[] { HeadsetB, SharedB }, withoutExtension.Select(d => d.InstanceID));
            Assert.Equal(new[] { "thxusbapo.inf", "thxshared.inf" }, withoutExtension.Select(d => d.OriginalName));

            // Extensions from another provider leave the device's own driver listed.
            Assert.Equal(new[] { "oem30.inf" }, Utils.EnumDORVETRODevices("VEN_10EC").Select(d => d.PublishedName));

            // Empty search text matches nothing rather than every device.
            Assert.Empty(Utils.EnumDORVETRODevices(""));
            Assert.Empty(Utils.EnumDORVETRODevices("PID_9999"));
        }

        [Fact]
        public async System.Threading.Tasks.Task GetDevicesFromInfViaPSReadsPowerShellsJsonWhileItWritesErrors()
        {
            // Only the INF exists here. OriginalInf and DriverVersion are absent from the script's
            // JSON, so the asserts below show they are taken from this file.
            using var dir = new TestDirectory();
            dir.Write("INF/oem12.inf", "[Version]\nProvider=DORVETRO\nCatalogFile=thxapo.cat\nDriverVer=01/02/2024,1.2.3.4\n");
            // Answers the path check, then writes more to stderr than a pipe holds before its JSON.
            string script = dir.Write("bin/powershell.exe", "#!/bin/sh\ncase \"$*\" in *Get-Command*) echo \"pwshPath:$0\"; exit 0;; esac\n" +
                "head -c 200000 /dev/zero | tr '\\0' e >&2\nprintf '%s' '[{\"PublishedInf\":\"oem12.inf\",\"InstanceId\":\"APO\",\"Present\":true}]'\n");
            // Marks the script executable so that the process start can run it through its #!
            // line.
            File.SetUnixFileMode(script, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
            // Prepends the script's folder so it is found before any other powershell.exe on PATH.
            dir.SetVariable("PATH", Path.GetDirectoryName(script) + ":" + System.Environment.GetEnvironmentVariable("PATH"));

            // The script writes 200000 bytes to stderr before any JSON. If stderr were not drained
            // while stdout is read, it would block on a full pipe. The 60-second WaitAsync turns
            // such a hang into a failure.
            var devices = await System.Threading.Tasks.Task.Run(() => Utils.GetDevicesFromInfViaPS("oem12.inf")).WaitAsync(System.TimeSpan.FromSeconds(60));
            var device = Assert.Single(devices);
            Assert.Equal("thxapo.inf", device.OriginalInf);
            Assert.Equal("1.2.3.4", device.DriverVersion);
            // stderr lines reach the log with an "Error: " prefix.
            Assert.Contains(dir.Log, line => line.StartsWith("Error: eee"));
        }

        [Fact]
        public void GetDeviceInfoByInfPrintsTheMatchAndTheInfsWithItsDriverVer()
        {
            using var dir = Machine();
            // Only oem12 is the match. oem13 is listed as a child INF, being the other published
            // INF with DriverVer 01/02/2024,1.2.3.4. oem14 and oem15 carry a different DriverVer,
            // and oem20, which has no driver-store original, does not appear.
            string output = dir.CaptureConsole(() => Utils.GetDeviceInfoByInf(@"SWC\DORVETRO_APO"));
            Assert.Equal(@"Found matching Inf for SWC\DORVETRO_APO: oem12.inf (thxapo.inf)" + "\n\tChild INF: oem13.inf (thxshared.inf)\n", output);

            // With no match the whole output is a single line.
            Assert.Equal("No matching Inf found.\n", dir.CaptureConsole(() => Utils.GetDeviceInfoByInf(@"SWC\NONE")));
        }
    }
}
