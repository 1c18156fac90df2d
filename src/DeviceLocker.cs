using System.IO;

namespace Matrox.Components
{
    /// <summary>
    /// The device lock: the file /rw/firmware/lock holds the address of the updater that locked the
    /// device.
    /// </summary>
    public class DeviceLocker
    {
        private const string LockFile = "/rw/firmware/lock";

        /// <summary>
        /// The address holding the lock, or an empty string when the device is free.
        /// </summary>
        public string LockAddress
        {
            get { return File.Exists(LockFile) ? File.ReadAllText(LockFile).Trim() : string.Empty; }
        }

        public bool IsLocked
        {
            get { return LockAddress != string.Empty; }
        }

        /// <summary>
        /// Fails only when another address holds the lock and takeOver is false.
        /// </summary>
        public bool Lock(string address, bool takeOver)
        {
            string holder = LockAddress;
            if (holder != string.Empty && holder != address && !takeOver)
            {
                return false;
            }

            File.WriteAllText(LockFile, address);
            return true;
        }

        public void Unlock()
        {
            File.Delete(LockFile);
        }
    }
}
