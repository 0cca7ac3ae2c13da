// Stand-in for the maker's DORVETRO.CM device-tree library (on Windows a wrapper over cfgmgr32).
// There is no device tree here: the devices are read from the JSON file that the environment
// variable DORVETRO_DEVICES names (unset, or no such file: no devices). The file is a list of
// device nodes; each node has "Class" (e.g. "Media"), the DeviceNode fields below and "Children".
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json;

namespace DORVETRO.CM
{
    public enum ProblemCode : uint
    {
        CM_PROB_NONE = 0,
    }

    /// <summary>
    /// The factory that device-property queries are made through; every query needs it set.
    /// </summary>
    public class PropertyKeyFactory
    {
    }

    public static class PropertyKey
    {
        public static PropertyKeyFactory? Factory { get; set; }
    }

    public class ExtensionInf
    {
        public string Provider { get; set; } = "";
        public string InfPath { get; set; } = "";
        public string OriginalName { get; set; } = "";
        public string HardwareId { get; set; } = "";
    }

    public class DeviceNode
    {
        private uint problemCode;

        public string Class { get; set; } = "";
        public string InstanceID { get; set; } = "";
        public string[] HardwareIds { get; set; } = Array.Empty<string>();
        public string FriendlyName { get; set; } = "";
        public string Manufacturer { get; set; } = "";
        public string DriverProvider { get; set; } = "";
        public string DriverInfPath { get; set; } = "";
        public string Version { get; set; } = "";
        public bool IsPresent { get; set; } = true;
        public List<ExtensionInf> ExtensionInfs { get; set; } = new List<ExtensionInf>();
        public List<DeviceNode> Children { get; set; } = new List<DeviceNode>();

        [JsonIgnore]
        public DeviceNode? Parent { get; internal set; }

        /// <summary>
        /// As with cfgmgr32, a device that is not present has no problem code to read.
        /// </summary>
        public uint ProblemCode
        {
            get => IsPresent ? problemCode : throw new InvalidOperationException($"{InstanceID} is not present");
            set => problemCode = value;
        }

        /// <summary>
        /// The instance ID up to its first backslash, e.g. "USB" for "USB\VID_1&amp;PID_2\3".
        /// </summary>
        [JsonIgnore]
        public string EnumeratorName => InstanceID.Split('\\')[0];

        public static DeviceNode? GetByInstanceId(string instanceId)
        {
            return DeviceTree.Load().FirstOrDefault(node => string.Equals(node.InstanceID, instanceId, StringComparison.OrdinalIgnoreCase));
        }
    }

    public class DeviceClass
    {
        public static readonly DeviceClass Media = new DeviceClass("Media");
        public static readonly DeviceClass AudioProcessingObject = new DeviceClass("AudioProcessingObject");
        public static readonly DeviceClass SoftwareComponent = new DeviceClass("SoftwareComponent");

        private readonly string name;

        private DeviceClass(string name)
        {
            this.name = name;
        }

        /// <summary>
        /// Every node of this class at any depth, read anew from the device file.
        /// </summary>
        public List<DeviceNode> Devices => DeviceTree.Load().Where(node => string.Equals(node.Class, name, StringComparison.OrdinalIgnoreCase)).ToList();
    }

    internal static class DeviceTree
    {
        /// <summary>
        /// Reads the device file and returns all of its nodes, parents before children.
        /// </summary>
        internal static List<DeviceNode> Load()
        {
            if (PropertyKey.Factory == null)
            {
                throw new InvalidOperationException("DORVETRO.CM.PropertyKey.Factory must be set before a device query");
            }
            var all = new List<DeviceNode>();
            string? path = Environment.GetEnvironmentVariable("DORVETRO_DEVICES");
            if (string.IsNullOrEmpty(path) || !File.Exists(path))
            {
                return all;
            }
            var roots = JsonConvert.DeserializeObject<List<DeviceNode>>(File.ReadAllText(path)) ?? new List<DeviceNode>();
            Flatten(roots, null, all);
            return all;
        }

        private static void Flatten(List<DeviceNode> nodes, DeviceNode? parent, List<DeviceNode> all)
        {
            foreach (var node in nodes)
            {
                node.Parent = parent;
                all.Add(node);
                Flatten(node.Children, node, all);
            }
        }
    }
}
