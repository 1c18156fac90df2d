/*
 * Runs a firmware update on an sv2 board entirely through shell commands handed to a
 * caller-supplied delegate, and reports progress through a second delegate. CanUpdate reads
 * installed component versions on parallel threads, cuts the package's component list down to the
 * targeted, out-of-date components and sets the total count. PerformUpdate then writes each
 * component with dd and records its version. When a component lives on the running root,
 * PerformUpdate leaves resume markers on the read/write partition through SetNextBoot and reboots.
 * Progress goes through ProgressReport into SetUpdateRegister, which writes a hardware register
 * and a percent file and may start an on-screen progress bar. Separate ReaderWriterLockSlim
 * instances serialize mounting, register writes, version-cache access and progress reporting, and
 * CanUpdate must run before PerformUpdate because it sets the count PerformUpdate divides by.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;
using System.Threading;
using Newtonsoft.Json;
using NLog;
using Matrox.Components;
using Trinet.Core.IO.Ntfs;
using Matrox;
using Utilities.Device;

namespace Matrox
{
    public partial class MatroxSv2Firmware
    {
        /// <summary>
        /// When not blank, SetNextBoot writes this text into the firmware/cmd file before a
        /// restart, replacing any earlier file.
        /// </summary>
        public static string CommandLine = string.Empty;
        /// <summary>
        /// Any value above -1 makes SendRestartCommand run udrvsv2.sh before it sets the Rebooting
        /// register state.
        /// </summary>
        public static int DefaultHardwareRevision = -1;
        public static bool OnlyCheckFirmwareVersion = false;
        /// <summary>
        /// When set, Lock only reports whether the device is currently free and takes no lock, and
        /// Unlock does nothing.
        /// </summary>
        public static bool IgnoreLock = false;
        /// <summary>
        /// When set, IsLocked always reports false and Lock asks the device locker to take the lock
        /// over from any holder.
        /// </summary>
        public static bool TakeOverLock = false;
        public static bool LogFileSerialNumber = false;
        /// <summary>
        /// Has the same effect as the SetBrand flag: PerformUpdate stores the package's
        /// Manufacturer in the persistent info.
        /// </summary>
        public static bool Rebrand = false;

        private static readonly Logger Log = LogManager.GetCurrentClassLogger();
        /// <summary>
        /// The assembly version written into /tmp/versionNo and logged when ReadWriteBackUp builds
        /// its archive.
        /// </summary>
        private static readonly Version Version = typeof(MatroxSv2Firmware).Assembly.GetName().Version;
        private const string DefaultVersion = "0.0.0.0";
        /// <summary>
        /// Holds the parfile backup and the infoB.gg configuration archive; both are written on the
        /// running root and then copied to the same path on the other root file system.
        /// </summary>
        private const string InfoFolder = "/etc/device/";
        /// <summary>
        /// Relative to the mount of /dev/mmcblk0p2, which SetUpdateRegister asks for at /rw, so the
        /// percent normally ends up in /rw/firmware/percent.
        /// </summary>
        private const string PERCENTCOMPLETEFILE = "/firmware/percent";
        /// <summary>
        /// A command starting with this script gets a single attempt in RunCommands, and its output
        /// is not checked.
        /// </summary>
        private const string ConnmanStaticScript = "/usr/local/bin/connmanstatic.sh";

        /// <summary>
        /// Serializes SetUpdateRegister as a whole, including its wait for the progress-bar
        /// display, so a concurrent progress report blocks until that wait ends.
        /// </summary>
        private readonly ReaderWriterLockSlim registerAccessLocker = new ReaderWriterLockSlim();
        /// <summary>
        /// Held as an upgradeable read lock while a mount state is queried and as a write lock
        /// while mount or umount runs; only one thread can hold the upgradeable mode, so mount and
        /// dismount calls run one at a time.
        /// </summary>
        private readonly ReaderWriterLockSlim mountLocker = new ReaderWriterLockSlim();
        private readonly ReaderWriterLockSlim UpdaterMountsLocker = new ReaderWriterLockSlim();
        private readonly ReaderWriterLockSlim componentVersionCacheFileLocker = new ReaderWriterLockSlim();
        private readonly ReaderWriterLockSlim logLocker = new ReaderWriterLockSlim();
        /// <summary>
        /// Device paths this instance has mounted or remounted read-write; a path is added at most
        /// once, under UpdaterMountsLocker.
        /// </summary>
        private readonly List<string> UpdaterMounts = new List<string>();
        /// <summary>
        /// Runs a list of shell command lines and returns their output lines; RunCommands treats a
        /// result of 0 with at least one output line as success.
        /// </summary>
        private readonly ShellCommandDelegate commandDelegate;
        /// <summary>
        /// Receives the progress value and timestamped message from ProgressReport; it is also
        /// handed to the zip validator in PerformUpdate.
        /// </summary>
        private readonly UpdateDelegate updateDelegate;
        private readonly DeviceLocker deviceLocker = new DeviceLocker();

        /// <summary>
        /// Kept so that SetNextBoot and SendRestartCommand, which receive no parameters, can check
        /// the CloudUpdate flag.
        /// </summary>
        private UpdateParameters updateParameters = UpdateParameters.Default;
        /// <summary>
        /// Cumulative percent, capped at 100 by ProgressReport; CanUpdate restores it from the cc
        /// file on a resumed run, and SetNextBoot saves it there.
        /// </summary>
        private int percentage = 0;
        /// <summary>
        /// The divisor for each component's share of the bar: with 4 components each adds 100 / 4 =
        /// 25; with 3 each adds 33, reaching 99 until UpdateComplete writes 100.
        /// </summary>
        private int totalComponentCount = 0;
        /// <summary>
        /// Ensures the package files are copied into firmware/new/ at most once for the lifetime of
        /// this instance.
        /// </summary>
        private bool filesCopiedLocally = false;
        private string lockAddress = string.Empty;
        /// <summary>
        /// The last state written by SetUpdateRegister; the progress-bar branch also runs when the
        /// previous state was Updating, even if the new one is not.
        /// </summary>
        private UpdateRegisterState state;
        /// <summary>
        /// Together with updatingSv2Components, this decides whether SetUpdateRegister may start
        /// the progress-bar display.
        /// </summary>
        private bool sv2DisplayProgress = true;
        private bool updatingSv2Components = false;

        /// <summary>
        /// Set by CanUpdate from the ResetConfigurationSettings flag; SetNextBoot turns it into a
        /// resetlater marker when resuming, or into a resetrw marker (and clears it) otherwise.
        /// </summary>
        public bool ResetConfiguration { get; set; }

        /// <summary>
        /// The folder of the update package, with its trailing separator.
        /// </summary>
        public string SourceFolder { get; private set; }

        public ProductInformation ProductInformation { get; set; }

        /// <summary>
        /// Holds the recorded component versions and values such as Manufacturer; the changes are
        /// written out only by CommitChangesToFile.
        /// </summary>
        public DevicePersistentInfo DevicePersistentInfo { get; private set; }

        /// <summary>
        /// The source folder is stored exactly as given; SetNextBoot and PerformUpdate append file
        /// names or globs to it directly, and SetNextBoot compares it with the firmware/new/ path.
        /// </summary>
        public MatroxSv2Firmware(ShellCommandDelegate commandDelegate, UpdateDelegate updateDelegate, string sourceFolder)
        {
            this.commandDelegate = commandDelegate;
            this.updateDelegate = updateDelegate;
            SourceFolder = sourceFolder;
            DevicePersistentInfo = new DevicePersistentInfo(this);
        }

        /// <summary>
        /// Selects the components of the package that target the board and are out of date (all of
        /// them with UpdateAllSelectedComponents), with the components they require; the package's
        /// FirmwareComponentList becomes that selection. With nothing selected on the maintenance
        /// file system, the board must restart into the standard one.
        /// </summary>
        public UpdateReturnState CanUpdate(MatroxSv2FirmwareComponents.UpdatePackageContents package, UpdateParameters parameters)
        {
            // Setting this here also changes how SetNextBoot and SendRestartCommand behave in
            // later calls.
            updateParameters = parameters;
            ResetConfiguration = (parameters & UpdateParameters.ResetConfigurationSettings) == UpdateParameters.ResetConfigurationSettings;
            // The saved configuration is unpacked into /tmp: Program finds /tmp/tmp/versionNo and
            // keeps that backup, and PerformUpdate copies /tmp/rw back to /rw.
            if ((parameters & UpdateParameters.ConfigRestore) == UpdateParameters.ConfigRestore)
            {
                RunCommand("tar -xzf " + InfoFolder + "infoB.gg -C /tmp");
            }

            // A resumed update (ct marker) takes only what is still out of date, so that an update
            // of all components ends once each of them was written.
            bool resumedUpdate = File.Exists("/rw/firmware/ct");
            bool updateAll = (parameters & UpdateParameters.UpdateAllSelectedComponents) == UpdateParameters.UpdateAllSelectedComponents && !resumedUpdate;
            // Parsed from /proc/cmdline, for example "/dev/mmcblk0p3"; the last digit shows which
            // root file system is running, and the return value below depends on it.
            string rootMountDevice = GetRootMountDevice();

            // The installed versions are read by one thread a partition, under the cache file's read lock;
            // IncludeRequiredComponents reads the required components' versions under it too (skipLock).
            List<ItemLock> getVersionsItemLists = new List<ItemLock>();
            // Groups components by partition and keeps each one's index, so a thread can fill the
            // matching slot of currentVersions; partitions 1, 1, 3 give two groups with indexes
            // [0, 1] and [2].
            for (int i = 0; i < package.FirmwareComponentList.Count; i++)
            {
                MatroxSv2FirmwareComponents.FirmwareComponent component = package.FirmwareComponentList[i];
                ItemLock getVersionsItemList = getVersionsItemLists.Find(itemLock => itemLock.Name == component.PartitionIdentifier);
                if (getVersionsItemList == null)
                {
                    getVersionsItemList = new ItemLock(component.PartitionIdentifier);
                    getVersionsItemLists.Add(getVersionsItemList);
                }
                getVersionsItemList.FirmwareComponentList.Add(component);
                getVersionsItemList.IndexList.Add(i);
            }
            // Each slot is written by only one thread, so the array itself needs no lock.
            string[] currentVersions = new string[package.FirmwareComponentList.Count];
            List<Thread> getVersionsThreads = new List<Thread>();
            componentVersionCacheFileLocker.EnterReadLock();
            foreach (ItemLock getVersionsItemList in getVersionsItemLists)
            {
                // A foreach variable is a fresh variable on each iteration, so every thread
                // captures its own group; passing by ref only passes the same array reference.
                Thread getVersionsThread = new Thread(() => GetComponentsVersionThread(getVersionsItemList, package.DevicePath, rootMountDevice, ref currentVersions));
                getVersionsThread.Start();
                getVersionsThreads.Add(getVersionsThread);
            }
            // All threads are joined before any slot is read, so every installed version is known
            // before selection starts.
            getVersionsThreads.ForEach(getVersionsThread => getVersionsThread.Join());

            List<MatroxSv2FirmwareComponents.FirmwareComponent> selectedComponents = new List<MatroxSv2FirmwareComponents.FirmwareComponent>();
            foreach (MatroxSv2FirmwareComponents.FirmwareComponent component in package.FirmwareComponentList)
            {
                // Components aimed at another product, and Production components when
                // ProductionUpdate is not set, are dropped without printing a version line.
                if (!MatroxSv2FirmwareComponents.IsComponentTargetedMatch(component, ProductInformation)
                    || (component.ComponentImportance == MatroxSv2FirmwareComponents.Importance.Production && (parameters & UpdateParameters.ProductionUpdate) != UpdateParameters.ProductionUpdate))
                {
                    continue;
                }

                // IndexOf returns the first equal element, which is how the component's slot in
                // currentVersions is found.
                string installedVersion = currentVersions[package.FirmwareComponentList.IndexOf(component)];
                // The raw installed string is compared before ValidateVersionString replaces bad
                // values, so the "Unknown" text never affects the selection.
                if (updateAll || !VersionEqualOrNewer(installedVersion, component.VersionList[0]))
                {
                    selectedComponents.Add(component);
                }

                // The two strings are cleaned only for the message; an empty, too long, or oddly
                // charactered version is shown as the Unknown resource text.
                string newVersion = component.VersionList[0];
                ValidateVersionString(ref installedVersion, component);
                ValidateVersionString(ref newVersion, component);
                ProgressReport(-1, GetResource("ComponentVersions").Replace("%name%", component.FriendlyName).Replace("%installed%", installedVersion).Replace("%version%", newVersion));
            }

            // Loops over a snapshot, because IncludeRequiredComponents may add to
            // selectedComponents through the ref parameter.
            foreach (MatroxSv2FirmwareComponents.FirmwareComponent component in selectedComponents.ToArray())
            {
                IncludeRequiredComponents(component, ref selectedComponents, package.FirmwareComponentList, package.DevicePath, rootMountDevice);
            }
            componentVersionCacheFileLocker.ExitReadLock();

            package.FirmwareComponentList = selectedComponents;
            totalComponentCount = selectedComponents.Count;
            // A resumed update goes on with the count and percent that SetNextBoot saved in ct and cc.
            int savedValue;
            if (resumedUpdate && int.TryParse(File.ReadAllText("/rw/firmware/ct"), out savedValue))
            {
                totalComponentCount = savedValue;
            }
            if (resumedUpdate && File.Exists("/rw/firmware/cc") && int.TryParse(File.ReadAllText("/rw/firmware/cc"), out savedValue))
            {
                percentage = savedValue;
            }
            // For example, an empty selection while running from "/dev/mmcblk0p3" gives
            // RequiresRestartToContinue, while the same selection from "/dev/mmcblk0p1" gives
            // Success.
            return (selectedComponents.Count == 0 && rootMountDevice.EndsWith("3")) ? UpdateReturnState.RequiresRestartToContinue : UpdateReturnState.Success;
        }

        /// <summary>
        /// Writes the selected components in order. A component on the running root stops the run:
        /// the board restarts into the other file system and the updater goes on from there.
        /// </summary>
        public UpdateReturnState PerformUpdate(MatroxSv2FirmwareComponents.UpdatePackageContents package, UpdateParameters parameters)
        {
            updateParameters = parameters;
            string rootMountDevice = GetRootMountDevice();
            List<MatroxSv2FirmwareComponents.FirmwareComponent> components = package.FirmwareComponentList;
            // A component leaves the list only once it has been written, so a restart or an abort
            // leaves it at the head of the package's list.
            while (components.Count > 0)
            {
                MatroxSv2FirmwareComponents.FirmwareComponent component = components[0];
                string partition = package.DevicePath + component.PartitionIdentifier;
                // The partition path is built by string concatenation and must match the kernel's
                // root= device exactly; a component on the running root cannot be written in
                // place.
                if (partition == rootMountDevice)
                {
                    // Running from a partition ending in 1 sets the mm marker, and otherwise
                    // clears it. SetNextBoot also saves ct, cc and the remaining component names
                    // in cl, and copies the package when needed.
                    SetNextBoot(rootMountDevice.EndsWith("1"), true, package);
                    // Versions recorded for components already written must be committed before
                    // the reboot, or a resumed run would select them again.
                    DevicePersistentInfo.CommitChangesToFile(package.DevicePath);
                    SendRestartCommand();
                    return UpdateReturnState.RequiresRestartToContinue;
                }

                string sourceFile = SourceFolder + component.UpdateFileName;
                // Only .zip component files are validated before writing; if validation fails, the
                // register shows a failure and the LED turns red.
                if (component.UpdateFileName.EndsWith(".zip") && !new ZipComponentFileValidator().ValidateComponent(component, sourceFile, updateDelegate))
                {
                    return AbortUpdate();
                }

                ProgressReport(0, "Updating \"" + component.FriendlyName + "\" ...");
                DateTime startTime = DateTime.Now;
                List<string> response;
                // Both paths are quoted for the shell. The command already contains echo $?, so
                // RunCommand does not append another one, and the last output line is dd's exit
                // status.
                RunCommand("dd if=" + QuoteShellArgument(sourceFile) + " of=" + QuoteShellArgument(partition) + " bs=" + GetBlockSize((int)new FileInfo(sourceFile).Length) + " ; echo $?", out response);
                if (response[response.Count - 1] != "0")
                {
                    ProgressReport(-1, GetResource("ComponentUpdateFailed").Replace("%name%", component.FriendlyName));
                    return AbortUpdate();
                }

                // The version is recorded right after a successful write, so a resumed run finds
                // this component up to date.
                UpdateComponentVersionCacheFile(component, component.VersionList[0]);
                // Integer division: with 3 components each step adds 33, and the final 100 comes
                // from SetUpdateRegister with UpdateComplete below.
                ProgressReport(100 / totalComponentCount, "Updating \"" + component.FriendlyName + "\" took " + (int)(DateTime.Now - startTime).TotalSeconds + " seconds to complete");
                components.RemoveAt(0);
            }

            // ParfileBackup first keeps a copy of the current parfile unless one already exists;
            // then a four-line key=value file built from ProductInformation is loaded with
            // MtxParFile -i.
            if ((parameters & UpdateParameters.ForceParFileUpdate) == UpdateParameters.ForceParFileUpdate)
            {
                ParfileBackup("parfile.bak");
                File.WriteAllText("/tmp/parfile", "PcbNumber=" + ProductInformation.PcbNumber + "\nSubsysID=" + ProductInformation.SubsysID + "\nSerialNumber=" + ProductInformation.SerialNumber + "\nProductIdentifier=" + ProductInformation.ProductIdentifier + "\n");
                RunCommand("/tmp/tools/MtxParFile -i /tmp/parfile");
            }
            if ((parameters & UpdateParameters.SetBrand) == UpdateParameters.SetBrand || Rebrand)
            {
                DevicePersistentInfo.SetValue("Manufacturer", package.Manufacturer);
            }
            if ((parameters & UpdateParameters.ConfigRestore) == UpdateParameters.ConfigRestore)
            {
                // Restores the configuration that CanUpdate unpacked under /tmp/rw, overwriting
                // the current files under /rw.
                RunCommand("cp -a /tmp/rw/. /rw/");
            }
            DevicePersistentInfo.CommitChangesToFile(package.DevicePath);
            // UpdateComplete is exempt from the 99 cap in SetUpdateRegister, so the register
            // really shows 100.
            SetUpdateRegister(UpdateRegisterState.UpdateComplete, 100);

            if (ResetConfiguration)
            {
                // With restartUpdater false, SetNextBoot removes the go and resume files and
                // writes the resetrw marker before the reboot.
                SetNextBoot(false, false, package);
                SendRestartCommand();
                return UpdateReturnState.RequiresRestartToContinue;
            }
            return UpdateReturnState.Success;
        }

        /// <summary>
        /// The version recorded for the component, or an empty string when none is.
        /// </summary>
        public void GetComponentVersion(MatroxSv2FirmwareComponents.FirmwareComponent component, string devicePath, string rootMountDevice, out string version, bool skipLock)
        {
            // Callers that already hold the cache read lock, like the version threads in
            // CanUpdate, pass skipLock true; entering the read lock again on the same thread would
            // throw under the default no-recursion policy.
            if (!skipLock)
            {
                componentVersionCacheFileLocker.EnterReadLock();
            }

            version = DevicePersistentInfo.GetComponentVersion(component.Name);

            if (!skipLock)
            {
                componentVersionCacheFileLocker.ExitReadLock();
            }
        }

        /// <summary>
        /// The register keeps the current percent with the UpdateFailed state, since that state is
        /// not capped at 99, and the first LED is set to solid red.
        /// </summary>
        private UpdateReturnState AbortUpdate()
        {
            SetUpdateRegister(UpdateRegisterState.UpdateFailed, percentage);
            SetLedFlashState(LedColor.Red, LedBlink.Solid);
            return UpdateReturnState.AbortedComponentUpdateFailed;
        }

        #region Interface

        public bool CanCreateTempFolders()
        {
            // Removing any earlier folder first means the mkdir exit status, the last output line,
            // reflects whether /tmp is writable right now.
            List<string> commands = new List<string>();
            commands.Add("rm -rf /tmp/testaccess");
            commands.Add("mkdir /tmp/testaccess ; echo $?");
            List<string> response = null;
            RunCommands(commands, out response);

            return response[response.Count - 1] == "0";
        }

        public int GetPartitionSize(string devicePath, string partitionIdentifier)
        {
            int partitionSize = 0;

            List<string> response = null;
            // fdisk -u lists partitions in sectors; a line such as "/dev/sda2 2048 4095 ..."
            // splits into the device, start and end fields, giving a size of 4095 - 2048 = 2047.
            RunCommand("/sbin/fdisk -u -l " + devicePath, out response);
            foreach (string outputLine in response)
            {
                if (outputLine.StartsWith(devicePath + partitionIdentifier))
                {
                    string[] parts = outputLine.Split(new string[] { " " }, StringSplitOptions.RemoveEmptyEntries);
                    partitionSize = Convert.ToInt32(parts[2]) - Convert.ToInt32(parts[1]);
                    break;
                }
            }

            // Stays 0 when no listed line starts with the requested partition.
            return partitionSize;
        }

        /// <summary>
        /// Returns the largest end sector (third field) among the lines that start with the device
        /// path, or 0 when none do.
        /// </summary>
        public int GetLastPartitionBlock(string devicePath)
        {
            int lastBlock = 0;

            List<string> response = null;
            RunCommand("/sbin/fdisk -u -l " + devicePath, out response);
            foreach (string outputLine in response)
            {
                if (outputLine.StartsWith(devicePath))
                {
                    string[] parts = outputLine.Split(new string[] { " " }, StringSplitOptions.RemoveEmptyEntries);
                    int block = Convert.ToInt32(parts[2]);
                    if (block > lastBlock)
                    {
                        lastBlock = block;
                    }
                }
            }

            return lastBlock;
        }

        public virtual void SetNextBoot(bool maintenance, bool restartUpdater, MatroxSv2FirmwareComponents.UpdatePackageContents fileContents)
        {
            // Mounts partition 2 read-write: the suffix is "2" for /dev/sd paths and "p2" for
            // others, so "/dev/mmcblk0" becomes "/dev/mmcblk0p2".
            string mountFolder = MountPartition(fileContents.DevicePath + (fileContents.DevicePath.StartsWith("/dev/sd") ? "2" : "p2"), true, 3);
            bool cameFromWebInterface = true;
            // For a cloud update the go file is not written in the restart branch below.
            if ((updateParameters & UpdateParameters.CloudUpdate) == UpdateParameters.CloudUpdate)
            {
                cameFromWebInterface = false;
            }
            // If partition 2 cannot be mounted, no marker is written at all and the next boot
            // follows whatever markers are already there.
            if (!string.IsNullOrWhiteSpace(mountFolder))
            {
                if (!mountFolder.EndsWith("/"))
                {
                    mountFolder += "/";
                }
                RunCommand("mkdir -p " + mountFolder + "config/ >& /dev/null");
                RunCommand("mkdir -p " + mountFolder + "logs/ >& /dev/null");
                string updaterFolder = mountFolder + "boot/";
                RunCommand("mkdir -p " + updaterFolder + " >& /dev/null");
                string updaterCommFolder = mountFolder + "firmware/";
                RunCommand("mkdir -p " + updaterCommFolder + " >& /dev/null");
                RunCommand("mkdir -p " + updaterCommFolder + "new/ >& /dev/null");

                // The cached versions file on this partition is deleted unless the list includes a
                // MAINTENANCE_FILE_SYSTEM component.
                bool componentListHasNoMaintenanceFileSystem = true;
                if (fileContents != null)
                {
                    foreach (MatroxSv2FirmwareComponents.FirmwareComponent component in fileContents.FirmwareComponentList)
                    {
                        if (component.Name == "MAINTENANCE_FILE_SYSTEM")
                        {
                            componentListHasNoMaintenanceFileSystem = false;
                            break;
                        }
                    }
                }

                if (componentListHasNoMaintenanceFileSystem)
                {
                    RunCommand("rm " + mountFolder + "/firmware/versioncache");
                }

                if (maintenance)
                {
                    RunCommand("touch " + updaterFolder + "mm");
                }
                else
                {
                    RunCommand("rm " + updaterFolder + "mm >& /dev/null");
                }
                // The component list file cl is cleared each time and rebuilt below only when the
                // updater is to resume.
                RunCommand("rm " + updaterCommFolder + "cl >& /dev/null");
                RunCommand("rm " + updaterFolder + "rt >& /dev/null");

                if (restartUpdater)
                {
                    if (ResetConfiguration)
                    {
                        RunCommand("touch " + updaterFolder + "resetlater");
                    }
                    if (!string.IsNullOrWhiteSpace(CommandLine))
                    {
                        string cmdFile = updaterCommFolder + "cmd";
                        // Deleting before appending means the cmd file holds only the current
                        // command line.
                        if (File.Exists(cmdFile))
                        {
                            File.Delete(cmdFile);
                        }
                        StreamWriter matroxfile = File.AppendText(cmdFile);
                        matroxfile.Write(CommandLine);
                        matroxfile.Close();
                    }
                    // Skipped when the update already runs from firmware/new/, which would
                    // otherwise delete its own source files before copying them.
                    if (!filesCopiedLocally && SourceFolder != updaterCommFolder + "new/")
                    {
                        ProgressReport(-1, GetResource("CopyingUpdateFiles").Replace("%source%", SourceFolder).Replace("%destination%", updaterCommFolder + "new/"), true);
                        RunCommand("rm -rf " + updaterCommFolder + "new/*");
                        RunCommand("cp " + SourceFolder + "* " + updaterCommFolder + "new/");
                        filesCopiedLocally = true;
                    }
                    if (cameFromWebInterface)
                    {
                        // The go file always names /rw/firmware/new/, whatever folder partition 2
                        // was mounted on here.
                        RunCommand("echo \"/rw/firmware/new/\" > " + updaterCommFolder + "go");
                    }

                    // CanUpdate reads these back on a resumed run: for example, with 4 components
                    // and one already written, ct holds 4 and cc holds 25.
                    RunCommand("echo \"" + totalComponentCount + "\" > " + updaterCommFolder + "ct");
                    RunCommand("echo \"" + percentage + "\" > " + updaterCommFolder + "cc");

                    // Writes one quoted name per line, including the component that caused the
                    // restart, since it is still at the head of the list.
                    foreach (MatroxSv2FirmwareComponents.FirmwareComponent component in fileContents.FirmwareComponentList)
                    {
                        RunCommand("echo " + QuoteShellArgument(component.Name) + " >> " + updaterCommFolder + "cl");
                    }
                }
                else
                {
                    RunCommand("rm -f " + updaterCommFolder + "go >& /dev/null");
                    // The globs c? and c?? remove every two- or three-character name starting with
                    // c in firmware/, which covers ct, cc, cl and cmd, so a later start does not
                    // resume.
                    RunCommand("rm -f " + updaterCommFolder + "c? >& /dev/null");
                    RunCommand("rm -f " + updaterCommFolder + "c?? >& /dev/null");

                    if (ResetConfiguration)
                    {
                        RunCommand("touch " + updaterFolder + "resetrw");
                        // Cleared so the resetrw marker is requested only once per run.
                        ResetConfiguration = false;
                    }
                }
                // Flushes the marker files to storage before the caller reboots.
                RunCommand("sync");
            }
        }

        public bool IsLocked(string systemIdentifier)
        {
            bool locked = false;
            if (!TakeOverLock)
            {
                string lockAddress = GetLockAddress();
                if (lockAddress != string.Empty)
                {
                    // A lock held under this same identifier does not count as locked.
                    locked = lockAddress != systemIdentifier;
                }
            }

            return locked;
        }

        public string GetLockAddress()
        {
            Log.Debug("Entering MatroxSv2Firmware.GetLockAddress");
            string lockAddress = deviceLocker.LockAddress;

            Log.Debug("Exiting MatroxSv2Firmware.GetLockAddress with address=" + lockAddress);
            return lockAddress;
        }

        public bool Lock(string systemAddress)
        {
            bool returnValue = true;

            if (IgnoreLock)
            {
                // Here the method only checks whether the device is free; no lock is taken and no
                // address is stored.
                returnValue = !deviceLocker.IsLocked;
            }
            else
            {
                Log.Debug("Entering MatroxSv2Firmware.Lock with systemAddress=" + systemAddress);
                lockAddress = systemAddress;
                // On a first refusal the method reports it and retries with a forced take-over, so
                // the returned value is whatever the forced attempt returns.
                returnValue = deviceLocker.Lock(systemAddress, TakeOverLock);
                if (!returnValue)
                {
                    ProgressReport(-1, GetResource("ErrorLocalUpdaterOverwritingLockFile"), true);
                    returnValue = deviceLocker.Lock(systemAddress, true);
                }

                Log.Debug("Exiting MatroxSv2Firmware.Lock with returnValue=" + returnValue);
            }
            return returnValue;
        }

        public void Unlock()
        {
            if (!IgnoreLock)
            {
                Log.Debug("Entering MatroxSv2Firmware.Unlock");
                deviceLocker.Unlock();
                Log.Debug("Exiting MatroxSv2Firmware.Unlock");
            }
        }

        public bool IsWebServiceRunning(string serviceName)
        {
            Log.Debug("Entering MatroxSv2Firmware.IsWebServiceRunning checking for " + serviceName);

            bool isRunning = false;
            List<string> response = null;
            // The grep process itself shows in the ps output and is excluded by the "grep" check
            // below.
            RunCommand("ps | grep " + serviceName + ".WebServiceHost", out response);
            foreach (string line in response)
            {
                if (line.Contains(serviceName) && !line.Contains("grep"))
                {
                    isRunning = true;
                    break;
                }
            }

            Log.Debug("Entering MatroxSv2Firmware.IsWebServiceRunning returning " + isRunning);
            return isRunning;
        }

        public virtual void SendRestartCommand()
        {
            // Restarts without a PMC reset and without rearming the watchdog.
            SendRestartCommand(false, false);
        }

        public void PrepareFileSystemsForInfoFileWrite(out string otherFileSystem)
        {
            string activeRootDeviceMount = GetRootMountDevice();
            MountPartition(activeRootDeviceMount, true, 3);
            // Swaps the final digit between the two root partitions: "/dev/mmcblk0p3" becomes
            // "/dev/mmcblk0p1", and any other final digit becomes 3.
            string otherFileSystemDevice = activeRootDeviceMount.Substring(0, activeRootDeviceMount.Length - 1) + (activeRootDeviceMount.EndsWith("3") ? "1" : "3");
            // Comes back empty when the other root cannot be mounted, and callers then skip their
            // copy step.
            otherFileSystem = MountPartition(otherFileSystemDevice, true, 3);
        }

        public void SendRestartCommand(bool performPmcReset, bool rearmPmcWatchdog)
        {
            Log.Debug("Entering MatroxSv2Firmware.SendRestartCommand");

            List<string> response = null;

            // Writes the restart notice to the front-panel display before anything else runs.
            RunCommand("/tmp/tools/MvxLcdDemo -r 10 -p1 \"==== RESTARTING ====\" -p2 \"####################\"");
            if (DefaultHardwareRevision > -1)
            {
                RunCommand("/usr/local/bin/udrvsv2.sh");
            }
            SetUpdateRegister(UpdateRegisterState.Rebooting, percentage);
            // For a cloud update the method stops after setting the Rebooting register state and
            // issues no reboot.
            if ((updateParameters & UpdateParameters.CloudUpdate) != UpdateParameters.CloudUpdate)
            {
                if (performPmcReset)
                {
                    if (rearmPmcWatchdog)
                    {
                        RunCommand("/tmp/tools/MtxResetCtrl-NoDrv -wrt 90 -wre -wrce ; echo $? ; echo 0");
                    }
                    // All output of the tool is discarded, so response[0] is its exit status; a
                    // zero status is followed by a 30-second wait before the reboot.
                    RunCommand("/tmp/tools/MtxResetCtrl-NoDrv -gtpc >& /dev/null 2>&1 ; echo $? ; echo 0", out response);
                    if (response[0] == "0")
                    {
                        RunCommand("sleep 30");
                    }
                }
                RunCommand("/sbin/reboot");
            }
            Log.Debug("Exiting MatroxSv2Firmware.SendRestartCommand");
        }

        public UpdateReturnState RunCommands(List<string> commands, out List<string> response)
        {
            UpdateReturnState returnState = UpdateReturnState.Success;
            int responseLineCountBeforeRerunningCommand = 0;
            response = null;

            bool bypassIntegrityCheck = false;
            foreach (string command in commands)
            {
                // Commands that reboot, run the connman script or launch LocalUpdater.exe are run
                // once, and neither their result nor their output is checked.
                if (command.Contains("/sbin/reboot") || command.StartsWith(ConnmanStaticScript) || command.Contains("LocalUpdater.exe"))
                {
                    bypassIntegrityCheck = true;
                    break;
                }
            }

            int attempts = 0;
            while (responseLineCountBeforeRerunningCommand == 0)
            {
                // A shell that keeps failing is given up after five tries, a second apart.
                if (attempts > 0)
                {
                    if (attempts == 5)
                    {
                        returnState = UpdateReturnState.AbortedComponentUpdateFailed;
                        break;
                    }
                    Thread.Sleep(1000);
                }
                attempts++;
                int result = -1;
                try
                {
                    result = commandDelegate.Invoke(commands, out response);
                }
                catch { }
                // Exceptions from the delegate are swallowed and treated as a failed attempt, so
                // response may be left null.
                if (bypassIntegrityCheck)
                {
                    break;
                }
                // A result of 0 with no output lines still counts as a failure and is retried; the
                // echo $? that RunCommand appends guarantees at least one line.
                if (result == 0)
                {
                    responseLineCountBeforeRerunningCommand = response.Count;
                }
            }

            return returnState;
        }

        public UpdateReturnState RunCommand(string command)
        {
            List<string> response = null;
            return RunCommand(command, out response);
        }

        public UpdateReturnState RunCommand(string command, out List<string> response)
        {
            // Appending echo $? makes the exit status the last output line, which callers read as
            // response[response.Count - 1].
            if (!command.Contains("echo $?"))
            {
                command += " ; echo $?";
            }
            List<string> commands = new List<string>();
            commands.Add(command);
            return RunCommands(commands, out response);
        }

        public void SetDateTime()
        {
            Log.Debug("Entering SetDateTime");
            // Copies this process's local clock into the system clock, then writes it to the
            // hardware clock as UTC (-u -w).
            RunCommand("date -s \"" + DateTime.Now.ToString("yyyy-MM-dd H:mm:ss") + "\"");
            RunCommand("/sbin/hwclock -u -w");
            Log.Debug("Exiting SetDateTime");
        }

        public void GetNetworkAddress(MatroxSv2FirmwareComponents.NetworkAddress networkComponent)
        {
            // The interface is the first word of the component name; for example, "eth0 wired"
            // matches ifconfig lines starting with "eth0".
            string interfaceName = networkComponent.Name.Split(' ')[0];

            string currentAddress = string.Empty;
            List<string> response = null;
            RunCommand("ifconfig | grep 'HWaddr'", out response);
            for (int i = 0; i < response.Count; i++)
            {
                if (response[i].StartsWith(interfaceName))
                {
                    // The text after "HWaddr " is split on colons and rejoined, so the stored MAC
                    // address has no separators.
                    string[] macAddress = response[i].Split(new string[] { "HWaddr " }, StringSplitOptions.RemoveEmptyEntries)[1].Split(':');
                    networkComponent.MacAddress = string.Empty;
                    foreach (string macAddressPart in macAddress)
                    {
                        networkComponent.MacAddress += macAddressPart;
                    }
                    networkComponent.MacAddress = networkComponent.MacAddress.Trim();

                    // The current address is read only from the next output line, taking the text
                    // between "inet addr:" and the following space.
                    if ((response.Count > (i + 1)) && response[i + 1].Contains("inet addr:"))
                    {
                        currentAddress = response[i + 1].Split(':')[1].Split(' ')[0];
                        networkComponent.CurrentAddress = currentAddress;
                    }
                    break;
                }
            }
        }

        public string GetFileMD5(string filePath)
        {
            string md5 = string.Empty;
            List<string> response = null;
            RunCommand("/usr/bin/md5sum " + filePath + " | cut -f1 -d ' ' ; echo $?", out response);
            // Returns an empty string when the last output line is not "0"; otherwise the first
            // line holds the checksum field cut from md5sum's output.
            if (response[response.Count - 1] == "0")
            {
                md5 = response[0];
            }
            return md5;
        }

        public void SetUpdateRegister(UpdateRegisterState newState, int percentComplete)
        {
            registerAccessLocker.EnterWriteLock();

            // 99 is used for normal percent to prevent this number from being used in the register for other purposes. It is set to 100 before updating completed or failed to let sv2 Maintenance know the updater finished
            if (percentComplete > 99 && newState != UpdateRegisterState.UpdateComplete && newState != UpdateRegisterState.UpdateFailed)
            {
                percentComplete = 99;
            }
            // The state and the percent are combined with a bitwise OR and written as eight hex
            // digits; for example, 42 percent adds 0x2A to the state's bits.
            RunCommand("cd /tmp/tools/ ; ./MtxReg -w 0x1EFC 0x" + ((int)newState | percentComplete).ToString("X8"));

            try
            {
                // Uses /rw as the mount folder when /dev/mmcblk0p2 is not mounted yet; any failure
                // in this block is only logged, and the state is still recorded below.
                string mount = MountPartition("/dev/mmcblk0p2", true, 3, "/rw");
                if (!string.IsNullOrWhiteSpace(mount))
                {
                    RunCommand("echo \"" + percentComplete + "\" > " + mount + PERCENTCOMPLETEFILE);

                    #region sv2 display progress
                    if (sv2DisplayProgress && !updatingSv2Components)
                    {
                        if (newState == UpdateRegisterState.Updating || state == UpdateRegisterState.Updating)
                        {
                            // Make sure it's using the latest build
                            string progressBarFileInRW = mount + "/firmware/new/MtxProgressBarDisplay-NoDrv";
                            // A missing progress-bar binary in firmware/new/ is copied from the
                            // read-only root partition 3, if it is there.
                            if (!File.Exists(progressBarFileInRW))
                            {
                                // The instance that is running the updater is using an old copy of the cfr so we grab it from the roOS
                                string roOS = MountPartition("/dev/mmcblk0p3", false, 3);
                                if (!string.IsNullOrWhiteSpace(roOS))
                                {
                                    string progressBarFileInRoOS = roOS + "/usr/local/bin/MtxProgressBarDisplay-NoDrv";
                                    if (File.Exists(progressBarFileInRoOS))
                                    {
                                        File.Copy(progressBarFileInRoOS, progressBarFileInRW);
                                    }
                                }
                            }

                            string progressFileToRun = "/tmp/tools/MtxProgressBarDisplay-NoDrv";
                            DateTime rwSoftwareDate = File.GetLastWriteTime(progressBarFileInRW);
                            DateTime progressFileDate = File.GetLastWriteTime(progressFileToRun);
                            // GetLastWriteTime returns a fixed earliest time for a missing file,
                            // so the copy into /tmp/tools happens only when the /rw binary exists
                            // and is newer.
                            if (rwSoftwareDate > progressFileDate)
                            {
                                File.Copy(progressBarFileInRW, progressFileToRun, true);
                            }

                            // Make sure the driver is 0 and we are booted to production before doing anything
                            List<string> rtn = null;
                            // The display starts only when running from a partition ending in 1,
                            // or, on the other root, when lsmod finds no sv2 module (grep exits
                            // with 1).
                            bool updateProgress = GetMountPathPartition("/").EndsWith("1");
                            if (!updateProgress)
                            {
                                RunCommand("lsmod | grep 'sv2' >& /dev/null ; echo $?", out rtn);
                                updateProgress = rtn[0] == "1";
                            }

                            // All sv2s have the animation images in /tmp/tools/, so if it is missing something is wrong
                            if (updateProgress)
                            {
                                RunCommand("ls /tmp/tools/ActivitySwirl??.png >& /dev/null ; echo $?", out rtn);
                                updateProgress = rtn[0] == "0";
                            }

                            if (updateProgress)
                            {
                                // The [M] bracket keeps grep from matching its own command line;
                                // exit status 1 means the display is not running yet.
                                RunCommand("ps -ef | grep '[M]txProgressBarDisplay-NoDrv' >& /dev/null ; echo $?", out rtn);
                                if (rtn[0] == "1")
                                {
                                    RunCommand("ps -ef | grep '[V]alidator.exe -server' ; echo $?", out rtn);
                                    if (rtn[rtn.Count - 1] == "0")
                                    {
                                        // In ps -ef output the second field is the process ID, and
                                        // that process is killed before the display starts.
                                        string[] processLineParts = rtn[0].Split(new string[] { " " }, StringSplitOptions.RemoveEmptyEntries);
                                        if (processLineParts.Length > 1)
                                        {
                                            RunCommand("kill " + processLineParts[1]);
                                        }
                                    }

                                    // Register 0x1AFC is zeroed first; the loop below treats any
                                    // nonzero read-back as the end of the wait.
                                    RunCommand("cd /tmp/tools/ ; ./MtxReg -w 0x1AFC 0");

                                    string commandLine = "MtxProgressBarDisplay-NoDrv" +
                                        " -i ./FirmwareUpdaterbackground.png" +
                                        " -p 217 597 806 603" +
                                        " -a 480 470 544 534" +
                                        " --AnimBaseFileName ActivitySwirl" +
                                        " --AnimStepLoopTimeMs 75";

                                    // The display runs on its own thread because the command does
                                    // not return while it shows.
                                    Thread backgroundCommand = new Thread(new ThreadStart(delegate
                                    {
                                        RunCommand("cd /tmp/tools/ ; ./" + commandLine);
                                    }));
                                    backgroundCommand.Start();

                                    bool complete = false;
                                    while (!complete)
                                    {
                                        // Polls once a second: the read-back keeps only the hex
                                        // digits after "x", so "00000000" means keep waiting.
                                        RunCommand("sleep 1 ; cd /tmp/tools/ ; ./MtxReg -r 0x1AFC | grep 'Register' | cut -f2 -d'=' | cut -f2 -d'x'", out rtn);
                                        if (rtn.Count > 0)
                                        {
                                            try
                                            {
                                                complete = rtn[0] != "00000000";
                                            }
                                            catch { }
                                        }

                                        // The wait also ends if the display process exits before
                                        // the register changes.
                                        if (!complete)
                                        {
                                            RunCommand("ps -ef | grep '[M]txProgressBarDisplay-NoDrv' >& /dev/null ; echo $?", out rtn);
                                            if (rtn[0] == "1")
                                            {
                                                break;
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                    #endregion
                }
            }
            catch (Exception ex)
            {
                Log.Debug("Exception caught in SetUpdateRegister: " + ex.ToString());
            }
            // Recorded even after an exception, because the progress-bar branch compares against
            // it on the next call.
            state = newState;

            registerAccessLocker.ExitWriteLock();
        }

        public void SetLedFlashState(LedColor ledColor, LedBlink ledBlink, bool finished = false)
        {
            // With finished true, the second LED reset and the two closing setled.sh -sc commands
            // are skipped.
            RunCommand("cd /tmp/tools ; ./setled.sh -sc 0 0 ; ./setled.sh -sc 1 0 ; ./setled.sh -i 0 -c " + ((int)ledColor) + " -b " + ((int)ledBlink) + (finished ? string.Empty : " ; ./setled.sh -i 1 -c 0 -b 0 ; ./setled.sh -sc 0 2 ; ./setled.sh -sc 1 2"));
        }

        public string GetPartitionMountPath(string partitionLabel)
        {
            Log.Debug("Entering MatroxSv2Firmware.GetPartitionMountPath with label=" + partitionLabel);
            string mountPath = string.Empty;
            List<string> response = null;
            // Takes the first mount line containing the label; in "/dev/mmcblk0p2 on /rw type ext4
            // (rw,...)" the third whitespace-separated field, "/rw", is the mount path.
            RunCommand("mount | grep \"" + partitionLabel + "\" ; echo $?", out response);
            if (response[response.Count - 1] == "0")
            {
                mountPath = response[0].Split(null)[2];
            }

            Log.Debug("Exiting MatroxSv2Firmware.GetPartitionMountPath with mountPath=" + mountPath);
            return mountPath;
        }

        public void ParfileBackup(string file)
        {
            List<string> response;

            RunCommand("ls " + InfoFolder + file + " ; echo $?", out response);

            // An existing backup is never replaced, so the first saved parfile is the one that is
            // kept.
            if (response[response.Count - 1].Equals("0"))
            {
                Log.Info("A backup of the Parfile already exist.");
                return;
            }

            string parfileExecutable;

            RunCommand("ls /tmp/tools/MtxParFile ; echo $?", out response);
            // The tool in /tmp/tools is preferred; otherwise the installed copy under
            // /usr/local/bin is used.
            if (response[response.Count - 1].Equals("0"))
            {
                parfileExecutable = "/tmp/tools/MtxParFile -o ";
            }
            else
            {
                parfileExecutable = "/usr/local/bin/MtxParFile -o ";
            }

            string otherFileSystem;
            // Makes the running root writable and mounts the other root, so the backup lands in
            // /etc/device on both.
            PrepareFileSystemsForInfoFileWrite(out otherFileSystem);

            RunCommand(parfileExecutable + InfoFolder + file, out response);
            if (!string.IsNullOrWhiteSpace(otherFileSystem))
            {
                RunCommand("cp " + InfoFolder + file + " " + otherFileSystem + InfoFolder + file);
            }
        }

        public bool ReadWriteBackUp()
        {
            ProgressReport(-1, "Creating a backup of the r/w configurations.", true);
            string[] files = {
                                 "/rw/config/*",
                                 "/rw/test_results/*",
                                 "/rw/web/*",
                                 "/rw/shared/*",
                                 "/rw/key-*.xml",
                                 "/tmp/info3.gg"
                             };

            string backupFile = "infoB.gg";
            List<string> response;

            RunCommand("ls /etc/device/" + backupFile + " ; echo $?", out response);

            // An older archive is deleted so that the new tar below starts from nothing.
            if (response[response.Count - 1].Equals("0"))
            {
                Log.Info("A backup of the configurations already exist.");
                RunCommand("rm -rf " + InfoFolder + backupFile, out response);
            }
            RunCommand("cp /rw/firmware/info3.gg /tmp/info3.gg");

            string allfiles = " ";
            foreach (string file in files)
            {
                // Only patterns that ls can resolve are added, since tar stops on a path that is
                // missing.
                RunCommand("ls " + file + " ; echo $?", out response);
                if (response[response.Count - 1].Equals("0"))
                {
                    allfiles += file + " ";
                }
            }

            // The PMC settings and the version number are added to every archive, whatever other
            // files exist.
            RunCommand("/tmp/tools/readpmcsetting.sh > /tmp/pmc", out response);
            allfiles += "/tmp/pmc ";

            RunCommand("echo " + Version + " > /tmp/versionNo");
            allfiles += "/tmp/versionNo ";

            if (!string.IsNullOrWhiteSpace(allfiles))
            {
                string otherFileSystem;
                PrepareFileSystemsForInfoFileWrite(out otherFileSystem);

                // tar strips the leading "/", so unpacking into /tmp, as CanUpdate does, puts the
                // files under /tmp/rw/... and /tmp/tmp/versionNo.
                RunCommand("tar -czvf " + InfoFolder + backupFile + " " + allfiles, out response);

                if (!string.IsNullOrWhiteSpace(otherFileSystem))
                {
                    RunCommand("cp " + InfoFolder + backupFile + " " + otherFileSystem + InfoFolder + backupFile);
                }

                ProgressReport(-1, "Backup done ! Version of Backup is " + Version, true);
                return true;
            }
            return false;
        }

        public virtual string MountPartition(string devicePath, bool requireWriteAccess, int numberOfAttempts = 3, string preferredMountFolder = null)
        {
            string[] devicePathParts = devicePath.Split('/');
            // The label is the last path segment, so "/dev/mmcblk0p2" uses the label "mmcblk0p2"
            // and, by default, the mount folder /tmp/mmcblk0p2.
            string partitionLabel = devicePathParts[devicePathParts.Length - 1];
            string mountFolder = string.Empty;
            bool didMount = false;

            if (preferredMountFolder == null)
            {
                preferredMountFolder = "/tmp/" + partitionLabel;
            }

            mountLocker.EnterUpgradeableReadLock();

            // Each try force-unmounts the target folder, creates it and mounts the device; the
            // loop stops once the label shows in the mount output or the tries run out, leaving an
            // empty result.
            while (string.Empty == (mountFolder = GetPartitionMountPath(partitionLabel)) && numberOfAttempts > 0)
            {
                didMount = true;
                numberOfAttempts--;
                List<string> commands = new List<string>();
                commands.Add("umount -f " + preferredMountFolder + " >& /dev/null");
                commands.Add("mkdir -p " + preferredMountFolder + " >& /dev/null");
                commands.Add("mount -o " + (requireWriteAccess ? "rw" : "ro") + " " + devicePath + " " + preferredMountFolder + " >& /dev/null ; echo $?");
                mountLocker.EnterWriteLock();

                List<string> response = null;
                RunCommands(commands, out response);

                mountLocker.ExitWriteLock();
            }

            // A partition that was already mounted but read-only is remounted read-write in place.
            if (!didMount && requireWriteAccess && !GetPartitionMountWriteAccess(partitionLabel))
            {
                RunCommand("mount -o remount,rw " + mountFolder);
                didMount = true;

                // Remounting / read-write is followed by unmounting /var/lib.
                if (mountFolder == "/")
                {
                    RunCommand("umount /var/lib");
                }
            }

            mountLocker.ExitUpgradeableReadLock();

            // Only mounts or remounts done by this call are recorded, and each device path is
            // recorded at most once.
            if (didMount)
            {
                UpdaterMountsLocker.EnterUpgradeableReadLock();
                if (!UpdaterMounts.Contains(devicePath))
                {
                    UpdaterMountsLocker.EnterWriteLock();
                    UpdaterMounts.Add(devicePath);
                    UpdaterMountsLocker.ExitWriteLock();
                }
                UpdaterMountsLocker.ExitUpgradeableReadLock();
            }
            return mountFolder;
        }

        protected string GetRootMountDevice()
        {
            string rootMountDevice = string.Empty;
            List<string> response;
            RunCommand("cat /proc/cmdline", out response);
            // The text after the last "root=" is split on spaces, so "console=x
            // root=/dev/mmcblk0p3 rootwait" gives "/dev/mmcblk0p3".
            string[] cmdLineParts = response[0].Split(new string[] { "root=" }, StringSplitOptions.RemoveEmptyEntries);
            cmdLineParts = cmdLineParts[cmdLineParts.Length - 1].Split(' ');
            // A value of the form "a:b" keeps only the part after the colon.
            if (cmdLineParts[0].Contains(":"))
            {
                cmdLineParts = cmdLineParts[0].Split(':');
                rootMountDevice = cmdLineParts[1];
            }
            else
            {
                rootMountDevice = cmdLineParts[0];
            }

            return rootMountDevice;
        }

        protected bool GetPartitionMountWriteAccess(string partitionLabel)
        {
            Log.Debug("Entering MatroxSv2Firmware.GetPartitionMountWriteAccess with label=" + partitionLabel);
            bool writeAccess = false;
            List<string> response = null;
            // True only when a mount line for the label shows "(rw," in its options.
            RunCommand("mount | grep \"" + partitionLabel + "\" | grep \"(rw,\" ; echo $?", out response);
            writeAccess = response[response.Count - 1] == "0";

            Log.Debug("Exiting MatroxSv2Firmware.GetPartitionMountWriteAccess with writeAccess=" + writeAccess);
            return writeAccess;
        }

        protected void DismountPartition(string partitionLabel, int retry = 99999999)
        {
            Log.Debug("Entering MatroxSv2Firmware.DismountPartition with partition label=" + partitionLabel);

            string mountPath = string.Empty;
            mountLocker.EnterUpgradeableReadLock();
            // Unmounts until the label no longer appears in the mount output, stopping early at
            // the root mount or when the retry count reaches zero; folders under /tmp/ are removed
            // after their unmount.
            while (string.Empty != (mountPath = GetPartitionMountPath(partitionLabel)))
            {
                //Prevent any attempt to unmount root partition
                if (mountPath == "/")
                {
                    break;
                }

                mountLocker.EnterWriteLock();
                RunCommand("/bin/umount " + mountPath + " >& /dev/null");
                if (mountPath.StartsWith("/tmp/"))
                {
                    RunCommand("rmdir " + mountPath);
                }
                mountLocker.ExitWriteLock();

                retry--;
                if (retry < 1)
                {
                    break;
                }
            }
            mountLocker.ExitUpgradeableReadLock();

            Log.Debug("Exiting MatroxSv2Firmware.DismountPartition");
        }

        protected virtual void UpdateComponentVersionCacheFile(MatroxSv2FirmwareComponents.FirmwareComponent component, string version, bool skipLock = false)
        {
            if (!skipLock)
            {
                // The write lock waits for any readers, such as a CanUpdate selection that is in
                // progress; callers already holding it pass skipLock true.
                componentVersionCacheFileLocker.EnterWriteLock();
            }

            DevicePersistentInfo.SetComponentVersion(component.Name, version);

            if (!skipLock)
            {
                componentVersionCacheFileLocker.ExitWriteLock();
            }
        }

        private void GetComponentsVersionThread(ItemLock getVersionsItemList, string devicePath, string rootMountDevice, ref string[] currentVersions)
        {
            for (int i = 0; i < getVersionsItemList.FirmwareComponentList.Count; i++)
            {
                // Writes each result straight into the shared array slot whose original index is
                // stored in IndexList.
                GetComponentVersion(getVersionsItemList.FirmwareComponentList[i], devicePath, rootMountDevice, out currentVersions[getVersionsItemList.IndexList[i]], true);
            }
        }

        private bool ValidateVersionString(ref string version, MatroxSv2FirmwareComponents.FirmwareComponent firmwareComponent)
        {
            bool returnValue = false;
            // Accepts a non-blank value up to five characters longer than the package version,
            // made only of letters, digits, "/", "+", ".", "$" and spaces; for an expected
            // "1.2.3", up to 10 characters pass.
            if (!string.IsNullOrWhiteSpace(version)
                && firmwareComponent.VersionList.Count > 0
                && version.Length <= firmwareComponent.VersionList[0].Length + 5
                && !(new Regex(@"[^a-zA-Z0-9/+.$ ]").IsMatch(version)))
            {
                returnValue = true;
            }
            if (!returnValue)
            {
                version = GetResource("Unknown");
            }
            return returnValue;
        }

        private static string QuoteShellArgument(string value)
        {
            // Wraps the value in single quotes and turns each embedded quote into '\'' ; "it's"
            // becomes 'it'\''s', and null becomes ''.
            return "'" + (value ?? string.Empty).Replace("'", "'\\''") + "'";
        }

        private string GetResource(string resourceName)
        {
            // A missing resource or an exception gives an empty string, so the Replace chains
            // callers apply never operate on null.
            string returnValue = null;
            try
            {
                returnValue = MatroxCommon.GetResourceString(resourceName);
            }
            catch { }
            if (returnValue == null)
            {
                returnValue = string.Empty;
            }
            return returnValue;
        }

        private void ProgressReport(int percentToAdd, string message, bool setRegisterPercent = true)
        {
            logLocker.EnterWriteLock();

            // Holds the log lock while /rw/firmware/p exists, checking once a second, so every
            // progress report waits here until that file is removed.
            while (File.Exists("/rw/firmware/p"))
            {
                RunCommand("sleep 1 ; echo \"PAUSED\"");
            }
            if (percentToAdd > 0)
            {
                percentage += percentToAdd;
                if (percentage > 100)
                {
                    percentage = 100;
                }

                // With setRegisterPercent false the register receives 0 percent, but the
                // cumulative value still grows.
                SetUpdateRegister(UpdateRegisterState.Updating, setRegisterPercent ? percentage : 0);
            }

            if (message.StartsWith("Updating") && message.Contains("seconds to complete"))
            {
                // From "Updating \"X\" took 12 seconds to complete", estimation becomes "12" and
                // component becomes X, the text between the first pair of double quotes.
                string estimation = message.Split(new string[] { "took" }, StringSplitOptions.RemoveEmptyEntries)[1].Split(new string[] { " " }, StringSplitOptions.RemoveEmptyEntries)[0];
                string component = message.Split('"')[1];

                List<string> response = null;
                RunCommand("cat /rw/firmware/updatetime.csv ; echo $?", out response);
                bool saveTime = false;
                if (response[response.Count - 1] == "0")
                {
                    // The final output line is the cat exit status, so only the lines before it
                    // are searched.
                    for (int i = 0; i < response.Count - 1; i++)
                    {
                        if (response[i].StartsWith(component))
                        {
                            saveTime = true;
                            break;
                        }
                    }
                    if (saveTime)
                    {

                        // The file is rewritten line by line into a .new copy, adding ",12" to the
                        // component's line, and the copy then replaces the original.
                        for (int i = 0; i < response.Count - 1; i++)
                        {
                            if (response[i].StartsWith(component))
                            {
                                RunCommand("echo " + QuoteShellArgument(response[i] + "," + estimation) + " >> /rw/firmware/updatetime.csv.new");
                            }
                            else
                            {
                                RunCommand("echo " + QuoteShellArgument(response[i]) + " >> /rw/firmware/updatetime.csv.new");
                            }
                        }

                        RunCommand("rm /rw/firmware/updatetime.csv ; mv /rw/firmware/updatetime.csv.new /rw/firmware/updatetime.csv ; echo $?");
                    }
                }
                // A component without a line, or a missing file, gets a new "X,12" line appended.
                if (!saveTime)
                {
                    RunCommand("echo " + QuoteShellArgument(component + "," + estimation) + " >> /rw/firmware/updatetime.csv");
                }
            }

            #region sv2 display progress
            if (message.StartsWith("Updating") && !message.Contains("last"))
            {
                string animation = string.Empty;
                // Builds a 20-character bar with one "#" for each step where i * 5 is below the
                // percent; 33 percent gives 7 "#" and 13 "-".
                for (int i = 0; i < 20; i++)
                {
                    if (i * 5 < percentage)
                    {
                        animation += "#";
                    }
                    else
                    {
                        animation += "-";
                    }
                }

                RunCommand("/tmp/tools/MvxLcdDemo -i -r 10 -p1 \"===== UPDATING =====\" -p2 \"" + animation + "\"");
            }
            #endregion

            message = "[" + DateTime.Now.ToString("yyyy-MM-dd H:mm:ss") + "] " + message;
            // A negative value is passed on as given; zero or a positive value is replaced by the
            // cumulative percentage.
            int progress = percentToAdd >= 0 ? percentage : percentToAdd;

            updateDelegate.Invoke(progress, message);
            logLocker.ExitWriteLock();
        }

        #endregion
    }
}
