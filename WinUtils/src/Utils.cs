/*
 * Static helpers for inspecting and changing audio drivers, devices, services, processes, appx
 * packages, shortcuts and file signatures on Windows. Device queries take three routes: the
 * DeviceClass/DeviceNode tree from the imported CM namespace, WMI Win32_PnPEntity queries, and a
 * PowerShell script whose JSON output is merged with INF headers read from the Windows INF folder.
 * Each method that reads DeviceClass lists first sets PropertyKey.Factory, either directly or
 * through a helper. External tools run through ExecProcess. Its default stdout handler captures a
 * pwshPath line, and its silent flag sits in a static field, so overlapping calls share both.
 * Every message passes through logWrite, which adds the static Action prefix and sends the text to
 * LogWrite or to the console.
 */
using System.Diagnostics;
using System.Linq;
using System.Collections.Generic;
using DORVETRO.CM;
using System;
using System.Management;
using System.ServiceProcess;
using IWshRuntimeLibrary;
using System.IO;
using DORVETRO.Inf;
using DORVETRO.PKEY;
using Windows.Management.Deployment;
using System.IO.Compression;
using DORVETRO;
using Windows.Foundation;
using System.Threading.Tasks;
using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;
using Microsoft.Win32;
using System.Text.RegularExpressions;
using Newtonsoft.Json;
using System.Globalization;

using static DORVETRO.Inf.Parser;


namespace WinUtils
{
    public class Utils
    {
        public delegate void LogWriteDelegate(string message, EventLogEntryType type = EventLogEntryType.Information);
        public delegate void DataReceivedDelegate(object sender, System.Diagnostics.DataReceivedEventArgs e);
        /// <summary>
        /// When set, this receives every logWrite message, already prefixed, together with its
        /// entry type. When null, messages go to the console and the type is dropped.
        /// </summary>
        public static LogWriteDelegate? LogWrite { get; set; }
        /// <summary>
        /// When non-null, this is prepended as "Action: " to each logged message.
        /// OutputDataReceived also inserts it a second time into its own pwshPath message.
        /// </summary>
        public static string? Action { get; set; }

        /// <summary>
        /// Filled on the first GetDevicesFromInf call and then reused for the life of the process.
        /// GetDevicesFromInf is the only reader; every other lookup reads DeviceClass.Media.Devices
        /// afresh.
        /// </summary>
        static public List<DORVETRO.CM.DeviceNode> MediaDevices = null;

        /// <summary>
        /// Example: with Action "Install", logWrite("done") gives "Install: done". The entry type
        /// reaches only the LogWrite delegate, because the console fallback prints the text alone.
        /// </summary>
        static private void logWrite(string message, EventLogEntryType type = EventLogEntryType.Information)
        {
            var msg = message;
            if (Action != null)
            {
                msg = Action + ": " + message;
            }
            if (LogWrite != null)
            {
                LogWrite(msg, type);
            } else
            {
                Console.WriteLine(msg);
            }
        }

        /// <summary>
        /// Runs a program with no window, streams each stdout and stderr line to a handler as it
        /// arrives, and blocks until the program exits, then returns the exit code. When no
        /// handlers are passed, the defaults log each line and watch for a pwshPath line. The
        /// silent flag is kept in a static field that the default handlers read, so it stays in
        /// effect after the call returns.
        /// </summary>
        static public int ExecProcess(string exePath, string exeArgs, string workingDir, 
                                      DataReceivedDelegate? outputDataFunction = null, 
                                      DataReceivedDelegate? errorDataFunction = null, 
                                      bool silent = false)
        {
            // Stored before the process starts, so the default handlers, which run on reader
            // threads, see this call's setting from the first line onward.
            _execProcessSilent = silent;
            if (!silent)
            {
                logWrite($"ExecProcess exePath:{exePath} exeArgs:{exeArgs} workingDir:{workingDir}");
            }
            if (outputDataFunction == null)
            {
                outputDataFunction = OutputDataReceived;
            }
            if (errorDataFunction == null)
            {
                errorDataFunction = ErrorDataReceived;
            }
            using (var process = new Process())
            {
                // Redirecting the streams needs UseShellExecute false. CreateNoWindow keeps a
                // console child from opening its own window.
                process.StartInfo.UseShellExecute = false;
                process.StartInfo.FileName = exePath;
                process.StartInfo.CreateNoWindow = true;
                process.StartInfo.Arguments = exeArgs;
                process.StartInfo.WorkingDirectory = workingDir;
                process.StartInfo.RedirectStandardOutput = true;
                process.StartInfo.RedirectStandardError = true;
                process.EnableRaisingEvents = true;
                process.OutputDataReceived += new DataReceivedEventHandler(outputDataFunction);
                process.ErrorDataReceived += new DataReceivedEventHandler(errorDataFunction);
                process.Start();
                // The asynchronous line reads can only begin after Start. Each handler is called
                // once per line, and once more with null Data when its stream ends.
                process.BeginOutputReadLine();
                process.BeginErrorReadLine();
                // The parameterless WaitForExit also waits for the redirected streams to reach
                // their end. All handler calls have therefore finished before ExitCode is read and
                // the method returns.
                process.WaitForExit();
                if (!silent)
                {
                    logWrite($"ExecProcess exitCode:{process.ExitCode}");
                }
                return process.ExitCode;
            }
        }

        /// <summary>
        /// Set by OutputDataReceived from the "pwshPath:" line that the script in pwshPathValid
        /// prints. executePSCommand then launches the executable at this path.
        /// </summary>
        static private string? _pwshPath = null;
        /// <summary>
        /// Written by each ExecProcess call and read by the default handlers. A later call with a
        /// different flag changes logging for any process whose output is still arriving.
        /// </summary>
        static private bool _execProcessSilent = false;

        /// <summary>
        /// Default stdout handler: it logs the line unless silent and captures the PowerShell
        /// location. Example: "pwshPath:X\p.exe" sets _pwshPath to "X\p.exe". Replace removes every
        /// occurrence of the tag, not only the leading one.
        /// </summary>
        static public void OutputDataReceived(object sender, System.Diagnostics.DataReceivedEventArgs e)
        {
            // Also runs for the final null line at end of stream, which is logged as a bare
            // "stdout: ".
            if (!_execProcessSilent)
            {
                logWrite("stdout: " + e.Data);
            }
            if ((e.Data != null) && e.Data.StartsWith("pwshPath:"))
            {
                _pwshPath = e.Data.Replace("pwshPath:", "");
                if (!_execProcessSilent)
                {
                    logWrite($"{Action}: _pwshPath is '{_pwshPath}'");
                }
            }
        }

        /// <summary>
        /// Default stderr handler. It only logs, and with the same silent rule as stdout.
        /// </summary>
        static public void ErrorDataReceived(object sender, System.Diagnostics.DataReceivedEventArgs e)
        {
            if (!_execProcessSilent)
            {
                logWrite("stderr: " + e.Data);
            }
        }

        /// <summary>
        /// Builds one line per frame from the exception's stack trace, with file, line and column.
        /// A frame without debug symbols gives an empty file name and 0 for both numbers.
        /// </summary>
        static public List<string> GetStackTrace(Exception ex)
        {
            List<string> list = new List<string>();
            StackTrace st = new StackTrace(ex, true);
            StackFrame[]? frames = st.GetFrames();

            if (frames != null)
            {
                foreach (StackFrame frame in frames)
                {
                    string fileName = frame.GetFileName();
                    int lineNumber = frame.GetFileLineNumber();
                    int columnNumber = frame.GetFileColumnNumber();

                    list.Add($"File: {fileName}, Line: {lineNumber}, Column: {columnNumber}");
                }
            }
            return list;
        }

        /// <summary>
        /// Returns the instance IDs of Media-class devices that have DORVETRO as their own
        /// provider, a child's provider or an extension INF provider.
        /// </summary>
        static public List<string?> GetDORVETRODevices()
        {
            // The factory is assigned before DeviceClass.Media is read, and each device lookup in
            // this class repeats the same assignment.
            DORVETRO.CM.PropertyKey.Factory = DORVETRO.PKEY.PropertyKey.DORVETROFactory;

            // A Media device qualifies through any one of three routes: its own provider, a direct
            // child's provider, or an extension INF's provider. Each Contains test is
            // case-sensitive.
            var dorvetroDevices = DeviceClass.Media.Devices
                .Where(device => device.DriverProvider.Contains("DORVETRO") ||
                                 device.Children.Any(child => child.DriverProvider.Contains("DORVETRO")) ||
                                 device.ExtensionInfs.Any(inf => inf.Provider.Contains("DORVETRO")))
                .ToList();
            List<string?> devices = new List<string?>();

            // Instance IDs are collected in the order the filtered list holds the devices.
            dorvetroDevices.ForEach(device =>
            {
                devices.Add(device.InstanceID);
            });
            return devices;
        }

        /// <summary>
        /// Tests each hardware ID of each Media device for deviceId as a substring. No match gives
        /// null. SingleOrDefault throws when two devices match, so deviceId must be specific enough
        /// to pick out a single device.
        /// </summary>
        static public DORVETRO.CM.DeviceNode? GetMediaDevice(string deviceId)
        {
            DORVETRO.CM.PropertyKey.Factory = DORVETRO.PKEY.PropertyKey.DORVETROFactory;

            return DeviceClass.Media.Devices.SingleOrDefault(device =>
                    device.HardwareIds.Any(hardwareId => hardwareId.Contains(deviceId))
                );
        }

        static public DORVETRO.CM.DeviceNode? GetDeviceFromHardwareId(string hardwareId, string? childHardwareId = null)
        {
            DORVETRO.CM.PropertyKey.Factory = DORVETRO.PKEY.PropertyKey.DORVETROFactory;

            // Requires an exact hardware-ID match on a top-level Media device. More than one match
            // throws.
            var device = DeviceClass.Media.Devices.SingleOrDefault(device => device.HardwareIds.Contains(hardwareId));
            if ((device != null) && (childHardwareId != null))
            {
                // The result is replaced by the child, so a missing child gives null rather than
                // the parent. Two matching children throw.
                device = device.Children.SingleOrDefault(child => child.HardwareIds.Contains(childHardwareId));
            }
            return device;
        }

        static public DORVETRO.CM.DeviceNode? GetDeviceFromInstanceId(string instanceId)
        {
            DORVETRO.CM.PropertyKey.Factory = DORVETRO.PKEY.PropertyKey.DORVETROFactory;

            // Searches top-level Media devices first and then their direct children. Grandchildren
            // are never reached, and a duplicate at either level throws.
            var device = DeviceClass.Media.Devices.SingleOrDefault(device => device.InstanceID == instanceId);
            if (device == null)
            {
                // Reads DeviceClass.Media.Devices a second time instead of reusing the first
                // enumeration.
                device = DeviceClass.Media.Devices
                    .SelectMany(device => device.Children)
                    .SingleOrDefault(child => child.InstanceID == instanceId);
            }
            return device;
        }

        static public string? GetOriginalInf(string oemInf)
        {
            DORVETRO.CM.PropertyKey.Factory = DORVETRO.PKEY.PropertyKey.DORVETROFactory;

            string? infOriginal = null;

            try
            {
                // Resolves a published name in the Windows INF folder, such as an oem*.inf name,
                // through GetDriverStoreName. Any exception is logged and the method returns null.
                infOriginal = DORVETRO.Inf.Inf.GetDriverStoreName(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "INF", oemInf));
            }
            catch (Exception e)
            {
                logWrite($"Exception: GetOriginalInf({oemInf})\n{e}");
            }
            return infOriginal;
        }

        static public string? GetPublishedInf(string hardwareId, string? childHardwareId = null)
        {
            // Returns null when either the parent or the child lookup misses. A lookup that finds
            // more than one match throws instead.
            var device = GetDeviceFromHardwareId(hardwareId, childHardwareId);
            return device?.DriverInfPath;
        }

        /// <summary>
        /// Lists DORVETRO devices at any depth whose driver is the given published INF. The Media
        /// device list is cached in a static field on first use, so devices that arrive later are
        /// not seen until MediaDevices is reset to null.
        /// </summary>
        static public List<DeviceInfo> GetDevicesFromInf(string oemInf)
        {
            var deviceInfoList = new List<DeviceInfo>();

            DORVETRO.CM.PropertyKey.Factory = DORVETRO.PKEY.PropertyKey.DORVETROFactory;
            if (MediaDevices == null)
            {
                MediaDevices = DeviceClass.Media.Devices;
            }

            var matchingDevices = findMatchingDevices(MediaDevices, oemInf);
            foreach (var device in matchingDevices)
            {
                // Every matching device needs a store lookup here. Unlike GetOriginalInf, this
                // call has no try block, so an exception ends the whole listing.
                string? infOriginal = DORVETRO.Inf.Inf.GetDriverStoreName(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "INF", device.DriverInfPath));
                if (infOriginal != null)
                {
                    // The base name is uppercased and the extension kept as it is. For example,
                    // "abc.inf" becomes "ABC.inf".
                    infOriginal = Path.GetFileNameWithoutExtension(infOriginal).ToUpper() + Path.GetExtension(infOriginal);
                }
                // DriverDate is not filled on this route, so it stays at DateTime.MinValue.
                // PhantomDevice stays null.
                deviceInfoList.Add(new DeviceInfo
                {
                    PublishedInf = device.DriverInfPath,
                    OriginalInf = infOriginal,
                    InstanceId = device.InstanceID,
                    FriendlyName = device.FriendlyName,
                    DriverVersion = device.Version,
                    Present = device.IsPresent
                });

            }

