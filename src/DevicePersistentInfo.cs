using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json;

namespace Matrox.Components
{
    /// <summary>
    /// The device's component versions and named values (such as Manufacturer), kept as JSON in
    /// firmware/info3.gg on the rw partition, /rw/firmware/info3.gg on the running board.
    /// </summary>
    public class DevicePersistentInfo
    {
        private const string InfoFile = "/firmware/info3.gg";
        private readonly MatroxSv2Firmware firmware;

        public Dictionary<string, string> ComponentVersions { get; set; } = new Dictionary<string, string>();
        public Dictionary<string, string> Values { get; set; } = new Dictionary<string, string>();

        [JsonIgnore]
        public bool ComponentListChanged { get; set; }

        public DevicePersistentInfo(MatroxSv2Firmware firmware)
        {
            this.firmware = firmware;
            if (File.Exists("/rw" + InfoFile))
            {
                JsonConvert.PopulateObject(File.ReadAllText("/rw" + InfoFile), this);
            }
        }

        /// <summary>
        /// The recorded version, or an empty string when none is.
        /// </summary>
        public string GetComponentVersion(string name)
        {
            string version;
            return ComponentVersions.TryGetValue(name, out version) ? version : string.Empty;
        }

        public void SetComponentVersion(string name, string version)
        {
            ComponentVersions[name] = version;
            ComponentListChanged = true;
        }

        /// <summary>
        /// The value, or null when none is kept.
        /// </summary>
        public string GetValue(string name)
        {
            string value;
            return Values.TryGetValue(name, out value) ? value : null;
        }

        public void SetValue(string name, string value)
        {
            Values[name] = value;
            ComponentListChanged = true;
        }

        /// <summary>
        /// Writes the file on the rw partition (the second) of devicePath when something changed.
        /// </summary>
        public void CommitChangesToFile(string devicePath)
        {
            if (ComponentListChanged)
            {
                string mountFolder = firmware.MountPartition(devicePath + (devicePath.StartsWith("/dev/sd") ? "2" : "p2"), true);
                if (!string.IsNullOrWhiteSpace(mountFolder))
                {
                    File.WriteAllText(mountFolder.TrimEnd('/') + InfoFile, JsonConvert.SerializeObject(this, Formatting.Indented));
                    ComponentListChanged = false;
                }
            }
        }
    }
}
