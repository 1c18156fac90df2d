/*
 * Wraps an SV2 board's firmware object and passes locking, update checks and updates straight to
 * it, while the tool copy and product-information steps run shell commands through it.
 * GetProductInformation runs MtxParFile from /tmp/tools, so CopyTools has to run first on the
 * board. The PAR file gives the identity fields and each thermal zone gives one temperature.
 */
using System.Collections.Generic;
using System.IO;
using Utilities.Device;

namespace Matrox
{
    /// <summary>
    /// An SV2 board, reached through its firmware's shell commands.
    /// </summary>
    public class MatroxSv2Device
    {
        /// <summary>
        /// The lock holder name this board writes; after an update the tests read "local" from
        /// rw/firmware/lock.
        /// </summary>
        private const string SystemAddress = "local";

        public MatroxSv2Firmware Firmware { get; protected set; }

        public bool Lock()
        {
            return Firmware.Lock(SystemAddress);
        }

        public void Unlock()
        {
            Firmware.Unlock();
        }

        public UpdateReturnState CanUpdate(MatroxSv2FirmwareComponents.UpdatePackageContents package, UpdateParameters parameters)
        {
            return Firmware.CanUpdate(package, parameters);
        }

        public UpdateReturnState PerformUpdate(MatroxSv2FirmwareComponents.UpdatePackageContents package, UpdateParameters parameters)
        {
            return Firmware.PerformUpdate(package, parameters);
        }

        /// <summary>
        /// Keeps the board's own tools in /tmp/tools while its root partitions are rewritten.
        /// </summary>
        public void CopyTools()
        {
            // mkdir -p lets a repeated call succeed when the folder already exists, and cp -f
            // overwrites tools left from an earlier run.
            Firmware.RunCommand("mkdir -p /tmp/tools ; cp -f /usr/local/bin/* /tmp/tools/");
        }

        /// <summary>
        /// The identity from the PAR file and the temperatures of the thermal zones: the first zone
        /// is the SV2, every further one an FPGA. Never null; missing fields are empty.
        /// </summary>
        public ProductInformation GetProductInformation()
        {
            ProductInformation productInformation = new ProductInformation();
            List<string> response;
            // The PAR file is written to /tmp/parfile and then printed, so each output line is one
            // key=value pair.
            Firmware.RunCommand("/tmp/tools/MtxParFile -o /tmp/parfile ; cat /tmp/parfile", out response);
            foreach (string line in response)
            {
                // Splitting into at most 2 parts keeps any '=' inside a value, and a line without
                // '=' gives an empty value. Keys not listed below are ignored.
                string[] parts = line.Split(new char[] { '=' }, 2);
                string value = parts.Length > 1 ? parts[1].Trim() : string.Empty;
                switch (parts[0].Trim())
                {
                    case "PcbNumber":
                        productInformation.PcbNumber = value;
                        break;
                    case "SubsysID":
                        productInformation.SubsysID = value;
                        break;
                    case "SerialNumber":
                        productInformation.SerialNumber = value;
                        break;
                    case "ProductIdentifier":
                        productInformation.ProductIdentifier = value;
                        break;
                }
            }

            // Each zone prints as type=temp, with temp in millidegrees, in the order the shell
            // expands the thermal_zone names.
            Firmware.RunCommand("for zone in /sys/class/thermal/thermal_zone* ; do echo \"$(cat $zone/type)=$(cat $zone/temp)\" ; done", out response);
            foreach (string line in response)
            {
                // A type that contains '=' gives more than 2 parts, and that zone is skipped, as
                // is any temp that does not parse.
                string[] parts = line.Split('=');
                int milliDegrees;
                if (parts.Length == 2 && int.TryParse(parts[1], out milliDegrees))
                {
                    // Integer division truncates: 45678 gives "45 C".
                    string temperature = (milliDegrees / 1000) + " C";
                    // The first zone that parses fills Sv2Temperature, and each later one is added
                    // to the FPGA list under its zone type.
                    if (productInformation.Sv2Temperature == string.Empty)
                    {
                        productInformation.Sv2Temperature = temperature;
                    }
                    else
                    {
                        productInformation.FpgaTemperatureList.Add(new NameValuePair { Name = parts[0], Value = temperature });
                    }
                }
            }

            return productInformation;
        }

        /// <summary>
        /// Static, so a caller can test for the marker file without a device object.
        /// </summary>
        public static bool BoardInTestMode()
        {
            return File.Exists("/rw/config/testmode");
        }
    }
}