            return deviceInfoList;
        }
        /// <summary>
        /// Recursive walk over the device tree. A node matches on the software-enumerator instance
        /// prefix or on a provider that starts with DORVETRO (any case), and its driver INF must
        /// equal oemInf exactly. Children are always searched, whether or not the parent matched.
        /// </summary>
        static List<DORVETRO.CM.DeviceNode> findMatchingDevices(IEnumerable<DORVETRO.CM.DeviceNode> devices, string oemInf)
        {
            var matchingDevices = new List<DORVETRO.CM.DeviceNode>();

            foreach (var device in devices)
            {
                // The instance-ID Contains test is case-sensitive, while the provider test ignores
                // case. The INF comparison is exact, so "oem12.inf" does not match "OEM12.INF".
                if ((device.InstanceID.Contains("SWD\\DRIVERENUM\\DORVETRO") || device.DriverProvider.StartsWith("DORVETRO",StringComparison.OrdinalIgnoreCase)) &&
                        device.DriverInfPath == oemInf)
                {
                    matchingDevices.Add(device);
                }

                // Depth-first: a matching parent is added before any matching descendants.
                if (device.Children != null && device.Children.Any())
                {
                    matchingDevices.AddRange(findMatchingDevices(device.Children, oemInf));
                }
            }

            return matchingDevices;
        }

        /// <summary>
        /// WMI chooses candidates by instance-ID pattern or manufacturer, and the CM tree then
        /// confirms each candidate's driver INF. OriginalInf, DriverVersion and DriverDate stay
        /// unset on this route.
        /// </summary>
        static public List<DeviceInfo> GetDevicesFromInfViaWMI(string oemInf)
        {
            var deviceInfoList = new List<DeviceInfo>();

            // Define the WMI query
            var searchString = @"SELECT * FROM Win32_PnPEntity WHERE DeviceID LIKE '%SWD\\\\DRIVERENUM\\\\%DORVETRO%' OR Manufacturer = '(Generic USB Audio)' OR Manufacturer LIKE 'DORVETRO%'";

            // Create a ManagementObjectSearcher to execute the query
            var searcher = new ManagementObjectSearcher(searchString);

            // Execute the query and get the results
            foreach (ManagementObject device in searcher.Get())
            {
                // The WMI DeviceID is the PnP instance ID, which is why it can be passed to
                // GetDeviceFromInstanceId below.
                string instanceId = (string)device["DeviceID"];

                // Retrieve the published INF using the provided GetDeviceFromInstanceId function
                var deviceNode = GetDeviceFromInstanceId(instanceId);
                // A missing node gives null here, and null equals oemInf only when oemInf is
                // itself null. Nodes deeper than a Media child are not found, so they drop out.
                if (deviceNode?.DriverInfPath == oemInf)
                {
                    string name = (string)device["Name"];
                    bool present = (bool)device["Present"];

                    deviceInfoList.Add(new DeviceInfo
                    {
                        PublishedInf = oemInf,
                        InstanceId = instanceId,
                        FriendlyName = name,
                        Present = present
                    });
                }
            }

            return deviceInfoList;
        }

        /// <summary>
        /// Lists every candidate through PowerShell and keeps those whose published INF equals
        /// oemInf exactly, with case mattering.
        /// </summary>
        static public List<DeviceInfo> GetDevicesFromInfViaPS(string oemInf)
        {
            var devicesAll = enumDevicesViaPS();
            return devicesAll.Where(x => x.PublishedInf == oemInf).ToList();
        }

        /// <summary>
        /// Runs a PowerShell script that returns candidate PnP devices as JSON, each with its
        /// published INF. OriginalInf, DriverVersion and DriverDate are then filled from the INF
        /// headers that getInfInfo reads. Deserialization into List&lt;DeviceInfo&gt; needs the
        /// output to be a JSON array.
        /// </summary>
        static private List<DeviceInfo> enumDevicesViaPS()
        {
            var deviceInfoList = new List<DeviceInfo>();

            // The first filter keeps phantom devices that match the instance pattern or the exact
            // manufacturer. The second keeps any device matching the instance pattern or the
            // manufacturer prefix. PhantomDevice tells the two apart. A single result is wrapped
            // in brackets because ConvertTo-Json renders one object as an object, not an array.
            // executePSCommand turns line breaks into spaces, so statements end in semicolons or
            // blocks. JSON names match DeviceInfo properties, and Data has no matching property.
            string psScript = @"$devices = @();
            $devices += Get-PnpDevice | Where-Object {
                (($_.InstanceId -like '*SWD\DRIVERENUM\*DORVETRO*' -or $_.Manufacturer -eq '(Generic USB Audio)') -and $_.Problem -eq 'CM_PROB_PHANTOM') -or
                (($_.InstanceId -like '*SWD\DRIVERENUM\*DORVETRO*' -or $_.Manufacturer -like 'DORVETRO*'))
            } | ForEach-Object {
                $device = $_;
                $infName = Get-PnpDeviceProperty -InstanceId $device.InstanceId -KeyName 'DEVPKEY_Device_DriverInfPath';
                [PSCustomObject]@{
                    PhantomDevice = ($_.Problem -eq 'CM_PROB_PHANTOM');
                    Data = $device;
                    PublishedInf = $infName.Data;
                    InstanceId = $device.InstanceId;
                    Present = $device.Present;
                    FriendlyName = $device.FriendlyName;
                }
            } | Sort-Object -Property FriendlyName,Class;
            if ($devices.Count -eq 1) {
                '[' + $($devices | ConvertTo-Json -Depth 10) + ']';
            }
            else {
                $devices | ConvertTo-Json -Depth 10;
            }";

            // Returns null when the PowerShell location check fails. The list then stays empty.
            var devicesString = executePSCommand(psScript);

            if (!string.IsNullOrEmpty(devicesString))
            {
                // Every INF file in the INF folder is read from disk on every call.
                var infList = getInfInfo();
                if (devicesString != null)
                {
                    deviceInfoList = JsonConvert.DeserializeObject<List<DeviceInfo>>(devicesString);
                    if (deviceInfoList != null)
                    {

                        foreach (var device in deviceInfoList)
                        {
                            if (device.PublishedInf != null)
                            {
                                // Matched by case-insensitive substring, because getInfInfo stores
                                // full paths while PowerShell supplies a bare name. For example,
                                // "oem5.inf" is found inside a path ending "\INF\oem5.inf". The
                                // first such file in directory order wins.
                                var foundDevice = infList.FirstOrDefault(x => (x.PublishedInf != null) && x.PublishedInf.ToLower().Contains(device.PublishedInf.ToLower()));
                                if (foundDevice != null)
                                {
                                    device.OriginalInf = foundDevice.OriginalInf;
                                    device.DriverVersion = foundDevice.DriverVer;
                                    device.DriverDate = foundDevice.DriverDate;
                                }
                                else
                                {
                                    // Without a header match, the published name also serves as
                                    // the original name and DriverDate is set to MinValue.
                                    // DriverVersion stays null.
                                    device.OriginalInf = device.PublishedInf;
                                    device.DriverDate = DateTime.MinValue;
                                }
                            }
                        }
                    }
                }
            }
            return deviceInfoList;
        }

        /// <summary>
        /// Asks powershell.exe, found through the search path, where its own executable lives. The
        /// script prints this as a pwshPath line, which the default stdout handler stores in
        /// _pwshPath. It exits 0 only when that path contains the lower-cased system folder. The
        /// run is silent, so nothing about it is logged.
        /// </summary>
        static private bool pwshPathValid()
        {
            string sysFolder = Environment.GetFolderPath(Environment.SpecialFolder.System).ToLower();

            string command = @"-NoProfile -ExecutionPolicy ByPass -Command & { $psPath = (Get-Command powershell).Definition; Write-Output ""pwshPath:$psPath""; if($psPath.ToLower().Contains('" + sysFolder + "')) { exit 0 } else { exit 1 } }";

            // Passing null handlers makes ExecProcess use the defaults. The pwshPath capture
            // depends on that.
            int exitCode = ExecProcess("powershell.exe", command, sysFolder, null, null, true);
            return exitCode == 0;
        }

        /// <summary>
        /// Runs a script through the executable that pwshPathValid located. It returns the full
        /// stdout, or null when the check fails or the command is null. Text on stderr is logged as
        /// an error but does not change the result.
        /// </summary>
        static private string? executePSCommand(string command)
        {
            string? output = null;
            
            // pwshPathValid must run first because it is what sets _pwshPath. The && keeps it
            // first even when command is null.
            if (pwshPathValid() && command != null) {
                // Each CRLF pair becomes a space so the script fits into one double-quoted
                // argument. A lone LF is left alone.
                var replacedCommand = "\"" + (command?.Replace("\r\n", " ") ?? "") + "\"";

                ProcessStartInfo psi = new ProcessStartInfo
                {
                    FileName = _pwshPath ?? "",
                    Arguments = $"-ExecutionPolicy Bypass -NoProfile -Command {replacedCommand}",
                    RedirectStandardOutput = true,
                    RedirectStandardError = true,
                    UseShellExecute = false,
                    CreateNoWindow = true
                };

                using (Process process = new Process { StartInfo = psi })
                {
                    process.Start();

                    // stderr is read while stdout is, so a child that fills the stderr pipe first
                    // does not block; both reads happen before WaitForExit.
                    var errorRead = process.StandardError.ReadToEndAsync();
                    output = process.StandardOutput.ReadToEnd();
                    string error = errorRead.Result;

                    process.WaitForExit();

                    if (!string.IsNullOrEmpty(error))
                    {
                        logWrite("Error: " + error, EventLogEntryType.Error);
                    }
                }
            }
            return output;
        }

        /// <summary>
        /// Scans every *.inf directly inside the Windows INF folder. A file is kept only when a
        /// Provider line is found (containing searchString, if one is given) and both a CatalogFile
        /// line and a DriverVer line come after it. PublishedInf holds the full path. Lines before
        /// the Provider line are never taken as CatalogFile or DriverVer.
        /// </summary>
        static private List<InfInfo> getInfInfo(string? searchString = null)
        {

            var infList = new List<InfInfo>();

            // Get the path to the Windows directory and navigate to the INF directory
            string windowsDirectory = Environment.GetFolderPath(Environment.SpecialFolder.Windows);
            string infDirectory = Path.Combine(windowsDirectory, "INF");
            string[] filePaths = Directory.GetFiles(infDirectory, "*.inf");

            if (filePaths.Length > 0)
            {
                // Iterate through each file
                foreach (var filePath in filePaths)
                {
                    var infInfo = new InfInfo();
                    infInfo.PublishedInf = filePath;
                    // Read all lines from the file
                    var lines = System.IO.File.ReadAllLines(filePath);
                    // Lines are trimmed once here. The StartsWith tests and the key lookup below
                    // rely on there being no leading spaces.
                    var trimmedLines = lines.Select(line => line.Trim()).ToArray();

                    bool foundProvider = false;
                    bool foundCatalog = false;
                    bool foundDriverVer = false;

                    foreach (var line in trimmedLines)
                    {
                        // Parse Provider
                        if (line.StartsWith("Provider", StringComparison.OrdinalIgnoreCase))
                        {
                            // A %token% provider is resolved through the line whose key matches
                            // the token, searched across the whole file, first match wins.
                            // Example: "Provider=%P%" with the line P = "A  B" gives Provider "A
                            // B", because double spaces are collapsed and quotes removed.
                            if (line.Contains("%"))
                            {
                                var key = line.Substring(line.IndexOf("%") + 1, line.LastIndexOf("%") - line.IndexOf("%") - 1);
                                var foundProviderEntry = trimmedLines.FirstOrDefault(line => Regex.IsMatch(line.Trim(), "^" + Regex.Escape(key) + @"\s*="));
                                // With searchString set, the resolved line must contain it,
                                // ignoring case. Otherwise the Provider line is skipped and later
                                // lines stay unparsed.
                                if ((foundProviderEntry != null) && ((searchString == null) || (foundProviderEntry.ToLower().Contains(searchString.ToLower()))))
                                {
                                    foundProvider = true;
                                    infInfo.Provider = foundProviderEntry.Split('=')[1].Replace("  ", " ").Replace("\"", "").Trim(); 
                                }
                            }
                            else if ((searchString == null) || (line.ToLower().Contains(searchString.ToLower())))
                            {
                                foundProvider = true;
                                // Split('=')[1] takes only the text between the first and second
                                // '=' characters.
                                var entry = line.Split('=')[1].Replace("  ", " ").Replace("\"", "").Trim();
                                infInfo.Provider = entry;
                            }
                        }

                        // Parse CatalogFile
                        if (foundProvider && line.StartsWith("CatalogFile", StringComparison.OrdinalIgnoreCase))
                        {
                            // Example: "CatalogFile = my driver.cat" gives CatalogFile "my
                            // driver.cat" and OriginalInf "mydriver.inf". Spaces are removed and
                            // ".cat" becomes ".inf", with case mattering. A later CatalogFile line
                            // overwrites an earlier one until all three flags are set.
                            foundCatalog = true;
                            infInfo.CatalogFile = line.Split('=')[1].Replace("  ", " ").Trim();
                            infInfo.OriginalInf = infInfo.CatalogFile.Replace(" ", "").Replace(".cat", ".inf").Trim();
                        }

                        // Parse DriverVer
                        if (foundProvider && line.StartsWith("DriverVer", StringComparison.OrdinalIgnoreCase))
                        {
                            // The value must be a date, a comma, then a version. The date is
                            // parsed with the invariant culture, which reads the month first, and
                            // the rest becomes DriverVer. A value with more or fewer commas leaves
                            // both unset, but the flag is already true.
                            foundDriverVer = true;
                            infInfo.DriverVerFull = line.Replace("  ", " ");
                            var parts = line.Split('=');
                            if (parts.Length == 2)
                            {
                                var versionParts = parts[1].Trim().Split(',');
                                if (versionParts.Length == 2)
                                {
                                    infInfo.DriverDate = DateTime.Parse(versionParts[0].Trim(), CultureInfo.InvariantCulture);
                                    infInfo.DriverVer = versionParts[1].Trim();
                                }
                            }

                        }

                        // Stops reading the file once all three entries are found, so later lines
                        // cannot overwrite them.
                        if (foundProvider && foundCatalog && foundDriverVer)
                        {
                            break; // Exit once all desired entries are found
                        }

                    }
                    // Files missing any one of the three entries are left out of the result
                    // entirely.
                    if (foundProvider && foundCatalog && foundDriverVer)
                    {
                        // Add the extracted data to the structure
                        infList.Add(infInfo);
                    }
                }
            }
            return infList;
        }

        /// <summary>
        /// Header fields for one INF in the INF folder, as gathered by getInfInfo. DriverVerFull
        /// keeps the whole DriverVer line with double spaces collapsed.
        /// </summary>
        public class InfInfo
        {
            public string? PublishedInf { get; set; }
            public string? OriginalInf { get; set; }
            public string? Provider { get; set; }
            public string? CatalogFile { get; set; }
            public string? DriverVerFull { get; set; }
            public string? DriverVer { get; set; }
            public DateTime DriverDate { get; set; }
        }

        /// <summary>
        /// A row shared by the CM, WMI and PowerShell device listings. enumDevicesViaPS
        /// deserializes JSON into it by property name, and PhantomDevice is set only on that route.
        /// </summary>
        public class DeviceInfo
        {
            public string? PublishedInf { get; set; }
            public string? OriginalInf { get; set; }
            public string? InstanceId { get; set; }
            public string? FriendlyName { get; set; }
            public string? DriverVersion { get; set; }
            public DateTime DriverDate { get; set; }
            public bool Present { get; set; }
            public bool? PhantomDevice { get; set; }
            /// <summary>
            /// One tab-separated label and value per line. The phantom line appears only when
            /// PhantomDevice has a value, and DriverDate is never printed.
            /// </summary>
            public override string ToString()
            {
                string? phantom = default;
                if (PhantomDevice != null) {
                    phantom = $"Phantom: \t{PhantomDevice}\n";
                }
                return $"PublishedInf: \t{PublishedInf}\nOriginalInf: \t{OriginalInf}\nInstanceId: \t{InstanceId}\nFriendlyName: \t{FriendlyName}\nDriverVersion: \t{DriverVersion}\nPresent: \t{Present}\n{phantom}";
            }
        }

        /// <summary>
        /// Result of SafeUninstall. Drivers maps published INF to original name. UnsafeToRemove
        /// lists child drivers that are also in use under other DORVETRO devices.
        /// </summary>
        public class SafeUninstallJson
        {
            public SafeUninstallItemsJson? SafeToRemove { get; set; }
            public List<UnSafeUninstallItemsJson>? UnsafeToRemove { get; set; }
        }

        public class SafeUninstallItemsJson
        {
            public Dictionary<string, string>? Drivers { get; set; }
            /// <summary>
            /// Instance IDs to remove: the device itself when its enumerator is USB, plus each
            /// child whose provider contains DORVETRO.
            /// </summary>
            public List<string>? Devices { get; set; }
        }

        public class UnSafeUninstallItemsJson
        {
            /// <summary>
            /// Published INF path of a child driver that another device's child shares.
            /// </summary>
            public string? Driver { get; set; }
            public string? OriginalName { get; set; }
            /// <summary>
            /// One parent instance ID for each matching child elsewhere, so a parent that has two
            /// matching children appears twice.
            /// </summary>
            public List<string>? Devices { get; set; }
        }

        /// <summary>
        /// The seven field labels of one pnputil /enum-drivers record, in the order EnumDrivers
        /// assigns them after each blank line. setEnumItem switches on the same strings.
        /// </summary>
        public static string[] enumPropertyNames = new string[7] { "Published Name", "Original Name", "Provider Name", "Class Name", "Class GUID", "Driver Version", "Signer Name" };

        /// <summary>
        /// Classifies DORVETRO drivers and devices under one device as safe or unsafe to remove.
        /// Returns null when the device is missing or has no DORVETRO children. A child driver
        /// counts as unsafe when any other DORVETRO device has a child sharing at least one
        /// hardware ID.
        /// </summary>
        public static SafeUninstallJson? SafeUninstall(string deviceInstanceId)
        {
            DORVETRO.CM.PropertyKey.Factory = DORVETRO.PKEY.PropertyKey.DORVETROFactory;

            var dorvetroDevices = DeviceClass.Media.Devices
                .Where(device => device.DriverProvider.Contains("DORVETRO") ||
                                 device.Children.Any(child => child.DriverProvider.Contains("DORVETRO")) ||
                                 device.ExtensionInfs.Any(inf => inf.Provider.Contains("DORVETRO")))
                .ToList();

            // Excluded by exact, case-sensitive instance-ID comparison, so the target's own
            // children never count as sharing.
            var otherDorvetroDevices = dorvetroDevices
                .Where(device => device.InstanceID.Equals(deviceInstanceId) == false).ToList();

            var node = DeviceNode.GetByInstanceId(deviceInstanceId);

            if (node == null)
            {
                logWrite($"The device with instance ID {deviceInstanceId} was not found.");
                return null;
            }

            // Only direct children are checked, using the same case-sensitive provider test as
            // above.
            bool dorvetroChildrenExist = node.Children.Any(child => child.DriverProvider.Contains("DORVETRO"));

            if (!dorvetroChildrenExist)
            {
                logWrite($"The device with instance ID {deviceInstanceId} does not have any DORVETRO children.");
                return null;
            }


            // driverCounts maps published INF to original name for drivers that may be removed.
            // childMatches maps each shared child INF to the other children using it.
            // missingDevices collects the nodes to remove.
            var driverCounts = new Dictionary<string, string>();
            var missingDevices = new List<DORVETRO.CM.DeviceNode>();
            var childMatches = new Dictionary<string, List<DORVETRO.CM.DeviceNode>>();

            // The device's own driver is listed only when its provider contains DORVETRO.
            // GetFileName removes the driver-store folder from the returned path.
            if (node.DriverProvider.Contains("DORVETRO"))
            {
                string infOriginal = DORVETRO.Inf.Inf.GetDriverStoreName(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "INF", node.DriverInfPath));

                if (infOriginal != null)
                {
                    infOriginal = System.IO.Path.GetFileName(infOriginal);
                    // Set by key, so two children, or a child and an extension, that share one
                    // published INF list it once. The same applies to childMatches below.
                    driverCounts[node.DriverInfPath] = infOriginal;
                }
            }
            // Only a USB-enumerated device is itself queued for removal, and Equals is
            // case-sensitive. For other enumerators, only the children are queued.
            if (node.EnumeratorName.Equals("USB"))
            {
                missingDevices.Add(node);
            }

            foreach (var child in node.Children)
            {
                if (child.DriverProvider.Contains("DORVETRO"))
                {
                    // Example: if this child has hardware IDs {A, B} and a child of another device
                    // has {B, C}, the intersection {B} marks it as shared. Its INF then goes to
                    // childMatches and stays out of the safe drivers.
                    var matchedDeviceNodes = otherDorvetroDevices
                          .SelectMany(device => device.Children)
                          .Where(other_child => child.HardwareIds.Intersect(other_child.HardwareIds).Any())
                          .ToList();

                    if (matchedDeviceNodes.Count > 0)
                    {
                        childMatches[child.DriverInfPath] = matchedDeviceNodes;
                    }
                    else
                    {
                        // An unshared child's original name comes from the same driver-store
                        // lookup used for the device's own driver.
                        string infOriginal = DORVETRO.Inf.Inf.GetDriverStoreName(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "INF", child.DriverInfPath));

                        if (infOriginal != null)
                        {
                            infOriginal = System.IO.Path.GetFileName(infOriginal);
                            driverCounts[child.DriverInfPath] = infOriginal;
                        }
                    }
                    // Each DORVETRO child is listed for device removal even when its driver is
                    // shared. Sharing only keeps the driver out of the safe list.
                    missingDevices.Add(child);
                }
            }

            // Extension INFs take OriginalName from the CM layer instead of GetDriverStoreName.
            // They are listed as safe without any sharing check.
            foreach (var ext in node.ExtensionInfs)
            {
                if (ext.Provider.Contains("DORVETRO"))
                {
                    driverCounts[ext.InfPath] = ext.OriginalName;
                }
            }

            return new SafeUninstallJson
            {
                SafeToRemove = new SafeUninstallItemsJson
                {
                    Drivers = driverCounts,
                    Devices = missingDevices.Select(device => device.InstanceID).ToList(),
                },
                UnsafeToRemove = childMatches.Select(kvp =>
                {
                    // The original name is looked up again for each shared driver. It is null when
                    // the store lookup returns null.
                    string? driverOriginal = DORVETRO.Inf.Inf.GetDriverStoreName(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "INF", kvp.Key));
                    if (driverOriginal != null)
                    {
                        driverOriginal = System.IO.Path.GetFileName(driverOriginal);
                    }
                    return new UnSafeUninstallItemsJson
                    {
                        Driver = kvp.Key,
                        OriginalName = driverOriginal,
                        Devices = kvp.Value.Select(device => device.Parent.InstanceID).ToList()
                    };
                }).ToList()
            };
        }

        /// <summary>
        /// Console dump of generic USB audio devices and of APO and software-component nodes whose
        /// instance ID contains DORVETRO.
        /// </summary>
        public static void ShowPhantomDevices()
        {
            DORVETRO.CM.PropertyKey.Factory = DORVETRO.PKEY.PropertyKey.DORVETROFactory;

            // Equality with the manufacturer string is exact and case-sensitive.
            var dorvetroDevices = DeviceClass.Media.Devices.Where(device => device.Manufacturer == "(Generic USB Audio)").ToList();
            Console.WriteLine("dorvetro_devices:");
            ShowDeviceInfo(dorvetroDevices);

            // Both of the lists below match "DORVETRO" inside the instance ID, case-sensitively.
            var dorvetroAPODevices = DeviceClass.AudioProcessingObject.Devices.Where(device => device.InstanceID.Contains("DORVETRO")).ToList();
            Console.WriteLine("dorvetro_apo_devices:");
            ShowDeviceInfo(dorvetroAPODevices);

            var dorvetroSWDevices = DeviceClass.SoftwareComponent.Devices.Where(device => device.InstanceID.Contains("DORVETRO")).ToList();
            Console.WriteLine("dorvetro_sw_devices:");
            ShowDeviceInfo(dorvetroSWDevices);
        }

        private static void ShowDeviceInfo(List<DORVETRO.CM.DeviceNode> devices)
        {
            foreach (var device in devices)
            {
                // Starts as the phantom label and changes to the none label only when ProblemCode
                // can be read and equals CM_PROB_NONE. Any other code, or an exception while
                // reading, prints the phantom label.
                string problemText = "CM_PROB_PHANTOM";
                try
                {
                    if (device.ProblemCode == (int)DORVETRO.CM.ProblemCode.CM_PROB_NONE)
                    {
                        problemText = "CM_PROB_NONE";
                    }

                }
                catch
                {
                }
                Console.WriteLine($"Name:'{device.FriendlyName}'\n\tProvider: {device.DriverProvider} Inf:{Path.GetFileName(device.DriverInfPath)}\n\t{device.InstanceID} \n\t{string.Join("\n\t", device.HardwareIds)} \n\tProblemCode: {problemText} Present: {device.IsPresent}");
            }
            Console.WriteLine("");
        }

        public static void GetDeviceInfoByInf(string deviceId)
        {
            // Parses every oem*.inf in the INF folder. It finds the first whose entry values
            // contain deviceId, then prints it with every other parsed INF whose version-section
            // DriverVer is equal, ignoring case.
            var infFiles = GetInfFiles();
            var infList = new List<DORVETRO.Inf.Inf>();

            infFiles.ForEach (infFile => {
                // Only KeyNotFoundException from Parse is swallowed and drops the file. Any other
                // exception propagates.
                Parser parser = new Parser(infFile, Parser.FileLocation.Windows_Inf);

                try
                {
                    DORVETRO.Inf.Inf inf = parser.Parse();
                    infList.Add(inf);
                }
                catch (KeyNotFoundException)
                {
                    // Filter out
                }

            });

            DORVETRO.Inf.Inf matchingInf = default;
            // The inner break leaves the section loop, and the null check then leaves the INF
            // loop, so the first match in file enumeration order wins.
            foreach (DORVETRO.Inf.Inf inf in infList)
            {
                foreach (DORVETRO.Inf.Section section in inf.Sections)
                {
                    if (section.Entries.Any(entry => entry.Value.Contains(deviceId)))
                    {
                        matchingInf = inf;
                        break;
                    }
                }
                if (matchingInf != null)
                {
                    break;
                }
            }

            if (matchingInf != null)
            {
                Console.WriteLine($"Found matching Inf for {deviceId}: {Path.GetFileName(matchingInf.PublishedName)} ({Path.GetFileName(matchingInf.OriginalName)})");

                // Filter out the parent
                var children = infList.Where(inf => inf != matchingInf).ToList();

                // If the matched INF has no DriverVer, this is null and no other INF passes, since
                // Equals with a null argument returns false.
                var parentDriverVer = GetDriverVerEntry(matchingInf);

                var childMatches = new List<DORVETRO.Inf.Inf>();

                foreach (var child in children)
                {
                    var childDriverVer = GetDriverVerEntry(child);
                    if (childDriverVer != null && childDriverVer.Equals(parentDriverVer,StringComparison.OrdinalIgnoreCase))
                    {
                        childMatches.Add(child);
                    }
                }

                // Output the filtered list
                foreach (var inf in childMatches)
                {
                    Console.WriteLine($"\tChild INF: {Path.GetFileName(inf.PublishedName)} ({Path.GetFileName(inf.OriginalName)})");
                }
            }
            else
            {
                Console.WriteLine("No matching Inf found.");
            }
        }

        static private string? GetDriverVerEntry(DORVETRO.Inf.Inf inf)
        {
            // Names are compared exactly as the parser returns them, with case mattering. More
            // than one version section, or more than one DriverVer entry in it, throws.
            var versionSection = inf.Sections.SingleOrDefault(x => x.Name == "version");
            return versionSection?.Entries.SingleOrDefault(x => x.Key == "DriverVer")?.Value;
        }

        static private List<string> GetInfFiles()
        {
            string driverStorePath = Environment.GetFolderPath(Environment.SpecialFolder.Windows) + "\\INF";
            // Only files matching oem*.inf directly inside the INF folder, without subfolders.
            return Directory.EnumerateFiles(driverStorePath, "oem*.inf").ToList();
        }


        /// <summary>
        /// Bit flags, so one value can carry several features. NA means none were detected.
        /// </summary>
        [Flags]
        public enum CpuEnum
        {
            NA = 0,
            SSE = 1,
            SSE2 = 2,
            AVX = 4,
            AVX2 = 8,
        }

        /// <summary>
        /// Each feature is checked with its own registry read. For example, SSE and SSE2 both
        /// present gives SSE | SSE2, which is 3.
        /// </summary>
        public static CpuEnum GetCpuSupport()
        {
            CpuEnum ret = CpuEnum.NA;

            if (isFeatureSupported("SSE"))
            {
                ret |= CpuEnum.SSE;
            }
            if (isFeatureSupported("SSE2"))
            {
                ret |= CpuEnum.SSE2;
            }
            if (isFeatureSupported("AVX"))
            {
                ret |= CpuEnum.AVX;
            }
            if (isFeatureSupported("AVX2"))
            {
                ret |= CpuEnum.AVX2;
            }
            return ret;
        }

        static private bool isFeatureSupported(string feature)
        {
            // Reads processor 0's FeatureSet value. A missing value, or one not stored as a 32-bit
            // integer, gives false.
            object featureSetValue = Microsoft.Win32.Registry.GetValue(@"HKEY_LOCAL_MACHINE\HARDWARE\DESCRIPTION\System\CentralProcessor\0", "FeatureSet", null);

            if (featureSetValue != null && featureSetValue is int)
            {
                int featureSet = (int)featureSetValue;
                uint featureMask = getFeatureMask(feature);
                // Example: a FeatureSet of 0x06000000 ANDed with the mask 0x04000000 is non-zero,
                // so the result is true.
                return (featureSet & featureMask) != 0;
            }

            return false;
        }

        static private uint getFeatureMask(string feature)
        {
            // The name is uppercased, so "sse" also matches. Unknown names map to 0, which makes
            // isFeatureSupported return false.
            switch (feature.ToUpper())
            {
                case "SSE":
                    return 0x2000000;
                case "SSE2":
                    return 0x4000000;
                case "AVX":
                    return 0x10000000;
                case "AVX2":
                    return 0x20;
                default:
                    return 0;
            }
        }


        static public List<HWIDInfo> GetHWID(bool? system = default, bool? usb = default)
        {
            // Define the query to get the hardware ID
            string query = "SELECT * FROM Win32_PnPEntity ";
            // With system true, the query picks Media devices matching either of two fixed ID
            // patterns. Otherwise, with usb true, it picks Media devices matching a fixed USB
            // pattern. With neither, it picks every PnP entity. system wins when both are true.
            if (system.HasValue && system.Value)
            {
                query += "WHERE PnPClass = 'Media' AND (DeviceID LIKE '%FUNC_01&VEN_10EC%' OR DeviceID LIKE '%FUNC_0721&TYPE_0B&VER_01%')";
            }
            else if (usb.HasValue && usb.Value)
            {
                query += "WHERE PnPClass = 'Media' AND DeviceID LIKE '%USB%VID_1532%'";
            }

            // Create a management object searcher to execute the query
            ManagementObjectSearcher searcher = new ManagementObjectSearcher(query);
            // Each row's HardwareId holds the WMI DeviceID, which is the instance ID, not the
            // hardware-ID list.
            List<HWIDInfo> ret = new List<HWIDInfo>();

            // Execute the query and retrieve the results
            ManagementObjectCollection results = searcher.Get();

            // Process the query results
            if (results.Count > 0)
            {
                foreach (ManagementObject queryObj in results)
                {
                    // Retrieve the hardware ID from the query result
                    string hardwareID = (string)queryObj["DeviceID"];
                    ret.Add(new HWIDInfo { HardwareId = hardwareID, Name = (string)queryObj["Name"], Class = (string)(queryObj["PnpClass"]) });
                }
            }
            return ret;
        }

        static public List<HWIDInfo> GetHWIDFromInf(string infPath)
        {
            // Read all lines from the file and find the DeviceExtensions entries
            var lines = System.IO.File.ReadAllLines(infPath);
            // Patterns are collected from sections whose names start with DeviceExtension, in file
            // order, duplicates included.
            var patterns = new List<string>();

            string? currentSection = null;

            foreach (var raw in lines)
            {
                var line = raw.Trim();
                if (line.StartsWith("[") && line.EndsWith("]"))
                {
                    // Section names keep their decorations, so a section like
                    // [DeviceExtensions.NTamd64] also counts.
                    currentSection = line.Substring(1, line.Length - 2).Trim();
                    continue;
                }

                if (currentSection == null)
                    continue;

                if (currentSection.StartsWith("DeviceExtensions", StringComparison.OrdinalIgnoreCase) ||
                    currentSection.StartsWith("DeviceExtension", StringComparison.OrdinalIgnoreCase))
                {
                    if (string.IsNullOrEmpty(line) || line.StartsWith(";")) continue;

                    // Example: "%Dev% = Install,ABC\DEF_1 ; note" keeps "Install,ABC\DEF_1" once
                    // the comment is cut, and the text after the last comma gives the pattern
                    // "ABC\DEF_1".
                    var kv = line.Split(new[] { '=' }, 2);
                    if (kv.Length < 2) continue;

                    var rhs = kv[1].Trim();
                    var commentIndex = rhs.IndexOf(';');
                    if (commentIndex >= 0) rhs = rhs.Substring(0, commentIndex).Trim();

                    // Quotes are removed only when the value both starts and ends with one.
                    if (rhs.StartsWith("\"") && rhs.EndsWith("\"") && rhs.Length >= 2)
                        rhs = rhs.Substring(1, rhs.Length - 2).Trim();

                    var lastComma = rhs.LastIndexOf(',');
                    var hardware = lastComma >= 0 ? rhs.Substring(lastComma + 1).Trim() : rhs;

                    if (!string.IsNullOrEmpty(hardware)) patterns.Add(hardware);
                }
            }

            // When the INF yields no patterns, WMI is not queried at all.
            if (patterns.Count == 0)
                return new List<HWIDInfo>();

            // Query Win32_PnPEntity for media devices and filter by patterns using case-insensitive substring matching
            var query = "SELECT * FROM Win32_PnPEntity WHERE PnpClass = 'Media'";
            var searcher = new ManagementObjectSearcher(query);
            var ret = new List<HWIDInfo>();

            var results = searcher.Get();
            if (results.Count > 0)
            {
                foreach (ManagementObject queryObj in results)
                {
                    var deviceId = (queryObj["DeviceID"] as string) ?? string.Empty;

                    // Case-insensitive substring test of each pattern against the full WMI
                    // DeviceID.
                    var matchedPatterns = patterns.Where(pat => !string.IsNullOrEmpty(pat) && deviceId.IndexOf(pat, StringComparison.OrdinalIgnoreCase) >= 0).ToList();

                    if (matchedPatterns.Count > 0)
                    {
                        // One row is added per matching pattern. The final grouping by DeviceId
                        // keeps the first row, so HardwareId becomes the first matching pattern in
                        // file order.
                        foreach (var hardwareID in matchedPatterns)
                        {
                            ret.Add(new HWIDInfo { HardwareId = hardwareID, DeviceId = deviceId, InstanceId = deviceId, Name = queryObj["Name"] as string, Class = queryObj["PnpClass"] as string, Description = queryObj["Description"] as string });
                        }
                    }
                }
            }

            // Deduplicate by DeviceId (fall back to HardwareId)
            return ret.GroupBy(h => h.DeviceId ?? h.HardwareId).Select(g => g.First()).ToList();
        }

        /// <summary>
        /// Same matching as GetHWIDFromInf, but the patterns come from the caller. The patterns and
        /// every Media device that WMI returns are logged first.
        /// </summary>
        static public List<HWIDInfo> GetHWIDFromList(string[] hardwareIds)
        {
            if (hardwareIds == null || hardwareIds.Length == 0)
            {
                return new List<HWIDInfo>();
            }

            logWrite($"GetHWIDFromList: Searching for {hardwareIds.Length} hardware ID patterns");
            foreach (var id in hardwareIds)
            {
                logWrite("  Pattern: " + id);
            }
            logWrite("-----\n");

            // Normalize patterns: trim and dedupe (case-insensitive)
            var patterns = hardwareIds.Where(p => !string.IsNullOrWhiteSpace(p)).Select(p => p.Trim()).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
            // Example: {" ab", "AB", ""} becomes {"ab"}. Blanks are dropped, entries trimmed, and
            // case-insensitive duplicates keep the first occurrence.
            if (patterns.Count == 0)
            {
                return new List<HWIDInfo>();
            }

            // Query Win32_PnPEntity for media devices and filter by patterns using case-insensitive substring matching
            var query = "SELECT * FROM Win32_PnPEntity WHERE PnpClass = 'Media'";
            var ret = new List<HWIDInfo>();

            using (ManagementObjectSearcher searcher = new ManagementObjectSearcher(query))
            {
                using (ManagementObjectCollection results = searcher.Get())
                {
                    logWrite($"GetHWIDFromList: Found {results.Count} media devices from WMI");
                    // The results are enumerated twice: once for the log and once for matching.
                    foreach (var result in results)
                    {
                        logWrite($"  DeviceID: {result["DeviceID"]}, Name: {result["Name"]}");
                    }
                    logWrite("-----\n");

                    foreach (ManagementObject queryObj in results)
                    {
                        // Use the WMI "DeviceID" property only for matching
                        var deviceId = (queryObj["DeviceID"] as string) ?? string.Empty;

                        var matchedPatterns = patterns.Where(p => !string.IsNullOrEmpty(p) && deviceId.IndexOf(p, StringComparison.OrdinalIgnoreCase) >= 0).ToList();

                        if (matchedPatterns.Count > 0)
                        {
                            foreach (var hardwareID in matchedPatterns)
                            {
                                ret.Add(new HWIDInfo { HardwareId = hardwareID, DeviceId = deviceId, InstanceId = deviceId, Name = queryObj["Name"] as string, Class = queryObj["PnpClass"] as string, Description = queryObj["Description"] as string });
                            }
                        }
                    }
                }
            }

            return ret.GroupBy(h => h.DeviceId ?? h.HardwareId).Select(g => g.First()).ToList();
        }

        /// <summary>
        /// Returns Media devices whose DeviceID starts with prefix, ignoring case. HardwareId is
        /// cut after the eight characters that follow SUBSYS_.
        /// </summary>
        static public List<HWIDInfo> GetHWIDFromWMI(string pnpClass = "Media", string prefix = "HDAUDIO")
        {
            logWrite($"GetHWIDFromWMI: Querying Win32_PnPEntity for PnpClass='{pnpClass}'");
            var query = "SELECT * FROM Win32_PnPEntity WHERE PnpClass = 'Media'";
            var ret = new List<HWIDInfo>();

            using (ManagementObjectSearcher searcher = new ManagementObjectSearcher(query))
            {
                using (ManagementObjectCollection results = searcher.Get())
                {
                    logWrite($"GetHWIDFromList: Found {results.Count} media devices from WMI");
                    foreach (var result in results)
                    {
                        logWrite($"  DeviceID: {result["DeviceID"]}, Name: {result["Name"]}");
                    }
                    logWrite("-----\n");

                    foreach (ManagementObject queryObj in results)
                    {
                        var deviceId = (queryObj["DeviceID"] as string) ?? string.Empty;
                        if (deviceId.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                        {
                            // Terminate at SUBSYS_XXXXXXXX (8 hex chars) if possible
                            var subsysIndex = deviceId.IndexOf("SUBSYS_", StringComparison.OrdinalIgnoreCase);
                            string hardwareID;
                            if (subsysIndex >= 0)
                            {
                                // Example: "HDAUDIO\FUNC_01&VEN_X&DEV_Y&SUBSYS_AAAABBBB&REV_1\..."
                                // gives "HDAUDIO\FUNC_01&VEN_X&DEV_Y&SUBSYS_AAAABBBB". Math.Min
                                // stops a short tail from running past the end.
                                var end = Math.Min(deviceId.Length, subsysIndex + "SUBSYS_".Length + 8);
                                hardwareID = deviceId.Substring(0, end);
                            }
                            else
                            {
                                hardwareID = deviceId;
                            }

                            // At most one row is added per device, so the grouping below only
                            // collapses repeated DeviceIDs.
                            ret.Add(new HWIDInfo { HardwareId = hardwareID, DeviceId = deviceId, InstanceId = deviceId, Name = queryObj["Name"] as string, Class = queryObj["PnpClass"] as string, Description = queryObj["Description"] as string });
                        }
                    }
                }
            }

            // Deduplicate by DeviceId (fall back to HardwareId)
            return ret.GroupBy(h => h.DeviceId ?? h.HardwareId).Select(g => g.First()).ToList();

        }

        static public string? GetExtensionInf(string path)
        {
            string? extensionInfPath = null;
            // Search through all .inf files in the specified directory and its subdirectories
            var infFiles = Directory.GetFiles(path, "*.inf", SearchOption.AllDirectories);
            // Returns the first .inf under path, searching subfolders too, that has exactly one
            // line containing both "class" and "extension" in any case. It returns null when none
            // qualify.
            if (infFiles != null)
            {
                foreach (var infFile in infFiles)
                {
                    var lines = System.IO.File.ReadAllLines(infFile);
                    if (lines!= null)
                    {
                        // A file with two such lines makes SingleOrDefault throw rather than being
                        // skipped.
                        var matchingLine = lines.SingleOrDefault(x => x.ToLower().Contains("class") && x.ToLower().Contains("extension"));
                        if (matchingLine != null) {
                            extensionInfPath = infFile;
                            break;
                        }
                    }
                }
            }
            return extensionInfPath;
        }

        static public List<HWIDInfo> GetHWIDAudio()
        {
            var audioDevices = new List<HWIDInfo>();
            // Query Win32_SoundDevice for sound-specific devices
            var soundDeviceQuery = "SELECT * FROM Win32_SoundDevice";

            // For each WMI sound device, looks up the PnP entity with the same DeviceID and adds
            // one row per entry in its HardwareID array. A device with three hardware IDs
            // therefore gives three rows.
            using (var soundDeviceSearcher = new ManagementObjectSearcher(soundDeviceQuery))
            using (var soundDeviceCollection = soundDeviceSearcher.Get())
            {
                foreach (ManagementObject soundDevice in soundDeviceCollection)
                {
                    string deviceID = soundDevice["DeviceID"]?.ToString();
                    if (!string.IsNullOrEmpty(deviceID))
                    {
                        // Cross-reference with Win32_PnPEntity using the same DeviceID
                        var pnpQuery = $"SELECT * FROM Win32_PnPEntity WHERE DeviceID = '{EscapeWmiString(deviceID)}'";
                        // Instance IDs contain backslashes and WQL string literals treat backslash
                        // as an escape, so the ID is escaped before going into the query.
                        using (var pnpSearcher = new ManagementObjectSearcher(pnpQuery))
                        using (var pnpCollection = pnpSearcher.Get())
                        {
                            foreach (ManagementObject pnpDevice in pnpCollection)
                            {
                                string[] hardwareIds = (string[])pnpDevice["HardwareID"];
                                if (hardwareIds != null)
                                {
                                    foreach (var hardwareId in hardwareIds)
                                    {
                                        // Class is the WMI class name of the sound-device object,
                                        // not the PnP class.
                                        audioDevices.Add(new HWIDInfo
                                        {
                                            Name = soundDevice["Name"].ToString(),
                                            HardwareId = hardwareId,
                                            DeviceId = deviceID,
                                            Class = soundDevice.ClassPath.ClassName
                                        });
                                    }
                                }
                            }
                        }
                    }
                }
            }
            return audioDevices;
        }

        static public List<string> GetInfHwidFromDevices(string infPath, string? infSection = null)
        {
            // Parses an INF from the driver store and keeps the distinct entry values of its
            // models section that appear inside a hardware ID of a sound device.
            var parser = new Parser(infPath, Parser.FileLocation.Driver_Store);
            DORVETRO.Inf.Inf inf = parser.Parse();

            if (infSection == null)
            {
                // With no section given, the first value of the Manufacturer section's single
                // entry that has values is used. For "%M% = Models,NTamd64" that value is
                // "Models". Two such entries throw.
                infSection = inf.Sections.SingleOrDefault(x => x.Name.ToLower() == "manufacturer")?.Entries.SingleOrDefault(x => x.Values.Count > 0)?.Values.FirstOrDefault() as string;
            }
            var hwids = new List<string>();
            var audioDevices = GetHWIDAudio();

            foreach (var device in audioDevices)
            {
                if (device.HardwareId != null)
                {
                    // Only the first section whose name starts with "<section>." is used, ignoring
                    // case, such as "Models.NTamd64". The undecorated section is never picked. The
                    // substring test against the hardware ID is case-sensitive.
                    hwids.AddRange(inf.Sections.FirstOrDefault(x => x.Name.ToLower().StartsWith(infSection?.ToLower()+"."))?.Entries.Select(x => x.Values).SelectMany(list => list).OfType<string>().Where (entry => device.HardwareId.Contains(entry)).ToList() ?? new List<string>());
                }
            }
            return hwids.Distinct().ToList();
        }

        static string EscapeWmiString(string s) {
            // Backslashes are doubled before quotes are escaped, so the backslash added before a
            // quote is not doubled again. Example: a\b'c becomes a\\b\'c. A null input stays null.
            return s?.Replace(@"\", @"\\").Replace("'", @"\'");
        }

        static public List<CHIDInfo> GetCHID()
        {
            var computerIdsList = new List<CHIDInfo>();
            // Returns one row for each value under ComputerIds whose data equals
            // "Manufacturer&Family", built from the same Current key. A missing key gives an empty
            // list.
            string registryPath = @"SYSTEM\HardwareConfig\Current";

            // Open the registry key
            using RegistryKey registryKey = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(registryPath, false);

            if (registryKey != null)
            {
                // Read the SystemManufacturer and SystemFamily values
                object systemManufacturer = registryKey.GetValue("SystemManufacturer");
                object systemFamily = registryKey.GetValue("SystemFamily");
                object baseBoardProduct = registryKey.GetValue("BaseBoardProduct");
                object systemSKU = registryKey.GetValue("SystemSKU");

                // Example: a manufacturer of M and a family of F give "M&F". Missing values leave
                // their side empty, such as "M&".
                string manuFamily = $"{systemManufacturer}&{systemFamily}";

                // Open the ComputerIds subkey
                using RegistryKey computerIdsKey = registryKey.OpenSubKey("ComputerIds");

                if (computerIdsKey != null)
                {
                    // Iterate over each value in the ComputerIds key
                    string[] computerIdValueNames = computerIdsKey.GetValueNames();
                    foreach (string valueName in computerIdValueNames)
                    {
                        string computerIdValue = (string)computerIdsKey.GetValue(valueName);

                        // Check if the ComputerId value matches the manufacturer-family combination
                        if (computerIdValue == manuFamily)
                        {
                            // The value name supplies the CHID with its braces removed. For
                            // example, a value named "{G}" with data "M&F" gives CHID "G".
                            string cleanedComputerId = valueName.Replace("{", "")
                                                       .Replace("}", "");

                            computerIdsList.Add(new CHIDInfo
                            {
                                SystemManufacturer = (string)systemManufacturer,
                                SystemFamily = (string)systemFamily,
                                CHID = cleanedComputerId,
                                BaseBoardProduct = (string)baseBoardProduct,
                                SystemSKU = (string)systemSKU
                            }) ;
                        }
                    }
                }
            }
            return computerIdsList;
        }

        /// <summary>
        /// Takes the 8 characters after "SUBSYS_". For example, "...&amp;SUBSYS_AAAABBBB&amp;REV_1"
        /// gives "AAAABBBB". The search is case-insensitive; an ID without SUBSYS_ gives null, and
        /// one with SUBSYS_ must have 8 characters after it.
        /// </summary>
        static public string? GetSSID(string hardwareId)
        {
            string? ssid = null;
            if (hardwareId != null && hardwareId.ToUpper().Contains("SUBSYS_"))
            {
                ssid = hardwareId.Substring(hardwareId.ToUpper().IndexOf("SUBSYS_") + "SUBSYS_".Length, "12345678".Length);
            }
            return ssid;
        }

        static public THXAPOSupportInfo? GetTHXAPOSupport(string DORVETROExtInfPath)
        {
            THXAPOSupportInfo? info = null;
            // Takes the first device from the fixed system query. When there is none, the method
            // returns null without reading the INF.
            var device = GetHWID(system:true).FirstOrDefault();

            if (device != null) {
                // No SUBSYS_ in the ID gives a null SSID, and Found then stays false.
                string? SSID = GetSSID(device?.HardwareId);

                info = new THXAPOSupportInfo
                {
                    HardwareId = device?.HardwareId,
                    SSID = SSID,
                    Found = false,
                };

                var content = System.IO.File.ReadAllText(DORVETROExtInfPath);

                // Searches the whole INF text for the eight-character SSID, with case mattering.
                info.Found = info.SSID != null && content.Contains(info.SSID);

                var registryKey = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SYSTEM\HardwareConfig\Current", false);
                if (registryKey != null)
                {
                    // Name comes from SystemFamily in the hardware-config registry key, not from
                    // the device.
                    info.Name = (string)registryKey.GetValue(@"SystemFamily");
                    registryKey.Close();
                }
            }

            return info;
        }

        /// <summary>
        /// Collects pnputil stdout as lines joined with LF. EnumDrivers resets it to null, and the
        /// first += turns null into the first line.
        /// </summary>
        static private string? enumDORVETRODriversData = null;

        /// <summary>
        /// Labels must match enumPropertyNames exactly. Any other label is ignored.
        /// </summary>
        static void setEnumItem(string name, string value, EnumDriverItem item)
        {
            switch (name)
            {
                case "Published Name":
                    item.PublishedName = value;
                    break;
                case "Original Name":
                    item.OriginalName = value;
                    break;
                case "Provider Name":
                    item.ProviderName = value;
                    break;
                case "Class Name":
                    item.ClassName = value;
                    break;
                case "Class GUID":
                    item.ClassGuid = value;
                    break;
                case "Driver Version":
                    item.DriverVersion = value;
                    break;
                case "Signer Name":
                    item.SignerName = value;
                    break;
            }
        }

        /// <summary>
        /// Runs pnputil /enum-drivers and cuts the collected text into records. A blank line arms a
        /// counter of seven. Each of the next seven lines gets the label at position 7 minus the
        /// counter, whatever text it carries, and the record is added after the seventh. Lines
        /// outside an armed run are ignored.
        /// </summary>
        static public List<EnumDriverItem>? EnumDrivers()
        {
            enumDORVETRODriversData = null;
            var items = new List<EnumDriverItem>();

            
            string pnputil = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "pnputil.exe");
            // Not silent, so the command line and exit code are logged. The handlers passed here
            // collect stdout instead of logging it.
            ExecProcess(pnputil, "/enum-drivers", null, EnumDORVETRODriversOutputDataReceived, EnumDORVETRODriversErrorDataReceived);

            if (enumDORVETRODriversData != null)
            {
                var item = new EnumDriverItem();
                var enumNameList = enumPropertyNames.ToList();

                var lines = enumDORVETRODriversData.Split('\n');
                var count = 0;
                foreach (var line in lines)
                {
                    // A blank line, including the empty one after the final LF, starts a new
                    // record of seven expected lines.
                    if (line.Length == 0)
                    {
                        count = enumNameList.Count;
                    }
                    else if (count > 0)
                    {
                        // Example: a counter of 7 picks index 0, "Published Name", and creates a
                        // new item. A counter of 1 picks index 6, the last label.
                        var name = enumNameList[enumNameList.Count - count];
                        if (count == enumNameList.Count)
                        {
                            item = new EnumDriverItem();
                        }
                        var parts = line.Split(new[] { ':' }, 2);
                        if (parts.Length == 2)
                        {
                            // The value is the text after the first ':' only, so a value that
                            // itself contains colons is kept whole.
                            setEnumItem(name, parts[1].Trim(), item);
                        }
                        // The record is added on its last label, even when some lines lacked a ':'
                        // and left fields null.
                        if (enumNameList.IndexOf(name) == (enumNameList.Count - 1))
                        {
                            items.Add(item);
                        }
                        count--;
                    }

                }
            }
            return items;
        }

        /// <summary>
        /// Lists the DORVETRO entries for a Media device: the DORVETRO extension INF if the device
        /// has one, otherwise the device's own driver, followed by each direct child
        /// whose instance ID contains DORVETRO. Returns empty for an empty ID or an unknown device.
        /// </summary>
        static public List<DeviceItem> EnumDORVETRODevices(string deviceId)
        {
            List<DeviceItem> devices = new List<DeviceItem>();
            if (!string.IsNullOrEmpty(deviceId))
            {
                var device = GetMediaDevice(deviceId);
                if (device != null)
                {
                    string? originalName = null;

                    if (device.ExtensionInfs.Any(x => x.Provider.Contains("DORVETRO")))
                    {
                        // Two DORVETRO extensions make SingleOrDefault throw.
                        var dorvetroInf = device.ExtensionInfs.SingleOrDefault(x => x.Provider.Contains("DORVETRO"));
                        // GetFileName removes the driver-store folder. In this row InstanceID
                        // holds the extension's HardwareId rather than an instance ID.
                        originalName = DORVETRO.Inf.Inf.GetDriverStoreName(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "INF", dorvetroInf.InfPath));
                        devices.Add(new DeviceItem
                        {
                            Name = device.FriendlyName, DeviceID = deviceId, InstanceID = dorvetroInf.HardwareId, PublishedName = dorvetroInf.InfPath, OriginalName = Path.GetFileName(originalName)
                        });

                    }
                    else
                    {
                        originalName = DORVETRO.Inf.Inf.GetDriverStoreName(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "INF", device.DriverInfPath));
                        devices.Add(new DeviceItem
                        {
                            Name = device.FriendlyName, DeviceID = deviceId, InstanceID = device.InstanceID, PublishedName = device.DriverInfPath, OriginalName = Path.GetFileName(originalName)
                        });
                    }

                    // Children are selected by "DORVETRO" in their instance ID, case-sensitively,
                    // not by provider. Only direct children are included.
                    device.Children.Where(x => x.InstanceID.Contains("DORVETRO")).ToList().ForEach(child => 
                    {
                        originalName = DORVETRO.Inf.Inf.GetDriverStoreName(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "INF", child.DriverInfPath));
                        devices.Add(new DeviceItem
                        {
                            Name = child.FriendlyName,
                            DeviceID = deviceId,
                            InstanceID = child.InstanceID,
                            PublishedName = child.DriverInfPath,
                            OriginalName = Path.GetFileName(originalName)
                        });
                    });
                }
            }
            return devices;
        }

        /// <summary>
        /// Counts entries whose original name, lower-cased, equals a fixed INF name. Entries with a
        /// null name never count.
        /// </summary>
        public static int THXUSBInstallCount(List<EnumDriverItem> driverList)
        {
            return driverList.Where(x => x.OriginalName?.ToLower() == "thxusbapo.inf").Count();
        }

        /// <summary>
        /// True when the fixed INF appears two or more times in the list.
        /// </summary>
        public static bool HasMultiTHXUSBInstall(List<EnumDriverItem> driverList)
        {
            return driverList.Where(x => x.OriginalName?.ToLower() == "thxusbapo.inf").Count() > 1;
        }

        /// <summary>
        /// True when the fixed INF appears at least once.
        /// </summary>
        public static bool HasTHXUSBInstall(List<EnumDriverItem> driverList)
        {
            return driverList.Where(x => x.OriginalName?.ToLower() == "thxusbapo.inf").Count() > 0;
        }
        /// <summary>
        /// Same test, against a different fixed INF name.
        /// </summary>
        public static bool HasDORVETROSystemInstall(List<EnumDriverItem> driverList)
        {
            return driverList.Where(x => x.OriginalName?.ToLower() == "thxhdaudio.inf").Count() > 0;
        }

        /// <summary>
        /// Appends each line followed by LF and skips the null that marks end of stream. It runs on
        /// a reader thread while EnumDrivers waits in ExecProcess.
        /// </summary>
        public static void EnumDORVETRODriversOutputDataReceived(object sender, System.Diagnostics.DataReceivedEventArgs e)
        {
            if (e.Data != null)
            {
                enumDORVETRODriversData += e.Data + "\n";
            }
        }

        /// <summary>
        /// Only logs stderr. Nothing written there reaches the parsed driver list.
        /// </summary>
        public static void EnumDORVETRODriversErrorDataReceived(object sender, System.Diagnostics.DataReceivedEventArgs e)
        {
            if (e.Data != null)
            {
                logWrite("EnumDORVETRODriversErrorDataReceived stderr: " + e.Data);
            }
        }

        public static List<PnpSignedDriverInfo> GetPnPSignedDrivers(string? name = null)
        {
            // Query to fetch all Win32_PnPSignedDriver instances
            string query = "SELECT * FROM Win32_PnPSignedDriver WHERE DriverName = '"+EscapeWmiString(name)+"'";

            // Create a management object searcher to execute the query
            ManagementObjectSearcher searcher = new ManagementObjectSearcher(query);
            // Queries signed-driver entries whose DriverName equals name after WQL escaping, and
            // maps fifteen string properties into each row. DriverDate is kept as the WMI string.
            List<PnpSignedDriverInfo> ret = new List<PnpSignedDriverInfo>();

            // Execute the query and retrieve the results
            ManagementObjectCollection results = searcher.Get();

            // Process the query results
            if (results.Count > 0)
            {
                foreach (ManagementObject queryObj in results)
                {
                    ret.Add(new PnpSignedDriverInfo { 
                        ClassGuid = (string)(queryObj["ClassGuid"]),
                        CompatID = (string)(queryObj["CompatID"]), 
                        Description = (string)(queryObj["Description"]), 
                        DeviceClass = (string)(queryObj["DeviceClass"]), 
                        DeviceID = (string)(queryObj["DeviceID"]),
                        DeviceName = (string)(queryObj["DeviceName"]),
                        DriverDate = (string)(queryObj["DriverDate"]),
                        DriverName = (string)(queryObj["DriverName"]),
                        DriverProviderName = (string)(queryObj["DriverProviderName"]), 
                        DriverVersion = (string)(queryObj["DriverVersion"]), 
                        FriendlyName = (string)(queryObj["FriendlyName"]), 
                        HardWareID = (string)(queryObj["HardWareID"]),
                        InfName = (string)(queryObj["InfName"]),
                        Manufacturer = (string)(queryObj["Manufacturer"]),
                        Signer = (string)(queryObj["Signer"])
                    });
                }
            }
            return ret;
        }

        public static void Devcon(string devconPath, bool remove, bool rescan)
        {
            // The tool runs only when SignCheck returns SignatureValid. An invalid signature and a
            // file-not-found result both end in the log line below.
            if (SignCheck(devconPath + "\\devcon_amd64.exe") == SignCheckEnum.SignatureValid)
            {
                if (remove)
                {
                    // remove takes precedence over rescan. It looks up a fixed driver file name
                    // through WMI and removes only the first entry found.
                    var driverList = GetPnPSignedDrivers("RTKVHD64.sys");
                    if (driverList.Count > 0)
                    {
                        logWrite("Devcon: Found DeviceID: " + driverList[0].DeviceID);
                        // The "@" prefix tells the tool the argument is an instance ID. A null
                        // working directory leaves the current directory in use.
                        ExecProcess(devconPath + "\\devcon_amd64.exe", "remove \"@" + driverList[0].DeviceID + "\"", null);
                    }
                    return;
                }
                // Reached only when remove is false.
                if (rescan)
                {
                    logWrite("Devcon: Recan devices. Realtek should be back");
                    ExecProcess(devconPath + "\\devcon_amd64.exe", "rescan", null);
                    return;
                }
            }
            else
            {
                logWrite("Devcon " + devconPath + "\\devcon_amd64.exe signature invalid");
            }
        }

        static public void RtkAudioSvc()
        {

            string svcName = "RtkAudioUniversalService";
            System.ServiceProcess.ServiceController? svc = Utils.GetService(svcName);
            if (svc != null)
            {
                // Restarts a fixed service: stop, log status, wait 2 s, start, log status, wait 2
                // s. Stop and Start only request the change, so the logged status may still be a
                // pending state.
                Utils.StopService(svcName);
                svc = Utils.GetService(svcName);
                logWrite(String.Format("{0} {1}",svcName, svc?.Status));
                System.Threading.Thread.Sleep(2000);
                Utils.StartService(svcName);
                svc = Utils.GetService(svcName);
                logWrite(String.Format("{0} {1}", svcName, svc?.Status));
                System.Threading.Thread.Sleep(2000);
            }
        }

        static public ServiceController? GetService(string name)
        {
            ServiceController? ret = null;
            try
            {
                ServiceController[] services = ServiceController.GetServices();
                // Exact name match ignoring case. The result is null when the name is absent or
                // enumeration throws, and both cases are logged.
                ret = services.FirstOrDefault(s => s.ServiceName.ToLower() == (name.ToLower() ?? ""));
                if (ret == null)
                {
                    logWrite("GetService: " + name + " not found");
                }
            }
            catch (Exception e)
            {
                logWrite("Exception GetService: " + e.Message + "\n" + e.StackTrace);
            }
            return ret;
        }

        static public List<ServiceController> GetServices(string name)
        {
            List<ServiceController> ret = new List<ServiceController>();
            try
            {
                ServiceController[] services = ServiceController.GetServices();
                // Substring match ignoring case, so "Audio" matches every service whose name
                // contains it. An exception gives an empty list.
                ret = services.Where(s => (s.ServiceName.IndexOf(name,StringComparison.OrdinalIgnoreCase) >= 0)).ToList();
            }
            catch (Exception e)
            {
                logWrite("Exception GetServices: " + e.Message + "\n" + e.StackTrace);
            }
            return ret;
        }

        static public void StartService(string name)
        {
            try
            {
                ServiceController[] services = ServiceController.GetServices();
                ServiceController? service = services.FirstOrDefault(s => s.ServiceName.ToLower() == (name.ToLower() ?? ""));
                if (service == null)
                {
                    logWrite("StartService: " + name + " not found");
                }

                // Start is sent whenever the status is not Running. A start the service refuses is
                // caught and logged, not thrown.
                if ((service != null) && (service.Status != ServiceControllerStatus.Running))
                {
                    service.Start();
                }
            }
            catch (Exception e)
            {
                logWrite("Exception StartService: " + e.Message + "\n" + e.StackTrace);
            }
        }

        static public void StopService(string name)
        {
            try
            {
                ServiceController[] services = ServiceController.GetServices();
                ServiceController? service = services.FirstOrDefault(s => s.ServiceName.ToLower() == (name.ToLower() ?? ""));

                if (service == null)
                {
                    logWrite("StopService: " + name + " not found");
                }

                // Stop is sent only when the status is Running. Paused or pending services are
                // left alone.
                if ((service != null) && (service.Status == ServiceControllerStatus.Running))
                {
                    service.Stop();
                }
            }
            catch (Exception e)
            {
                logWrite("Exception StopService: " + e.Message + "\n" + e.StackTrace);
            }
        }

        static public void UninstallService(string name)
        {
            try
            {
                // Runs sc.exe delete with the name in double quotes after removing any quotes
                // inside it. A null name gives an empty quoted name.
                ProcessStartInfo processInfo = new ProcessStartInfo
                {
                    FileName = "sc.exe",
                    Arguments = "delete \"" + name?.Replace("\"", "") + "\"",
                    CreateNoWindow = true,
                    UseShellExecute = false,
                    RedirectStandardOutput = true,
                    RedirectStandardError = true
                };

                using (Process process = Process.Start(processInfo))
                {
                    // Waits up to 10 s, then reads and logs both output streams.
                    process.WaitForExit(10000);

                    string output = process.StandardOutput.ReadToEnd();
                    string error = process.StandardError.ReadToEnd();

                    logWrite("UninstallService sc.exe output: " + output);
                    if (!string.IsNullOrEmpty(error))
                    {
                        logWrite("UninstallService sc.exe error: " + error);
                    }
                }
            }
            catch (Exception e)
            {
                logWrite("Exception UninstallService (sc.exe): " + e.Message + "\n" + e.StackTrace);
            }
        }

        static public Process[]? GetProcess(string name)
        {
            Process[]? processes = null;
            logWrite("GetProcess: " + name);
            try
            {
                // The name is given without ".exe", as GetProcessesByName expects. The method
                // returns null only when the lookup throws, and an empty array when nothing is
                // running.
                processes = Process.GetProcessesByName(name);
                foreach (var p in processes)
                {
                    logWrite($"GetProcess: Found {name} id:{p.Id}");
                }
            }
            catch (Exception e)
            {
                logWrite("Exception GetProcess: " + e.Message + "\n" + e.StackTrace);
            }
            return processes;
        }
        static public void StopProcess(string name)
        {
            logWrite("StopProcess: " + name);

            try
            {
                // Kills every process of that name. The first failure ends the loop and is logged,
                // leaving later processes running.
                var processes = Process.GetProcessesByName(name);
                foreach (var p in processes)
                {
                    logWrite($"StopProcess: Terminating {name} id:{p.Id}");
                    p.Kill();
                }
            }
            catch (Exception e)
            {
                logWrite("Exception StopProcess: " + e.Message + "\n" + e.StackTrace);
            }
        }


        public static void AppxPackageDependancyCheck(string name, string depFileName)
        {
            // Logging only. Example: "X_1.0_x64__p.appx" is looked for as the full name
            // "X_1.0_x64__p" among the installed packages.
            string packageName = Path.GetFileNameWithoutExtension(depFileName);
            bool dependancyFound = false;
            List<Windows.ApplicationModel.Package> list = Utils.GetAppxPackage();
            foreach (var item in list)
            {
                if (item.Id.FullName == packageName)
                {
                    dependancyFound = true;
                }
            }

            if (dependancyFound)
            {
                logWrite($"Dependancy {packageName} Found");
                return;
            }
            else {
                logWrite($"Dependancy {packageName} NOT Found");
                string outList = "";
                foreach (var item in list)
                {
                    // When the exact version is absent, installed packages whose full name starts
                    // with name are listed instead, with case mattering.
                    if (item.Id.FullName.StartsWith(name))
                    {
                        outList += "Found dependency '" + item.Id.FullName + "'\n";
                    }
                }
                if (outList != "")
                {
                    logWrite(outList);
                }
            }
        }

        public static void DisplayPackageInfo(Windows.ApplicationModel.Package package)
        {
            try
            {
                // Each value is passed as a lambda, so TryWriteProperty reads it inside its own
                // call.
                ConsoleExtensions.TryWriteProperty("Name", () => package.Id.Name);
                ConsoleExtensions.TryWriteProperty("FullName", () => package.Id.FullName);
                ConsoleExtensions.TryWriteProperty("Version", () => package.Id.Version);
                ConsoleExtensions.TryWriteProperty("Publisher", () => package.Id.Publisher);
                ConsoleExtensions.TryWriteProperty("PublisherId", () => package.Id.PublisherId);
                ConsoleExtensions.TryWriteProperty("InstalledPath", () => package.InstalledPath);
                ConsoleExtensions.TryWriteProperty("InstalledDate", () => package.InstalledDate);
                ConsoleExtensions.TryWriteProperty("IsBundle", () => package.IsBundle);
                ConsoleExtensions.TryWriteProperty("IsFramework", () => package.IsFramework);
            }
            catch (Exception ex) { Console.WriteLine(ex); }

            Console.WriteLine();
        }

        static public bool AppxPackageExists(string packageName)
        {

            // True when any installed package's name contains packageName, with case mattering.
            return GetAppxPackage(packageName).Count > 0;
        }

        static public List<Windows.ApplicationModel.Package> GetAppxPackage(string? name = null, PackageTypes packageTypes = PackageTypes.None)
        {
            List<Windows.ApplicationModel.Package> packages = new List<Windows.ApplicationModel.Package>();
            var packageManager = new PackageManager();
            // With package types given, name is passed as a package family name, so the match is
            // exact. With only a name, the test is a case-sensitive substring of Id.Name. With
            // neither, every package is returned.
            if ((name != null) && (packageTypes != PackageTypes.None))
            {
                packages = packageManager.FindPackagesWithPackageTypes(name, packageTypes).ToList();
            }
            else if (name != null)
            {
                packages = packageManager.FindPackages().Where(x => x.Id.Name.Contains(name)).ToList();
            }
            else
            {
                packages = packageManager.FindPackages().ToList();
            }
            return packages;
        }

        /// <summary>
        /// Blocks until a WinRT operation has completed, whether it succeeded or failed, and hands
        /// it back. GetResults throws on an operation that has not completed.
        /// </summary>
        static private IAsyncOperationWithProgress<TResult, TProgress> waitForCompletion<TResult, TProgress>(IAsyncOperationWithProgress<TResult, TProgress> operation)
        {
            using (var completed = new System.Threading.ManualResetEventSlim(false))
            {
                // If the operation has already finished when the handler is assigned, the handler
                // is called at once, so the wait cannot miss completion.
                operation.Completed = (info, status) => completed.Set();
                completed.Wait();
            }
            return operation;
        }

        /// <summary>
        /// The family name of the installed package that the package or bundle file at packagePath
        /// holds, found by the Name and Publisher of the Identity in its manifest.
        /// </summary>
        static private string getAppxFamilyName(PackageManager packageManager, string packagePath)
        {
            // A package file holds AppxManifest.xml and a bundle holds
            // AppxMetadata/AppxBundleManifest.xml. Either one supplies the Identity element.
            using (var archive = ZipFile.OpenRead(packagePath))
            using (var manifest = (archive.GetEntry("AppxManifest.xml") ?? archive.GetEntry("AppxMetadata/AppxBundleManifest.xml")).Open())
            {
                var identity = System.Xml.Linq.XDocument.Load(manifest).Descendants().First(x => x.Name.LocalName == "Identity");
                // First throws when no installed package has that Name and Publisher. The callers
                // run this only after the add reported no error.
                return packageManager.FindPackages(identity.Attribute("Name").Value, identity.Attribute("Publisher").Value).First().Id.FamilyName;
            }
        }

        public static async Task RemoveAppxPackageAsync(string packageName)
        {

            var packageManager = new PackageManager();

            // First pass: bundles whose family name equals packageName. Second pass: any package
            // whose name contains it. Each package is removed for all users and awaited in turn,
            // and errors are printed rather than thrown.
            var packages = GetAppxPackage(packageName, PackageTypes.Bundle);

            // Remove all installed versions found (the list may include multiple versions)
            foreach (var package in packages)
            {
                var removalOperation = packageManager.RemovePackageAsync(package.Id.FullName, RemovalOptions.RemoveForAllUsers);
                // Awaiting the task gives back the operation once it has completed; GetResults then
                // reads the deployment result.
                var completedOperation = await Task.Run(() => waitForCompletion(removalOperation));
                var result = completedOperation.GetResults();
                if (!String.IsNullOrEmpty(result.ErrorText))
                {
                    Console.WriteLine("RemoveAppxPackageAsync: " + result.ErrorText);
                }
            }

            // Queried again after the bundle pass, so packages that are already removed are not
            // tried a second time.
            packages = GetAppxPackage(packageName);

            // Remove all installed versions found (the list may include multiple versions)
            foreach (var package in packages)
            {
                var removalOperation = packageManager.RemovePackageAsync(package.Id.FullName, RemovalOptions.RemoveForAllUsers);
                var completedOperation = await Task.Run(() => waitForCompletion(removalOperation));
                var result = completedOperation.GetResults();
                if (!String.IsNullOrEmpty(result.ErrorText))
                {
                    Console.WriteLine("RemoveAppxPackageAsync: " + result.ErrorText);
                }
            }
        }

        static public void AddAppxPackage(string packagePath, string? packageName = null, string? applicationId = null, bool includeShortcut = false, string? shortcutName = null, string? iconPath = null, string? publisherId = null)
        {

            if (packageName == null)
            {
                packageName = "DORVETROSpatialAudioClient";
            }
            if (publisherId == null)
            {
                publisherId = "<publisher-id>";
            }
            if (applicationId == null)
            {
                applicationId = "DORVETROSpatialAudioClient";
            }
            string linkName = "DORVETRO Spatial Audio";
            if (shortcutName != null)
            {
                linkName = shortcutName;
            }

            // Register the app with the OS

            Uri packageUri = new Uri(Path.GetFullPath(packagePath));

            // Uri needs an absolute path, which is why the package path is made full before the
            // add.
            PackageManager packageManager = new PackageManager();

            // GetResults is called once the operation has completed, so a failed add still gives
            // its error text.
            var result = waitForCompletion(packageManager.AddPackageAsync(packageUri, null, DeploymentOptions.None)).GetResults();
            // The add's error text decides the branch. Provisioning runs only after a clean add.
            if (!String.IsNullOrEmpty(result.ErrorText))
            {
                logWrite("Error adding package: " + result.ErrorText);
            }
            else
            {
                logWrite("Package added successfully!");

                try
                {
                    // A provisioning failure is logged and does not undo the add.
                    packageManager.ProvisionPackageForAllUsersAsync(getAppxFamilyName(packageManager, packagePath)).AsTask().GetAwaiter().GetResult();
                    logWrite("Package provisioned for all users successfully!");
                }
                catch (Exception e)
                {
                    logWrite("Error provisioning package for all users: " + e.Message);
                }
            }

            if (includeShortcut)
            {
                logWrite("=================================");
                logWrite("Appx Desktop Shortcut");
                logWrite("=================================");
                string programFiles = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
                bool shortcutAdded = false;

                // Up to ten tries, 2 s apart, so about 20 s before the fallback shortcut is made.
                for (int i = 1; i <= 10; i++)
                {
                    // Matches any package whose name contains packageName. The first one found
                    // supplies the family name in the target, built as
                    // Shell:AppsFolder\family!applicationId.
                    var find = GetAppxPackage(packageName);
                    if (find.Count > 0)
                    {
                        var package = find[0];
                        var appName = package.Id.FamilyName;
                        var target = "Shell:AppsFolder\\" + appName + "!" + applicationId;
                        if (iconPath == null)
                        {
                            iconPath = Path.Combine(programFiles, "DORVETRO", "dorvetro_logo.ico");
                        }

                        logWrite("=================================");
                        logWrite("AppName:       " + appName);
                        logWrite("Target:        " + target);
                        logWrite("Program Files: " + programFiles);
                        logWrite("=================================");

                        CreateDesktopShortcut(target, linkName, iconPath, "DORVETRO APO Hardware Support Application", usePublicDesktop:true);
                        shortcutAdded = true;
                        break;
                    }
                    else
                    {
                        logWrite("Searching for appx package " + packageName + "...");
                        System.Threading.Thread.Sleep(2000);
                    }
                }
                if (!shortcutAdded)
                {
                    logWrite("Appx package " + packageName + " not found. Shortcut using publisherId " + publisherId+".");
                    // If not found, use the publisherId to create the shortcut

                    var appName = packageName + "_" + publisherId;
                    // The fallback family name is packageName_publisherId, used as is without
                    // checking that it is installed.
                    var target = "Shell:AppsFolder\\" + appName + "!" + applicationId;
                    if (iconPath == null)
                    {
                        iconPath = Path.Combine(programFiles, "DORVETRO", "dorvetro_logo.ico");
                    }

                    logWrite("=================================");
                    logWrite("AppName:       " + appName);
                    logWrite("Target:        " + target);
                    logWrite("Program Files: " + programFiles);
                    logWrite("=================================");

                    CreateDesktopShortcut(target, linkName, iconPath, "DORVETRO APO Hardware Support Application", usePublicDesktop: true);
                }
            }
        }

        static public void AddAppxProvisionedPackage(string packagePath, string licensePath, string[] dependencyPackagePath)
        {

            Uri packageUri = new Uri(Path.GetFullPath(packagePath));
            // Each dependency path becomes an absolute file Uri, for the same reason as the
            // package path.
            var dependencyUrls = dependencyPackagePath.Select(url => new Uri(Path.GetFullPath(url))).ToList();

            PackageManager packageManager = new PackageManager();  

            // Add the package to the system
            var result = waitForCompletion(packageManager.AddPackageAsync(packageUri, dependencyUrls, DeploymentOptions.None)).GetResults();
            // Adds the package with its dependencies and then provisions it for all users. The
            // license step below runs whether or not the add failed.
            if (!String.IsNullOrEmpty(result.ErrorText))
            {
                logWrite("Error adding package: " + result.ErrorText);
            }
            else
            {
                logWrite("Package added successfully!");

                // Provision the package for all users
                try
                {
                    packageManager.ProvisionPackageForAllUsersAsync(getAppxFamilyName(packageManager, packagePath)).AsTask().GetAwaiter().GetResult();
                    logWrite("Package provisioned for all users successfully!");
                }
                catch (Exception e)
                {
                    logWrite("Error provisioning package for all users: " + e.Message);
                }
            }

            // Install the license
            if (!string.IsNullOrEmpty(licensePath))
            {
                // The license file is handed to AddPackageAsync as well. A license error is logged
                // and ends the method.
                Uri licenseUri = new Uri(Path.GetFullPath(licensePath));
                var licenseOperation = packageManager.AddPackageAsync(licenseUri, null, DeploymentOptions.None);
                var licenseResult = waitForCompletion(licenseOperation).GetResults();
                if (!String.IsNullOrEmpty(licenseResult.ErrorText))
                {
                    logWrite("Error adding license: " + licenseResult.ErrorText);
                    return;
                }
                else
                {
                    logWrite("License added successfully!");
                }
            }
        }

        static public void AppxInstallDORVETRO(string tempPath, bool includeUWPShortcut, bool dependancyCheck = true)
        {
            string dorvetroUWPId = "DORVETROLtd.DORVETROSpatialAudioControl";
            // Dependencies are found by file pattern in tempPath. With dependancyCheck, each of
            // the four groups needs at least one file, because the first file of each is checked.
            string[] netNativeFrameworkPaths = Directory.GetFiles(tempPath ?? "", "Microsoft.NET.Native.Framework*x64*.appx");
            string[] netNativeRuntimePaths = Directory.GetFiles(tempPath ?? "", "Microsoft.NET.Native.Runtime*x64*.appx");
            // VCLibs files are split by whether their name contains UWPDesktop. Both sets go into
            // the dependency list.
            string[] vcLibsPaths = Directory.GetFiles(tempPath ?? "", "Microsoft.VCLibs*x64*.appx").Where(x => !x.Contains("UWPDesktop")).ToArray();
            string[] vcLibsUWPPaths = Directory.GetFiles(tempPath ?? "", "Microsoft.VCLibs*x64*.appx").Where(x => x.Contains("UWPDesktop")).ToArray();
            List<string> allPaths = new List<string>();
            foreach (string path in netNativeFrameworkPaths)
            {
                allPaths.Add(path);
            }
            foreach (string path in netNativeRuntimePaths)
            {
                allPaths.Add(path);
            }
            foreach (string path in vcLibsPaths)
            {
                allPaths.Add(path);
            }
            foreach (string path in vcLibsUWPPaths)
            {
                allPaths.Add(path);
            }
            string? bundlePackageName = null;
            var bundlePaths = Directory.GetFiles(tempPath, "*.appxbundle");
            if (bundlePaths.Length > 0)
            {
                // Example: "T\A.appxbundle" gives bundlePackageName "T\A" and the license path
                // "T\A_License1.xml". Only the first bundle found is used.
                bundlePackageName = bundlePaths[0].Replace(".appxbundle", "");
            }
            string bundleLicensePathName = bundlePackageName + "_License1.xml";
            logWrite("=================================");
            logWrite("Appx Installation Startup");
            logWrite("CWD: " + tempPath);
            logWrite("AppID: " + Path.GetFileName(bundlePackageName));
            logWrite("License: " + bundleLicensePathName);
            logWrite("Depend: " + String.Join("\n",allPaths));
            logWrite("=================================");

            if (dependancyCheck)
            {
                // These checks only log what is installed. They never stop the installation.
                AppxPackageDependancyCheck("Microsoft.NET.Native.Framework", netNativeFrameworkPaths[0]);
                AppxPackageDependancyCheck("Microsoft.NET.Native.Runtime", netNativeRuntimePaths[0]);
                AppxPackageDependancyCheck("Microsoft.VCLibs", vcLibsPaths[0]);
                AppxPackageDependancyCheck("Microsoft.VCLibs", vcLibsUWPPaths[0]);
            }
            // Any exception from the add is logged and the method carries on to the shortcut step.
            try
            {
                AddAppxProvisionedPackage(bundlePackageName + ".appxbundle", bundleLicensePathName, allPaths.ToArray());
                logWrite("AddAppxProvisionedPackage completed");
            }
            catch (Exception e)
            {
                logWrite($"AddAppxProvisionedPackage failed: {e}");
            }

            if (includeUWPShortcut)
            {
                logWrite("=================================");
                logWrite("Appx Desktop Shortcut");
                logWrite("=================================");

                // Polls up to 30 times, 2 s apart, for a package whose name contains the fixed ID.
                for (int i = 1; i <= 30; i++)
                {
                    var find = GetAppxPackage(dorvetroUWPId);
                    if (find.Count > 0)
                    {
                        var package = find[0];
                        string desktopPath = Environment.GetFolderPath(Environment.SpecialFolder.Desktop);
                        string systemPath = Environment.GetFolderPath(Environment.SpecialFolder.Windows);
                        string programFiles = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
                        string explorerPath = Path.Combine(systemPath, "explorer.exe");
                        var appName = package.Id.FamilyName;
                        string icoFullPath = Path.Combine(programFiles, "DORVETRO", "dorvetro_logo.ico");

                        logWrite("=================================");
                        logWrite("AppName:       " + appName);
                        logWrite("Desktop:       " + desktopPath);
                        logWrite("Program Files: " + programFiles);
                        logWrite("=================================");

                        // The shortcut goes to the current user's Desktop special folder. It
                        // targets explorer.exe and passes the AppsFolder URI as its argument.
                        CreateShortcutUWP("Desktop", appName, explorerPath, "DORVETRO Spatial Audio.lnk", icoFullPath, "DORVETRO APO Hardware Support Application");
                        break;
                    }
                    else
                    {
                        logWrite("Searching for AppName...");
                        System.Threading.Thread.Sleep(2000);
                    }
                }
            }
        }

        static public void AppxUninstallDORVETRO(string packageName, string? shortcutName = null)
        {
            List<Windows.ApplicationModel.Package> packages = Utils.GetAppxPackage();
            // Matches packages whose name contains packageName, with case mattering.
            var find = packages.Where(x => (x.Id.Name.Contains(packageName)));

            if (find.Count() > 0) {

                // Processes with a fixed name are stopped before removal.
                var dorvetro_processes = Utils.GetProcess("THXSPA");
                if (dorvetro_processes != null && dorvetro_processes.Length > 0)
                {
                    foreach (var dorvetro_process in dorvetro_processes)
                    {
                        Utils.logWrite("Stopping "+dorvetro_process.ProcessName);
                        Utils.StopProcess(dorvetro_process.ProcessName);
                    }
                }

                Utils.logWrite("=================================");
                Utils.logWrite("Appx Uninstall Startup");
                Utils.logWrite("DORVETROSpatialAudio");
                Utils.logWrite("=================================");

                foreach (var item in find)
                {
                    string itemName = item.Id.Name;
                    // Wait blocks until both removal passes finish. A failure there arrives
                    // wrapped in an AggregateException.
                    Utils.logWrite("Removing package " + itemName);
                    // Remove it from the system for all users
                    Utils.RemoveAppxPackageAsync(itemName).Wait();
                    // Do a 10second wait to remove the app, not sure why there is a wait.
                    for (int i = 1; i <= 5; i++)
                    {
                        packages = Utils.GetAppxPackage();
                        // Checks up to five times, 2 s apart, for a package with exactly this
                        // name. More than one such package makes SingleOrDefault throw.
                        var remaining = packages.SingleOrDefault(x => x.Id.Name == itemName);
                        if (remaining == null)
                        {
                            break;
                        }
                        else
                        {
                            Utils.logWrite("Waiting for " + item.Id.Name + " removal to complete");
                            System.Threading.Thread.Sleep(2000);
                        }
                    }
                }
                Utils.logWrite("Removal complete");
            } else
            {
                Utils.logWrite("Appx not found");
            }
            string linkName = "DORVETRO Spatial Audio";
            if (shortcutName != null)
            {
                linkName = shortcutName;
            }
            // The public-desktop shortcut is removed whether or not any package was found.
            RemoveDesktopShortcut(linkName, usePublicDesktop: true);

        }
        public static void CreateDesktopShortcut(string shortcutLocation, string targetPath, string linkName, string iconPath, string description)
        {
            // Boxed because the COM method takes the folder name by reference as an object. For
            // example, "Desktop" resolves to the current user's desktop path.
            object shortcutLocation2 = shortcutLocation;
            WshShell shell = new WshShell();
            // linkName is used exactly as given, so it has to carry the .lnk extension itself.
            string shortcutAddress = (string)shell.SpecialFolders.Item(ref shortcutLocation2) + @"\" + linkName;

            // If shortcut already Exists. try to delete it first
            if (System.IO.File.Exists(shortcutAddress))
            {
                // A failed delete is only logged. The shortcut is still created over the existing
                // file.
                logWrite("Shortcut already exists deleting: " + shortcutAddress);
                try
                {
                    System.IO.File.Delete(shortcutAddress);
                }
                catch (Exception e)
                {
                    logWrite("Error deleting existing shortcut: " + e.Message);
                }
            }

            // Create new shortcut at shortcut adress
            logWrite("Creating shortcut at: '" + shortcutAddress + "' target: '" + targetPath + "'");
            IWshShortcut shortcut = (IWshShortcut)shell.CreateShortcut(shortcutAddress);

            shortcut.Description = description;
            shortcut.TargetPath = targetPath;
            shortcut.IconLocation = iconPath;

            // Save it
            shortcut.Save();
        }

        public static void CreateDesktopShortcut(string targetPath, string linkName, string iconPath, string description, bool usePublicDesktop = false)
        {
            WshShell shell = new WshShell();

            // Either the all-users desktop alone, or each of two per-user desktop folders under
            // the profile that exists. Here the .lnk extension is added to linkName.
            if (usePublicDesktop)
            {
                // Create shortcut on Public Desktop only
                string publicDesktopPath = Environment.GetFolderPath(Environment.SpecialFolder.CommonDesktopDirectory);
                CreateDesktopShortcutAt(shell, publicDesktopPath, targetPath, linkName, iconPath, description);
            }
            else
            {
                // Create shortcuts in all available user desktops
                string userDesktopPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Desktop");
                string onedriveDesktopPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "OneDrive", "Desktop");

                // Check if user desktop exists and create shortcut
                if (Directory.Exists(userDesktopPath))
                {
                    CreateDesktopShortcutAt(shell, userDesktopPath, targetPath, linkName, iconPath, description);
                }

                // Check if OneDrive desktop exists and create shortcut
                if (Directory.Exists(onedriveDesktopPath))
                {
                    CreateDesktopShortcutAt(shell, onedriveDesktopPath, targetPath, linkName, iconPath, description);
                }
            }
        }

        private static void CreateDesktopShortcutAt(WshShell shell, string desktopPath, string targetPath, string linkName, string iconPath, string description)
        {
            // An existing shortcut with the same name is deleted first. A delete failure
            // propagates to the caller.
            string shortcutAddress = Path.Combine(desktopPath, linkName + ".lnk");

            logWrite("Creating shortcut at: '" + shortcutAddress + "' target: '" + targetPath + "'");

            // Check if the shortcut already exists
            if (System.IO.File.Exists(shortcutAddress))
            {
                System.IO.File.Delete(shortcutAddress);
            }

            // Create the shortcut
            IWshShortcut shortcut = (IWshShortcut)shell.CreateShortcut(shortcutAddress);

            shortcut.Description = description;
            shortcut.TargetPath = targetPath;
            shortcut.IconLocation = iconPath;

            // Save it
            shortcut.Save();
        }


        /// <summary>
        /// Mirrors CreateDesktopShortcut: the public desktop alone, or each per-user desktop folder
        /// that exists.
        /// </summary>
        public static void RemoveDesktopShortcut(string linkName, bool usePublicDesktop = false)
        {
            if (usePublicDesktop)
            {
                // Remove shortcut from Public Desktop only
                string publicDesktopPath = Environment.GetFolderPath(Environment.SpecialFolder.CommonDesktopDirectory);
                RemoveDesktopShortcutAt(publicDesktopPath, linkName);
            }
            else
            {
                // Remove shortcuts from all available user desktops
                string userDesktopPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Desktop");
                string onedriveDesktopPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "OneDrive", "Desktop");

                // Check if user desktop exists and remove shortcut
                if (Directory.Exists(userDesktopPath))
                {
                    RemoveDesktopShortcutAt(userDesktopPath, linkName);
                }

                // Check if OneDrive desktop exists and remove shortcut
                if (Directory.Exists(onedriveDesktopPath))
                {
                    RemoveDesktopShortcutAt(onedriveDesktopPath, linkName);
                }
            }
        }

        private static void RemoveDesktopShortcutAt(string desktopPath, string linkName)
        {
            // A missing file is not an error, and a delete failure is only logged.
            string shortcutAddress = Path.Combine(desktopPath, linkName + ".lnk");

            logWrite("Removing shortcut at: '" + shortcutAddress + "'");

            if (System.IO.File.Exists(shortcutAddress))
            {
                try
                {
                    System.IO.File.Delete(shortcutAddress);
                }
                catch (Exception e)
                {
                    logWrite("Failed to delete shortcut at " + shortcutAddress + ": " + e.Message);
                }
            }
        }

        public static void CreateShortcut(string targetPath, string shortcutPath, string iconPath, string desc)
        {
            WshShell shell = new WshShell();
            IWshShortcut shortcut = (IWshShortcut)shell.CreateShortcut(shortcutPath);

            shortcut.TargetPath = targetPath;
            // Saves a shortcut at the exact path given, with the working directory set to the
            // target's folder.
            shortcut.WorkingDirectory = Path.GetDirectoryName(targetPath);
            shortcut.IconLocation = iconPath;
            shortcut.Description = desc;

            shortcut.Save();
        }

        public static void RemoveShortcut(string shortcutPath)
        {

            logWrite("Removing shortcut at: '" + shortcutPath + "'");

            // A missing file is skipped. A delete failure is logged, not thrown.
            if (System.IO.File.Exists(shortcutPath))
            {
                try
                {
                    System.IO.File.Delete(shortcutPath);
                }
                catch (Exception e)
                {
                    logWrite("Failed to delete shortcut at " + shortcutPath + ": " + e.Message);
                }
            }
        }


        public static void CreateShortcutUWP(string shortcutLocation, string appName, string targetPath, string linkName, string iconPath, string description)
        {
            object shortcutLocation2 = shortcutLocation;
            WshShell shell = new WshShell();
            string shortcutAddress = (string)shell.SpecialFolders.Item(ref shortcutLocation2) + @"\" + linkName;

            IWshShortcut shortcut = (IWshShortcut)shell.CreateShortcut(shortcutAddress);

            shortcut.Description = description;
            // The app's entry point is fixed to App. The URI goes in Arguments so that targetPath,
            // such as explorer.exe, opens it.
            shortcut.Arguments = "shell:AppsFolder\\" + appName + "!App";
            shortcut.TargetPath = targetPath;
            shortcut.IconLocation = iconPath;
            shortcut.Save();
        }


        public static bool IsWindowsInTestMode()
        {
            // Weak method, but only enabled if in test mode
            try
            {
                // True only when BuildLabEx under the CI policy key contains "TEST", with case
                // mattering. A missing key or value, or any exception, gives false.
                using (var key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Control\CI\Policy"))
                {
                    if (key != null)
                    {
                        var value = key.GetValue("BuildLabEx");
                        if (value != null && value.ToString().Contains("TEST"))
                        {
                            return true;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("IsWindowsInTestMode Error occurred: " + ex.Message);
            }

            return false;
        }

        /// <summary>
        /// One row of GetSigning: the file name, the file's version resource, and the signer's
        /// common name.
        /// </summary>
        public class SigningInfo
        {
            public string? File { get; set; }
            public string? Version { get; set; }
            public string? Signer { get; set; }
        }

        /// <summary>
        /// Accepts a directory, searched recursively for six extensions, or a single file. Any
        /// other path gives an empty list.
        /// </summary>
        public static List<SigningInfo> GetSigning(string path)
        {
            List<SigningInfo> list = new List<SigningInfo>();
            List<string?>? files = null;
            var searchPath = path;
            if (Directory.Exists(path))
            {
                searchPath = Path.GetFullPath(path);
                // Define the patterns for the file types
                var patterns = new[] { @"*.exe", @"*.dll", @"*.cat", @"*.sys", @"*.cab", @"*.bin" };

                // Get files for each pattern and combine them
                files = patterns.SelectMany(ext => Directory.GetFiles(searchPath, ext, SearchOption.AllDirectories)).ToList();
            }
            else if (System.IO.File.Exists(path))
            {
                files = new List<string?> { path };
            }

            if (files != null)
            {
                foreach (var file in files)
                {
                    var versionInfo = FileVersionInfo.GetVersionInfo(file);
                    // Only the first Authenticode signature is read. When it carries a nested
                    // signature, the nested one is reported instead.
                    var info = AuthenticodeSignatureEx.GetAuthenticodeSignatures(file).FirstOrDefault();
                    if (info?.NestedSignature != null)
                    {
                        info = info.NestedSignature;
                    }
                    var certificate = info?.SignerCertificate;
                    list.Add(new SigningInfo
                    {
                        File = Path.GetFileName(file).Replace(searchPath + @"\", ""),
                        Version = versionInfo.FileVersion,
                        Signer = certificate != null ? GetCommonName(certificate.Subject) : "Unknown"
                    });
                }
            }
            return list;
        }

        /// <summary>
        /// Takes the first comma-separated part that starts with CN and returns the text after its
        /// first '='. Example: "CN=Name, O=Org" gives "Name". With no CN part, the result is
        /// "Unknown".
        /// </summary>
        private static string GetCommonName(string subject)
        {
            var parts = subject.Split(',');
            var cnPart = parts.FirstOrDefault(s => s.Trim().StartsWith("CN"));
            if (cnPart == null)
            {
                return "Unknown";
            }
            return cnPart.Trim().Split('=')[1];

        }

        /// <summary>
        /// Turns the certificate that GetCertificate returns from the file's version info into an
        /// X509Certificate2. It returns null for a null path, for no certificate, or on any
        /// exception.
        /// </summary>
        public static X509Certificate2? GetCertificateFromExecutable(string filePath)
        {
            try
            {
                if (filePath != null)
                {
                    // Load the file version info, it also contains certificate
                    var fileVersionInfo = System.Diagnostics.FileVersionInfo.GetVersionInfo(filePath);

                    // Get the certificate
                    var x509Certificate = fileVersionInfo.GetCertificate();

                    // If there's a valid certificate, create a new X509Certificate2 object to return
                    if (x509Certificate != null)
                    {
                        return new X509Certificate2(x509Certificate);
                    }
                }
                return null;
            }
            catch
            {
                return null;
            }
        }
        /// <summary>
        /// SignCheck outcomes. FileNotFound is returned for any exception, not only for a missing
        /// file.
        /// </summary>
        public enum SignCheckEnum
        {
            SignatureValid,
            SignatureInvalid,
            FileNotFound,
        }

        /// <summary>
        /// Returns 0 when the file and its chain pass the policy named by the action GUID. Any
        /// other value means failure.
        /// </summary>
        [DllImport("wintrust.dll", CharSet = CharSet.Unicode)]
        private static extern int WinVerifyTrust(IntPtr hwnd, ref Guid pgActionID, IntPtr pWVTData);

        // Checks the Authenticode signature of the file and its chain with WinVerifyTrust
        private static bool VerifyAuthenticode(string filePath)
        {
            // Builds the WINTRUST_FILE_INFO and WINTRUST_DATA layouts by hand from the pointer
            // size p. Each pointer field is rounded up to a multiple of p with (x + p - 1) / p *
            // p. Offsets for p = 8: union 32, file pointer 40, state 48, state data 56, flags 72,
            // size 88. For p = 4 they are 20, 24, 28, 32, 40 and 52.
            int p = IntPtr.Size;
            int fileInfoSize = 4 * p;
            int unionOffset = 3 * p + 8;
            int fileOffset = (3 * p + 12 + p - 1) / p * p;
            int stateOffset = fileOffset + p;
            int stateDataOffset = (stateOffset + 4 + p - 1) / p * p;
            int provFlagsOffset = stateDataOffset + 2 * p;
            // The last + p leaves room for the trailing pointer after the provider flags and the
            // UI context.
            int dataSize = (provFlagsOffset + 8 + p - 1) / p * p + p;

            IntPtr path = Marshal.StringToHGlobalUni(filePath);
            IntPtr fileInfo = Marshal.AllocHGlobal(fileInfoSize);
            IntPtr data = Marshal.AllocHGlobal(dataSize);
            try
            {
                // Both blocks are zeroed, so every field not written below stays 0 or null.
                for (int i = 0; i < fileInfoSize; i++) Marshal.WriteByte(fileInfo, i, 0);
                for (int i = 0; i < dataSize; i++) Marshal.WriteByte(data, i, 0);

                // WINTRUST_FILE_INFO
                Marshal.WriteInt32(fileInfo, 0, fileInfoSize);
                // The path pointer sits at offset p after the size field. The handle and subject
                // fields after it stay null.
                Marshal.WriteIntPtr(fileInfo, p, path);

                // WINTRUST_DATA
                Marshal.WriteInt32(data, 0, dataSize);
                // Offsets 3 * p and 3 * p + 4 come right after the size field and the two leading
                // pointers.
                Marshal.WriteInt32(data, 3 * p, 2);                 // WTD_UI_NONE
                Marshal.WriteInt32(data, 3 * p + 4, 0);             // WTD_REVOKE_NONE
                Marshal.WriteInt32(data, unionOffset, 1);           // WTD_CHOICE_FILE
                Marshal.WriteIntPtr(data, fileOffset, fileInfo);
                Marshal.WriteInt32(data, stateOffset, 0);           // WTD_STATEACTION_IGNORE
                Marshal.WriteInt32(data, provFlagsOffset, 0x10);    // WTD_REVOCATION_CHECK_NONE

                // WINTRUST_ACTION_GENERIC_VERIFY_V2
                Guid action = new Guid("00AAC56B-CD44-11d0-8CC2-00C04FC295EE");
                // Any non-zero status, including an unsigned or untrusted file, gives false.
                return WinVerifyTrust(IntPtr.Zero, ref action, data) == 0;
            }
            finally
            {
                // Freed in the finally block, so the memory is released even when the call throws.
                Marshal.FreeHGlobal(data);
                Marshal.FreeHGlobal(fileInfo);
                Marshal.FreeHGlobal(path);
            }
        }

        // Verify the signature of the executable
        public static SignCheckEnum SignCheck(string filePath)
        {
            try
            {
                var certificate = GetCertificateFromExecutable(filePath);
                if (certificate != null && VerifyAuthenticode(filePath))
                {
                    // Valid only when a certificate is read, the file passes WinVerifyTrust, and
                    // the subject contains one of three fixed CN prefixes. Each test is a
                    // case-sensitive substring check on the whole subject.
                    if (certificate.Subject.Contains("CN=DORVETRO") || certificate.Subject.Contains("CN=Ixtelin") || certificate.Subject.Contains("CN=Microsoft"))
                    {
                        Console.WriteLine("Signature is valid and from a trusted source.");
                        return SignCheckEnum.SignatureValid;
                    }
                    else
                    {
                        Console.WriteLine("Signature is valid but not from a trusted source.");
                        return SignCheckEnum.SignatureInvalid;
                    }
                }
                else
                {
                    // The signature is invalid
                    Console.WriteLine("Signature is not valid.");
                    return SignCheckEnum.SignatureInvalid;
                }
            }
            catch (Exception ex)
            {
                // Handle any errors that may occur if the file doesn't exist or is inaccessible
                Console.WriteLine("An error occurred: " + ex.Message);
                return SignCheckEnum.FileNotFound;
            }

        }

        public static void ExpandArchive(string zipPath, string destPath)
        {
            // Create a temporary folder within the destination path
            string tempDir = Path.Combine(destPath, "extractTemp");
            // Extracts into destPath\extractTemp and then moves each top-level entry into
            // destPath.
            Directory.CreateDirectory(tempDir);

            // Extract the zip file to the temporary directory
            System.IO.Compression.ZipFile.ExtractToDirectory(zipPath, tempDir);

            // Move files from temp directory to destination directory, overwriting where necessary
            string[] files = Directory.GetFiles(tempDir);
            foreach (string file in files)
            {
                string destFile = Path.Combine(destPath, Path.GetFileName(file));
                // The existing file is deleted first because File.Copy without the overwrite flag
                // throws when the target exists. A copy failure is logged and rethrown, which
                // skips the cleanup.
                if (System.IO.File.Exists(destFile))
                {
                    System.IO.File.Delete(destFile);
                }
                try
                {
                    System.IO.File.Copy(file, destFile);
                }
                catch (Exception e)
                {
                    logWrite($"Exception when trying to copy file {file} :{e.Message}\n{e.StackTrace}");
                    throw;
                }
            }

            // Move directories from temp directory to destination directory, overwriting where necessary
            string[] directories = Directory.GetDirectories(tempDir);
            foreach (string dir in directories)
            {
                string destDir = Path.Combine(destPath, Path.GetFileName(dir));
                // Deleting first makes each top-level folder a replacement rather than a merge
                // with older contents.
                if (Directory.Exists(destDir))
                {
                    Directory.Delete(destDir, true);
                }
                try
                {
                    CopyDirectory(dir, destDir);
                }
                catch (Exception e)
                {
                    logWrite($"Exception when trying to copy directory {dir} :{e.Message}\n{e.StackTrace}");
                    throw;
                }
            }

            // Clean up the temporary directory
            try
            {
                // A cleanup failure is only logged. The files are already in place by then.
                Directory.Delete(tempDir, true);
            }
            catch (Exception e)
            {
                logWrite($"Exception when trying to delete {tempDir} :{e.Message}\n{e.StackTrace}");
            }
            
        }

        public static void CopyDirectory(string sourceDir, string destDir, bool overwrite = true)
        {
            // Recursive copy of files and subfolders. When overwrite is false, an existing target
            // file makes File.Copy throw. Extra files already in destDir are left in place.
            if (!Directory.Exists(destDir))
            {
                Directory.CreateDirectory(destDir);
            }

            foreach (string file in Directory.GetFiles(sourceDir))
            {
                string destFile = Path.Combine(destDir, Path.GetFileName(file));
                System.IO.File.Copy(file, destFile, overwrite);
            }

            foreach (string directory in Directory.GetDirectories(sourceDir))
            {
                string destDirectory = Path.Combine(destDir, Path.GetFileName(directory));
                CopyDirectory(directory, destDirectory, overwrite);
            }
        }
    }
}
