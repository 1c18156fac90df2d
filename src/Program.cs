/*
 * Runs a local firmware update or check on a Linux device. Main takes its options from the command
 * line, or from the saved /rw/firmware/cmd file when there are none, and may hand off to a service
 * restart. Before any update work it claims a single-instance lock file, which LockFileThread
 * keeps fresh through a shared volatile flag until Main stops it. It then locks the device, keeps
 * retry state in files under /rw/firmware, identifies the board, picks the first matching update
 * package, and checks or updates it, encoding the outcome in the exit code. Every message goes
 * through ProgressReport, which also reads the shared productInformation to name the log file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Utilities.Device;

namespace Matrox
{
    public class Program
    {
        /// <summary>
        /// Relative to the working directory; ProgressReport appends every message here and copies
        /// it into the persistent folder, and a fresh run deletes it.
        /// </summary>
        private const string FirmwareUpdaterLogFile = "LocalUpdater.log";
        /// <summary>
        /// ProgressReport compares the application base directory with this folder and the next one
        /// to decide which persistent log copies to write.
        /// </summary>
        private const string FirmwareUpdaterPersistentLogFolder = "/rw/firmware/new/";
        /// <summary>
        /// Also the destination that the package, signature, support and version files are copied
        /// into when firmware files are refreshed.
        /// </summary>
        private const string FirmwareUpdaterRefreshLogFolder = "/rw/firmware/current/";

        /// <summary>
        /// Volatile so that LockFileThread sees Main clearing it; the thread loops while it is
        /// true.
        /// </summary>
        private static volatile bool threadRunning = false;
        private static System.Version Version = typeof(Program).Assembly.GetName().Version;
        /// <summary>
        /// The file's existence marks a running instance, and its last access time is a heartbeat
        /// refreshed about once a second by LockFileThread; it is deleted just before Main returns.
        /// </summary>
        private const string LocalLockFile = "/tmp/FirmwareUpdaterSingleInstance";

        private static System.Resources.ResourceManager resources;
        const string ColonSpace = ": ";
	    /// <summary>
	    /// Static so that ProgressReport can name the log file after the serial number once the
	    /// board has been identified.
	    /// </summary>
	    private static ProductInformation productInformation = null;

        /// <summary>
        /// Exit codes: 11 on Windows, 1 when a numeric update option contains DoNothing, 10 when
        /// the lock file or device lock is held, 6 for an unsupported board, 0 after help or a
        /// non-cloud update, the raw update state for cloud updates, and a bit field in check-only
        /// mode.
        /// </summary>
        public static int Main(string[] args)
        {
            FileStream updateLockFile = null;
            int returnValue = 0;
            DateTime updateStartTime = DateTime.Now;
            string currentPath = AppDomain.CurrentDomain.BaseDirectory;
            // Set when retries are exhausted, after a successful update, or in check mode; later
            // kept only when the package contains STANDARD_FILE_SYSTEM.
            bool refreshFirmwareFiles = false;
            // Set only by the help option; it skips all device work, so Main returns 0.
            bool validateOnly = false;
            bool cloudUpdate = false;
            string pcbNumberOverride = string.Empty;
            string serialNumberOverride = string.Empty;
            UpdateParameters updateParameters = UpdateParameters.Default;
            // Set when the same /rw/firmware/cl content has been retried too often; reported after
            // the check completes.
            bool updateLoopError = false;

            if (System.Environment.OSVersion.VersionString.Contains("Microsoft Windows"))
                return 11; // Special error for SV2 linux only.

            // With no arguments, the command line previously saved to /rw/firmware/cmd is reused,
            // split on single spaces; a read failure leaves args empty.
            // MatroxSv2Firmware.CommandLine is set only when real arguments were given.
            if (args.Length == 0)
            {
                if (System.IO.File.Exists("/rw/firmware/cmd"))
                {
                    try
                    {
                        args = System.IO.File.ReadAllText("/rw/firmware/cmd").Split(' ');
                    }
                    catch
                    {
                    }
                }
            }
            else
            {
                MatroxSv2Firmware.CommandLine = string.Empty;
                // Arguments are joined with single spaces, so ["-c", "--u=a"] becomes "-c --u=a".
                for (int index = 0; index < args.Length; index++)
                {
                    MatroxSv2Firmware.CommandLine += args[index];
                    if (index<args.Length-1)
                    {
                        MatroxSv2Firmware.CommandLine += " ";
                    }
                }
            }

            for (int index = 0; index < args.Length; index++)
            {
                // Each argument is parsed on its own, and any exception just skips that argument.
                try
                {
                    // Arguments that start with neither '/' nor '-' are ignored.
                    if ((args[index].StartsWith("/")) || (args[index].StartsWith("-")))
                    {
                        string option;

                        // Two leading dashes are stripped, otherwise one character, so "--check",
                        // "-check" and "/check" all give "check".
                        if (args[index].StartsWith("--"))
                        {
                            option = args[index].Substring(2);
                        }
                        else
                        {
                            option = args[index].Substring(1);
                        }

                        // Options with '=' are key/value pairs. Keys are lower-cased and mostly
                        // matched by prefix, so "u", "upd" and "update" all select the update
                        // mode.
                        string[] optionArgument = option.Split('=');
                        if (optionArgument.Length > 1)
                        {
                            string key = optionArgument[0].ToLower();
                            if (key.StartsWith("u"))
                            {
                                // Values starting with a, p or r add a flag. Any other value must
                                // be an integer and replaces every earlier flag: "--u=a --u=5"
                                // ends with the flags equal to 5. A non-numeric value is ignored.
                                if (optionArgument[1].ToLower().StartsWith("a"))
                                {
                                    updateParameters |= UpdateParameters.UpdateAllSelectedComponents;
                                }
                                else if (optionArgument[1].ToLower().StartsWith("p"))
                                {
                                    updateParameters |= UpdateParameters.ProductionUpdate;
                                }
                                else if (optionArgument[1].ToLower().StartsWith("r"))
                                {
                                    updateParameters |= UpdateParameters.ResetConfigurationSettings;
                                }
                                else
                                {
                                    int tempValue = 0;
                                    if (int.TryParse(optionArgument[1], out tempValue))
                                    {
                                        updateParameters = (UpdateParameters)tempValue;
                                        // Exits at once with 1, before any lock is taken.
                                        if ((updateParameters & UpdateParameters.DoNothing) == UpdateParameters.DoNothing)
                                        {
                                            return 1;
                                        }
                                    }
                                }
                            }
                            else if (key.StartsWith("id"))
                            {
                                // The value may be "PCB" or "PCB:SUBSYS"; it is applied after the
                                // board is read, and only if it was not rebranded.
                                pcbNumberOverride = optionArgument[1].ToUpper();
                                updateParameters |= UpdateParameters.ForceParFileUpdate;
                            }
                            else if (key.StartsWith("sn"))
                            {
                                serialNumberOverride = optionArgument[1].ToUpper();
                                updateParameters |= UpdateParameters.ForceParFileUpdate;
                            }
                            else if (key.StartsWith("hwv") || key == "hardwareversion")
                            {
                                // A value that isn't an integer leaves the default hardware
                                // revision unchanged.
                                int tempValue = -1;
                                if (int.TryParse(optionArgument[1], out tempValue))
                                {
                                    MatroxSv2Firmware.DefaultHardwareRevision = tempValue;
                                }
                            }
                            else if (key == "restore")
                            {
                                // This is only reached with a value, as in "--restore=1"; a bare
                                // "--restore" has no '=' and matches none of the branches below.
                                updateParameters |= UpdateParameters.ConfigRestore;
                            }
                        }
                        else if ((option == "?") || (option.StartsWith("h")))
                        {
                            Console.WriteLine();
                            Console.WriteLine("Usage:");
                            Console.WriteLine("mono ./LocalUpdater.exe [options]");
                            Console.WriteLine();
                            Console.WriteLine("Options:");
                            Console.WriteLine("-c, --check                  Checks whether any SV2 components require");
                            Console.WriteLine("                             updating, but does not perform the updates.");
                            Console.WriteLine("-h, --help                   Displays this information.");
                            Console.WriteLine();
                            validateOnly = true;
                        }
                        else if ((option == "c") || (option == "check"))
                        {
                            // Only the exact spellings "c" and "check" select check-only mode.
                            MatroxSv2Firmware.OnlyCheckFirmwareVersion = true;
                        }
                        else if ((option == "ignorelock") || (option.StartsWith("il")))
                        {
                            MatroxSv2Firmware.IgnoreLock = true;
                        }
                        else if ((option == "takeoverlock") || (option.StartsWith("tol")))
                        {
                            MatroxSv2Firmware.TakeOverLock = true;
                        }
                        else if ((option == "logfileserialnumber") || (option.StartsWith("lfs")))
                        {
                            MatroxSv2Firmware.LogFileSerialNumber = true;
                        }
                        else if (option == "cloud")
                        {
                            // Cloud mode also ignores the lock, so no lock file or heartbeat
                            // thread is used, and Main returns the raw update state instead of 0.
                            updateParameters |= UpdateParameters.CloudUpdate;
                            cloudUpdate = true;
                            MatroxSv2Firmware.IgnoreLock = true;
                        }
                    }
                }
                catch
                {
                }
            }

            if ((updateParameters & UpdateParameters.NotifyUsbBeforeReboot) == UpdateParameters.NotifyUsbBeforeReboot)
            {
                // The bracket in "[u]pfw.sh" keeps grep from matching its own ps line. echo $?
                // prints grep's status, "0" when the script is found.
                List<string> response;

                //Check first if driver is already loaded (manual reboot with reset config per norm was already performed).
                MatroxSv2LocalDevice.CommandDelegate(new string[] {"ps -ef | grep [u]pfw.sh >& /dev/null ; echo $?",}, out response);
                if (response[0] != "0") //0 if driverloader.sh is already running
                {
                    string commandLine = string.Empty;
                    for (int index = 0; index < args.Length; index++)
                    {
                        // The command line is rebuilt from args, which may themselves have come
                        // from /rw/firmware/cmd.
                        commandLine += args[index] + ((index < args.Length - 1) ? " " : string.Empty);
                    }
                    if (File.Exists("/rw/firmware/cmd"))
                    {
                        // The old file is deleted first because AppendText would otherwise add to
                        // it, so the file ends up holding only this command line. A later run with
                        // no arguments reads it back.
                        File.Delete("/rw/firmware/cmd");
                    }
                    StreamWriter sw = File.AppendText("/rw/firmware/cmd");
                    sw.Write(commandLine);
                    sw.Close();

                    // Proceed with reset of driver in separate process if not staring unit.
                    if (!cloudUpdate)
                    {
                        MatroxSv2LocalDevice.CommandDelegate(new string[] {"echo \"/rw/firmware/new\" > /rw/firmware/go ; systemctl restart upfw.service",}, out response);
                    }

                    // Returns before taking any lock, so nothing needs releasing.
                    return 0;
                }
            }

            bool lockAchieved = MatroxSv2Firmware.IgnoreLock; //if we ignore the lock, we clearly achieved the lock
            Thread lockFileThread = null;
            if (!lockAchieved)
            {
                //Validate if I can get file lock : if yes, then I am the only updater process ; if no, then another process is doing the update
                try
                {
                    // CreateNew fails if the file already exists, so existence acts as the lock
                    // and the catch below decides whether the holder is stale.
                    updateLockFile = File.Open(LocalLockFile, System.IO.FileMode.CreateNew, System.IO.FileAccess.Write, System.IO.FileShare.ReadWrite);
                    lockAchieved = (updateLockFile != null);
                }
                catch
                {
                    //get the last update check :  if file is modified in the past few seconds (e.g. 10), file is probably active
                    //if not, it indicates that scripts have crashed : proceed with update

                    DateTime now = DateTime.Now;

                    // A live instance refreshes this time about once a second. For example, a 4 s
                    // gap means the holder is alive and Main returns 10; a 25 s gap, or a negative
                    // one after a clock change, lets this run take over.
                    DateTime lastModified = File.GetLastAccessTime(LocalLockFile);

                    TimeSpan difference = now - lastModified;

                    if ((difference.TotalSeconds < 0) || (difference.TotalSeconds >= 10)) //probably means that the system time has changed...  Just do the update...
                    {
                        updateLockFile = File.Open(LocalLockFile, System.IO.FileMode.OpenOrCreate, System.IO.FileAccess.Write, System.IO.FileShare.None);
                        lockAchieved = (updateLockFile != null);
                    }
                }
            }

            if (!lockAchieved)
            {
                //Another process has requested the local update.
                return 10;
            }

            // When the lock is ignored, no lock handle is open and no heartbeat thread is started.
            if (!MatroxSv2Firmware.IgnoreLock)
            {
                updateLockFile.Close(); //Release the lock internal to this process so that the lock file can be updated by the lock update thread

                // From here on the lock is held by the file's existence plus the heartbeat, not by
                // the handle that was just closed.
                lockFileThread = new Thread(() => LockFileThread());
                threadRunning = true;
                lockFileThread.Start();
            }

            // The first message is blank, followed by the version line.
            ProgressReport(-1, string.Empty);
            ProgressReport(-1, "LocalUpdater - Version " + Version.ToString());

            // Cuts the path back to its last separator so that it ends with one. Package file
            // names are appended to it directly, as in currentPath + FileName.
            if (currentPath.Contains('\\'))
            {
                currentPath = currentPath.Substring(0, currentPath.LastIndexOf('\\') + 1);
            }
            else
            {
                currentPath = currentPath.Substring(0, currentPath.LastIndexOf('/') + 1);
            }

            // ForceParFileUpdate wins over ExcludeParFileUpdate; the option parser sets it for -id
            // and -sn, and rebranding sets it later.
            if ((updateParameters & UpdateParameters.ForceParFileUpdate) == UpdateParameters.ForceParFileUpdate)
            {
                updateParameters &= ~UpdateParameters.ExcludeParFileUpdate;
            }

            if (!validateOnly)
            {
                if ((updateParameters & UpdateParameters.ExtraLogging) == UpdateParameters.ExtraLogging)
                {
                    MatroxSv2LocalDevice.ExtraLogging = true;
                }

                MatroxSv2FirmwareComponents packageFirmwareComponents = new MatroxSv2FirmwareComponents();
                MatroxSv2LocalDevice myDevice = new MatroxSv2LocalDevice(new UpdateDelegate(ProgressReport), currentPath, resources);

                // If the device lock cannot be taken, Main reports ErrorUnitLocked and returns 10.
                if (myDevice.Lock())
                {
                    bool logFileCleanupPerformed = false; //performed to handle unit reboot without unit being powered off.

                    myDevice.CopyTools();

                    // /rw/firmware/ct means a run is in progress. The first time cl is seen, it is
                    // copied to cb. While cl matches cb, the count in cr goes to 1, then 2, 3 and
                    // 4; the next run reads 4 and stops retrying. A changed cl replaces cb and
                    // resets cr. An unreadable count parses as 0.
                    if (File.Exists("/rw/firmware/ct"))
                    {
                        bool retry = true;
                        if (File.Exists("/rw/firmware/cl"))
                        {
                            if (File.Exists("/rw/firmware/cb"))
                            {
                                string currentCheckString = File.ReadAllText("/rw/firmware/cl");
                                string currentBackupString = File.ReadAllText("/rw/firmware/cb");
                                if (currentCheckString == currentBackupString)
                                {
                                    if (File.Exists("/rw/firmware/cr"))
                                    {
                                        int retryCount = 0;
                                        int.TryParse(File.ReadAllText("/rw/firmware/cr"), out retryCount);
                                        if (retryCount < 4)
                                        {
                                            retryCount++;
                                            File.WriteAllText("/rw/firmware/cr", retryCount.ToString());
                                        }
                                        else
                                        {
                                            retry = false;
                                            updateLoopError = true;
                                        }
                                    }
                                    else
                                    {
                                        File.WriteAllText("/rw/firmware/cr", "1");
                                    }
                                }
                                else
                                {
                                    File.Delete("/rw/firmware/cb");
                                    File.Copy("/rw/firmware/cl", "/rw/firmware/cb");
                                    if (File.Exists("/rw/firmware/cr"))
                                    {
                                        File.Delete("/rw/firmware/cr");
                                    }
                                }
                            }
                            else
                            {
                                File.Copy("/rw/firmware/cl", "/rw/firmware/cb");
                            }
                        }
                        else
                        {
                            // Without /rw/firmware/cl there is nothing to compare, so retrying
                            // stops straight away.
                            retry = false;
                        }

                        if (!retry)
                        {
                            // Giving up clears every state file, then falls back to a version
                            // check that also refreshes the firmware files.
                            File.Delete("/rw/firmware/ct");
                            if (File.Exists("/rw/firmware/cmd"))
                            {
                                File.Delete("/rw/firmware/cmd");
                            }
                            if (File.Exists("/rw/firmware/cc"))
                            {
                                File.Delete("/rw/firmware/cc");
                            }
                            if (File.Exists("/rw/firmware/cl"))
                            {
                                File.Delete("/rw/firmware/cl");
                            }
                            if (File.Exists("/rw/firmware/cb"))
                            {
                                File.Delete("/rw/firmware/cb");
                            }
                            if (File.Exists("/rw/firmware/cr"))
                            {
                                File.Delete("/rw/firmware/cr");
                            }
                            MatroxSv2Firmware.OnlyCheckFirmwareVersion = true;
                            refreshFirmwareFiles = true;
                            updateParameters &= ~UpdateParameters.DoNothing;
                        }
                    }
                    else
                    {
                        // No in-progress marker means a fresh start, so the working-directory log
                        // is cleared and the stale-version handling before PerformUpdate is
                        // enabled.
                        logFileCleanupPerformed = true;
                        if (File.Exists(FirmwareUpdaterLogFile))
                        {
                            File.Delete(FirmwareUpdaterLogFile);
                        }
                    }

                    if (MatroxSv2Firmware.OnlyCheckFirmwareVersion)
                    {
                        ProgressReport(-1, GetResource("LocalUpdaterChecking"));
                    }

                    // The body runs at most 31 times, since the post-decrement tests 30 down to 1
                    // as true and 0 as false. Each pass sleeps one second on the device, and the
                    // loop stops as soon as a PCB number is read.
                    int timeOut = 30;
                    do
                    {
                        myDevice.Firmware.RunCommand("sleep 1");
                        productInformation = myDevice.GetProductInformation();
                        if (!string.IsNullOrWhiteSpace(productInformation?.PcbNumber))
                            break;
                    } while (timeOut-- > 0);


                    List<MatroxSv2FirmwareComponents.UpdatePackageContents> updatePackageContentsList = packageFirmwareComponents.ReadContentsFile(currentPath);

                    //handle cases of rebranded boards.
                    MatroxSv2FirmwareComponents.UpdatePackageContents selectedUpdatePackage = null;
                    // UnbrandedProductIdentifier has the form "PCB:SUBSYS". For "ABC:1234", a
                    // board "ABC-01" with SubsysID "1234" takes the SubsysID of the package's
                    // first product identifier, say "ABC:5678", giving "5678". Only the first
                    // matching package is used.
                    bool rebranded = false;
                    foreach (MatroxSv2FirmwareComponents.UpdatePackageContents updatePackageContents in updatePackageContentsList)
                    {
                        if (!string.IsNullOrWhiteSpace(updatePackageContents.UnbrandedProductIdentifier))
                        {
                            string[] unbrandedProductIdentifier = updatePackageContents.UnbrandedProductIdentifier.Split(':');
                            if (productInformation.PcbNumber.StartsWith(unbrandedProductIdentifier[0]) && (productInformation.SubsysID == unbrandedProductIdentifier[1]))
                            {
                                unbrandedProductIdentifier = updatePackageContents.ProductIdentifierList[0].Split(':'); //valid SubSysId is first item in list
                                productInformation.SubsysID = unbrandedProductIdentifier[1];
                                updateParameters |= UpdateParameters.ForceParFileUpdate;
                                MatroxSv2Firmware.Rebrand = true;
                                rebranded = true;
                                break;
                            }
                        }
                    }

                    if (!string.IsNullOrWhiteSpace(pcbNumberOverride) && !rebranded)
                    {
                        // A colon splits the override into PCB number and SubsysID; without one,
                        // only the PCB number changes.
                        if (pcbNumberOverride.Contains(':'))
                        {
                            string[] values = pcbNumberOverride.Split(':');
                            productInformation.PcbNumber = values[0];
                            productInformation.SubsysID = values[1];
                        }
                        else
                        {
                            productInformation.PcbNumber = pcbNumberOverride;
                        }
                    }

                    if (!string.IsNullOrWhiteSpace(serialNumberOverride))
                    {
                        productInformation.SerialNumber = serialNumberOverride;
                    }

                    // A PCB number without a revision gets "-00", so "ABC123" becomes "ABC123-00"
                    // before the exact comparison with excluded revisions.
                    if (!productInformation.PcbNumber.Contains('-'))
                    {
                        productInformation.PcbNumber = productInformation.PcbNumber + "-00";
                    }

                    // Packages are tried in file order, and the first one that matches, passes the
                    // manufacturer filter and is not excluded is selected.
                    foreach (MatroxSv2FirmwareComponents.UpdatePackageContents updatePackageContents in updatePackageContentsList)
                    {
                        bool match = false;

                        foreach (string productIdentifier in updatePackageContents.ProductIdentifierList)
                        {
                            // A "PCB:SUBSYS" identifier needs a PCB prefix match and an exact
                            // SubsysID match, and it sets ProductIdentifier from the package's
                            // model list. An identifier without a colon needs only the prefix.
                            if (productIdentifier.Contains(':'))
                            {
                                string[] values = productIdentifier.Split(':');

                                if (productInformation.PcbNumber.StartsWith(values[0]) && (productInformation.SubsysID == values[1]))
                                {
                                    match = true;
                                    productInformation.ProductIdentifier = MatroxSv2FirmwareComponents.GetModelFromList(updatePackageContents.ModelList, productInformation.SubsysID, productInformation.ProductIdentifier);
                                    break;
                                }
                            }
                            else
                            {
                                if (productInformation.PcbNumber.StartsWith(productIdentifier))
                                {
                                    match = true;
                                    break;
                                }
                            }
                        }

                        if (match && ((updateParameters & UpdateParameters.SetBrand) != UpdateParameters.SetBrand))
                        {
                            //exclude packages of another manufacturer unless the brand is being set
                            DevicePersistentInfoUpdater combinedPersistentInfo = new DevicePersistentInfoUpdater(myDevice.Firmware);
                            // An empty manufacturer on the device or in the package never rejects
                            // a match; only two non-blank, different values do.
                            string selectedProductManufacturer = combinedPersistentInfo.GetValueFromCombinedPersistentInfo("Manufacturer", string.Empty);

                            if (!string.IsNullOrWhiteSpace(selectedProductManufacturer))
                            {
                                if (!string.IsNullOrWhiteSpace(updatePackageContents.Manufacturer) && (selectedProductManufacturer != updatePackageContents.Manufacturer))
                                {
                                    match = false;
                                }
                            }
                        }

                        if (match)
                        {
                            //need to exclude any known bad boards.
                            if (updatePackageContents.ExcludedPcbRevisionList.Count > 0)
                            {
                                // Excluded revisions are compared by exact equality with the
                                // normalized PCB number.
                                foreach (string excludedPcbRevision in updatePackageContents.ExcludedPcbRevisionList)
                                {
                                    if (productInformation.PcbNumber == excludedPcbRevision)
                                    {
                                        match = false;
                                        break;
                                    }
                                }
                            }

                            if (match)
                            {
                                selectedUpdatePackage = updatePackageContents;
                                break;
                            }
                        }
                    }

                    if (selectedUpdatePackage == null)
                    {
                        ProgressReport(-1, GetResource("ErrorUnsupported"));
                        myDevice.Firmware.RunCommand("rm -f /rw/firmware/go >& /dev/null"); //Make sure file is gone.  Otherwise update will loop forever
                        // The globs remove two- and three-character names such as ct, cl, cb, cr,
                        // cc and cmd, so no retry state survives.
                        myDevice.Firmware.RunCommand("rm -f /rw/firmware/c? >& /dev/null");
                        myDevice.Firmware.RunCommand("rm -f /rw/firmware/c?? >& /dev/null");
                        myDevice.Firmware.SetLedFlashState(LedColor.Red, LedBlink.Solid, false);
                        myDevice.Firmware.SetUpdateRegister(UpdateRegisterState.UpdateFailed, 100);
                        // The unlock at the end of this branch still runs.
                        returnValue = 6;
                    }
                    else
                    {
                        productInformation.OriginalProductInformation = selectedUpdatePackage.OriginalProductInformation;
                        productInformation.OemProductInformation = selectedUpdatePackage.OemProductInformation;
                        // The firmware layer gets the final, possibly overridden or rebranded,
                        // product information.
                        myDevice.Firmware.ProductInformation = productInformation;

                        ProgressReport(-1, GetResource("DeviceIdentifiedAs") + productInformation.ProductIdentifier);
                        ProgressReport(-1, GetResource("SerialNumber") + ColonSpace + productInformation.SerialNumber);
                        if (!string.IsNullOrWhiteSpace(productInformation.Sv2Temperature))
                        {
                            ProgressReport(-1, GetResource("SV2") + GetResource("Temperature") + ColonSpace + productInformation.Sv2Temperature);
                        }

                        foreach (NameValuePair fpgaTemperature in productInformation.FpgaTemperatureList)
                        {
                            ProgressReport(-1, fpgaTemperature.Name + GetResource("Temperature") + ColonSpace + fpgaTemperature.Value);
                        }

                        // The copy is taken before CanUpdate and PerformUpdate run, and the
                        // refresh steps below read their lists from it.
                        MatroxSv2FirmwareComponents.UpdatePackageContents operationalFirmware = MatroxSv2FirmwareComponents.Copy(selectedUpdatePackage);
                        UpdateReturnState updateState = myDevice.CanUpdate(selectedUpdatePackage, updateParameters);
                        // An update runs only when CanUpdate succeeds, there are selected
                        // components and check-only mode is off.
                        if ((updateState == UpdateReturnState.Success) && (selectedUpdatePackage.FirmwareComponentList.Count > 0))
                        {
                            if (!MatroxSv2Firmware.OnlyCheckFirmwareVersion)
                            {
                                updateParameters |= UpdateParameters.UpdateAllSelectedComponents;
                                if (logFileCleanupPerformed)
                                {
                                    //Affected by unit rebooting, but not having power cycled.
                                    //A trick to clear the version number on the system partition is used to performa an update,
                                    // but the trick can have side effects on the system, as the config and files were not properly cleaned up.
                                    foreach (MatroxSv2FirmwareComponents.FirmwareComponent firmwareComponent in selectedUpdatePackage.FirmwareComponentList)
                                    {
                                        // Only the first Primary component gets its stored version
                                        // set to "unknown" and committed to the package's device
                                        // path.
                                        if (firmwareComponent.ComponentImportance == MatroxSv2FirmwareComponents.Importance.Primary)
                                        {
                                            myDevice.Firmware.DevicePersistentInfo.SetComponentVersion(firmwareComponent.Name, "unknown");
                                            myDevice.Firmware.DevicePersistentInfo.ComponentListChanged = true;
                                            myDevice.Firmware.DevicePersistentInfo.CommitChangesToFile(selectedUpdatePackage.DevicePath);
                                            break;
                                        }
                                    }

                                    // The last response line is the status of cat, which is
                                    // non-zero when /tmp/tmp/versionNo cannot be read.
                                    List<string> response;
                                    myDevice.Firmware.RunCommand("cat /tmp/tmp/versionNo ; echo $?", out response);
                                    if (response[response.Count - 1] != "0") //emulation results...
                                    {
                                        myDevice.Firmware.ReadWriteBackUp();
                                    }
                                }

                                updateState = myDevice.PerformUpdate(selectedUpdatePackage, updateParameters);
                                if (updateState == UpdateReturnState.Success)
                                {
                                    refreshFirmwareFiles = true;
                                }
                            }
                        }
                        else if (MatroxSv2Firmware.OnlyCheckFirmwareVersion)
                        {
                            // Reached in check mode only when CanUpdate did not succeed or there
                            // were no components to update.
                            refreshFirmwareFiles = true;
                        }
                        else if ((updateState == UpdateReturnState.RequiresRestartToContinue) && !cloudUpdate)
                        {
                            // The device restarts only outside cloud mode; in cloud mode the
                            // RequiresRestartToContinue state is returned to the caller instead.
                            ProgressReport(100, GetResource("FinalReboot"));
                            myDevice.Firmware.SetNextBoot(false, false, selectedUpdatePackage);
                            myDevice.Firmware.SendRestartCommand();
                        }

                        if (refreshFirmwareFiles)
                        {
                            refreshFirmwareFiles = false;
                            // Refreshing is kept only when the complete component list contains
                            // STANDARD_FILE_SYSTEM, compared without regard to case.
                            foreach (MatroxSv2FirmwareComponents.FirmwareComponent completeComponent in operationalFirmware.CompleteFirmwareComponentList)
                            {
                                if (completeComponent.Name.ToUpper() == "STANDARD_FILE_SYSTEM")
                                {
                                    refreshFirmwareFiles = true;
                                    break;
                                }
                            }
                        }

                        if (refreshFirmwareFiles)
                        {
                            // The folder is removed and recreated, so it holds only files from
                            // this package: the package, its .sig, an optional .oem, support files
                            // and files needed to read versions.
                            if (System.IO.Directory.Exists(FirmwareUpdaterRefreshLogFolder))
                            {
                                myDevice.Firmware.RunCommand("rm -rf " + FirmwareUpdaterRefreshLogFolder);
                            }
                            myDevice.Firmware.RunCommand("mkdir " + FirmwareUpdaterRefreshLogFolder);
                            System.IO.File.Copy(currentPath + operationalFirmware.FileName, FirmwareUpdaterRefreshLogFolder + operationalFirmware.FileName);
                            System.IO.File.Copy(currentPath + operationalFirmware.FileName + ".sig", FirmwareUpdaterRefreshLogFolder + operationalFirmware.FileName + ".sig");
                            if (System.IO.File.Exists(currentPath + operationalFirmware.FileName + ".oem"))
                            {
                                System.IO.File.Copy(currentPath + operationalFirmware.FileName + ".oem", FirmwareUpdaterRefreshLogFolder + operationalFirmware.FileName + ".oem");
                            }
                            foreach (MatroxSv2FirmwareComponents.SupportFile supportFile in operationalFirmware.SupportFileList)
                            {
                                System.IO.File.Copy(currentPath + supportFile.Name, FirmwareUpdaterRefreshLogFolder + supportFile.Name);
                            }
                            foreach (MatroxSv2FirmwareComponents.FirmwareComponent firmwareComponent in operationalFirmware.FirmwareComponentList)
                            {
                                if (firmwareComponent.FileRequiredToGetVersion)
                                {
                                    if (firmwareComponent.UpdateFileName.Contains("%index%"))
                                    {
                                        string[] files;
                                        try
                                        {
                                            // "%index%" becomes a wildcard, so a name like
                                            // "fw_%index%.bin" copies fw_0.bin, fw_1.bin and so
                                            // on. Errors while listing or copying are ignored.
                                            files = Directory.GetFiles(currentPath, firmwareComponent.UpdateFileName.Replace("%index%", "*"));
                                            foreach (string file in files)
                                            {
                                                string name = file.Substring(file.LastIndexOf(Path.DirectorySeparatorChar) + 1);
                                                System.IO.File.Copy(file, FirmwareUpdaterRefreshLogFolder + name);
                                            }
                                        }
                                        catch
                                        {
                                        }
                                    }
                                    else
                                    {
                                        System.IO.File.Copy(currentPath + firmwareComponent.UpdateFileName, FirmwareUpdaterRefreshLogFolder + firmwareComponent.UpdateFileName);
                                    }
                                }
                            }
                        }

                        TimeSpan duration = DateTime.Now - updateStartTime;
                        if (MatroxSv2Firmware.OnlyCheckFirmwareVersion)
                        {
                            myDevice.Firmware.SetUpdateRegister(UpdateRegisterState.UpdateComplete, 100);
                            myDevice.Unlock();
                            // The low 4 bits hold the update state, and bit index+4 is set for
                            // each complete-list component that is also selected. For example,
                            // state 3 with [A, B, C] and C selected gives 3 + 64 = 67. Linux keeps
                            // only the low 8 bits of an exit status.
                            returnValue = ((int)updateState) & 0xF;
                            for (int index = 0; index < selectedUpdatePackage.CompleteFirmwareComponentList.Count; index++)
                            {
                                foreach (MatroxSv2FirmwareComponents.FirmwareComponent component in selectedUpdatePackage.FirmwareComponentList)
                                {
                                    if (selectedUpdatePackage.CompleteFirmwareComponentList[index].Name == component.Name)
                                    {
                                        returnValue += 1 << (index + 4);
                                        break;
                                    }
                                }
                            }

                            int totalSeconds = (int)duration.TotalSeconds;
                            // A negative duration, after a clock change, is reported as 10
                            // seconds.
                            if (totalSeconds < 0)
                                totalSeconds = 10;
                            ProgressReport(100, GetResource("CheckCompleteTime").Replace("%seconds%", totalSeconds.ToString()));
                            if (MatroxSv2Device.BoardInTestMode())
                            {
                                ProgressReport(-1, GetResource("WarningDeviceTestMode"));
                            }
                            if (updateLoopError)
                            {
                                ProgressReport(-1, GetResource("ErrorUpdateCannotProceed"));
                                // Marks the update as failed after it was marked complete above,
                                // so the retry-loop failure is what the register shows.
                                myDevice.Firmware.SetUpdateRegister(UpdateRegisterState.UpdateFailed, 100);
                            }
                        }
                        else
                        {
                            if (updateState == UpdateReturnState.AbortedComponentUpdateFailed)
                            {
                                ProgressReport(100, GetResource("UpdateFailed"));
                            }
                            else if (updateState != UpdateReturnState.RequiresRestartToContinue)
                            {
                                ProgressReport(100, GetResource("UpdateCompleteTime").Replace("%seconds%", ((int)duration.TotalSeconds).ToString()));
                                // Any result other than a failure or a pending restart is reported
                                // as complete and returned as UpdateNotRequired.
                                updateState = UpdateReturnState.UpdateNotRequired;
                            }

                            if (cloudUpdate)
                            {
                                returnValue = (int)updateState;
                            }
                            else
                            {
                                returnValue = 0;
                            }
                        }
                    }

                    // The device lock stays held while /rw/firmware/ct exists.
                    if (!MatroxSv2Firmware.IgnoreLock && !File.Exists("/rw/firmware/ct"))
                    {
                        myDevice.Unlock();
                    }
                }
                else
                {
                    ProgressReport(-1, GetResource("ErrorUnitLocked"));
                    returnValue = 10;
                }
            }

            if (!MatroxSv2Firmware.IgnoreLock)
            {
                threadRunning = false;
                // Waits up to about 100 ms for the heartbeat loop to see the flag before deleting
                // the lock file.
                while (lockFileThread.IsAlive)
                {
                    Thread.Sleep(100);
                }
                File.Delete(LocalLockFile);
            }

            return returnValue;
        }

        /// <summary>
        /// Returns an empty string when the lookup throws or returns null, so messages built by
        /// concatenation still work.
        /// </summary>
        private static string GetResource(string resourceName)
        {
            string resource = null;

            try
            {
                resource = MatroxCommon.GetResourceString(resourceName);
            }
            catch
            {
            }

            if (resource == null)
            {
                resource = string.Empty;
            }

            return resource;
        }

        private static void LockFileThread()
        {
            int counter = 0;
            while (threadRunning)
            {
                //counter is used to avoid unnecessary file system access
                if (counter == 0)
                {
                    // Touching on every tenth 100 ms pass refreshes the access time about once a
                    // second, well inside the 10-second staleness limit in Main.
                    File.SetLastAccessTime(LocalLockFile, DateTime.Now);
                }
                counter++;
                if (counter > 9)
                {
                    counter = 0;
                }

                System.Threading.Thread.Sleep(100);
            }
        }

        /// <summary>
        /// Serializes ProgressReport calls so that log lines and serial-port writes from different
        /// threads never interleave.
        /// </summary>
        private static object logLocker = new object();
        /// <summary>
        /// Strips a leading "local: " and adds " (N%)" when N is 0 or more, so (100, "Done") gives
        /// "Done (100%)" and -1 adds nothing. The line then goes to the console, a log file,
        /// /dev/ttyS0 and the persistent logs. Every error is swallowed.
        /// </summary>
        private static void ProgressReport(int percentComplete, string message)
        {
            try
            {
                if (message.StartsWith("local: "))
                {
                    message = message.Substring("local: ".Length);
                }
                string progressReportMessage = message + (percentComplete >= 0 ? " (" + percentComplete.ToString() + "%)" : string.Empty);
                lock (logLocker)
                {
                    System.Console.WriteLine(progressReportMessage);
                    // The serial-number log is used only when that option is set and product
                    // information has been read; earlier messages go to LocalUpdater.log.
                    StreamWriter sw = File.AppendText(MatroxSv2Firmware.LogFileSerialNumber && productInformation != null ? productInformation.SerialNumber + ".log" : FirmwareUpdaterLogFile);
                    sw.WriteLine(progressReportMessage);
                    sw.Close();

                    System.Diagnostics.Process process = new System.Diagnostics.Process();
                    System.Diagnostics.ProcessStartInfo startInfo = new System.Diagnostics.ProcessStartInfo("/bin/bash");
                    startInfo.CreateNoWindow = true;
                    startInfo.RedirectStandardInput = true;
                    startInfo.UseShellExecute = false;
                    startInfo.RedirectStandardOutput = true; //don't echo
                    startInfo.RedirectStandardError = true; //don't echo
                    process.StartInfo = startInfo;
                    process.Start();
                    // Single quotes are written as '\'' so the text stays inside the single-quoted
                    // echo argument; "it's" becomes 'it'\''s'.
                    process.StandardInput.WriteLine("echo '" + progressReportMessage.Replace("'", "'\\''") + "' > /dev/ttyS0");
                    process.StandardInput.WriteLine("sync"); //sync required to make sure I get the order of the error message on the console
                    process.StandardInput.WriteLine("exit");
                    process.WaitForExit();
                    process.Dispose();

                    // Runs from /rw/firmware/current/ skip the persistent logs. Runs from
                    // elsewhere append to /rw/logs, and also copy the working-directory log into
                    // /rw/firmware/new/ unless they run from there.
                    if (System.AppDomain.CurrentDomain.BaseDirectory != FirmwareUpdaterRefreshLogFolder)
                    {
                        //Persistent Log File
                        StreamWriter persistentLog = File.AppendText("/rw/logs/LocalUpdater.log");
                        persistentLog.WriteLine(progressReportMessage);
                        persistentLog.Close();
                        if (System.AppDomain.CurrentDomain.BaseDirectory != FirmwareUpdaterPersistentLogFolder)
                        {
                            System.IO.Directory.CreateDirectory(FirmwareUpdaterPersistentLogFolder); //Make sure folder is there. Faster to create than check if folder exists
                            System.IO.File.Copy(FirmwareUpdaterLogFile, "/rw/firmware/new/LocalUpdater.log", true);
                        }

                    }
                }
            }
            catch
            {
            }
        }
    }
}
