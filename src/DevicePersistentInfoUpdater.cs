using Matrox;

namespace Utilities.Device
{
    /// <summary>
    /// Reads values kept in the persistent information of a device's firmware.
    /// </summary>
    public class DevicePersistentInfoUpdater
    {
        private readonly MatroxSv2Firmware firmware;

        public DevicePersistentInfoUpdater(MatroxSv2Firmware firmware)
        {
            this.firmware = firmware;
        }

        public string GetValueFromCombinedPersistentInfo(string name, string defaultValue)
        {
            return firmware.DevicePersistentInfo.GetValue(name) ?? defaultValue;
        }
    }
}
