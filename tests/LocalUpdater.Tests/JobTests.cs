/*
 * Runs the updater once per job on a fresh Sv2Board and checks the exit code, the console output
 * and the files the board leaves under its State folder. Those files cover registers, LEDs,
 * partitions, events and the rw/firmware markers. The resume test calls Run several times on one
 * board, so each run starts from the files the previous run left.
 */
using System.IO;
using Xunit;

namespace LocalUpdater.Tests
{
    /// <summary>
    /// One test a job, each on a fresh stand-in board.
    /// </summary>
    public class JobTests
    {
        /// <summary>
        /// Read once per test class and compared byte for byte with the partitions the updater
        /// writes.
        /// </summary>
        private static readonly byte[] MaintenanceImage = File.ReadAllBytes(Path.Combine(Sv2Board.PackageFolder, "maintenance.img"));
        private static readonly byte[] StandardImage = File.ReadAllBytes(Path.Combine(Sv2Board.PackageFolder, "standard.img"));

        [Fact]
        public void HelpPrintsTheUsageAndRunsNoDeviceTool()
        {
            using (Sv2Board board = new Sv2Board())
            {
                // Help must exit 0 without writing any register, LED or partition file.
                Assert.Equal(0, board.Run("--help"));
                Assert.Contains("mono ./LocalUpdater.exe [options]", board.Output);
                Assert.Empty(Directory.GetFiles(Path.Combine(board.State, "reg")));
                Assert.Equal(string.Empty, board.Read("leds") + board.Read("mmcblk0p1") + board.Read("mmcblk0p3"));
            }
        }

        [Fact]
        public void CheckOnAFreshBoardFindsBothComponentsPending()
        {
            using (Sv2Board board = new Sv2Board())
            {
                // An exit code of 48 has its low four bits at 0, which is Success, the part that
                // UpdateReturnState keeps there.
                Assert.Equal(48, board.Run("-c"));
                Assert.Contains("Device identified as SV2 Stand-in Controller", board.Output);
                Assert.Contains("Serial number: SV2T000123", board.Output);
                Assert.Contains("SV2 temperature: 45 C", board.Output);
                Assert.Contains("FPGA0 temperature: 52 C", board.Output);
                Assert.Contains("\"Standard file system\": installed version unknown, package version 1.2.0.7", board.Output);
                // 0x364 is UpdateComplete (0x300) ORed with 100 percent (0x64).
                Assert.Equal("0x00000364\n", board.Read("reg/0x1EFC"));
                // Every console line must also appear in ttyS0, so the output goes to the serial
                // port as well.
                foreach (string line in board.Output.Split('\n'))
                {
                    Assert.Contains(line, board.Read("ttyS0"));
                }
                // A check writes no partition.
                Assert.Equal(string.Empty, board.Read("mmcblk0p1") + board.Read("mmcblk0p3"));
            }
        }

        [Fact]
        public void UpdateRestartsIntoMaintenanceResumesAndRebootsBack()
        {
            using (Sv2Board board = new Sv2Board())
            {
                // The first run writes the maintenance image to p3 and boots into it, records
                // STANDARD_FILE_SYSTEM in cl as the next component, and keeps the lock under
                // "local".
                Assert.Equal(0, board.Run());
                Assert.Equal(MaintenanceImage, File.ReadAllBytes(Path.Combine(board.State, "mmcblk0p3")));
                Assert.Matches("Updating \"Maintenance file system\" took [0-9]+ seconds to complete \\(50%\\)", board.Output);
                Assert.Contains("root=/dev/mmcblk0p3", board.Read("cmdline"));
                Assert.Equal("STANDARD_FILE_SYSTEM\n", board.Read("rw/firmware/cl"));
                Assert.True(File.Exists(Path.Combine(board.State, "etc-device/infoB.gg")));
                Assert.Equal("local", board.Read("rw/firmware/lock"));

                // The second run resumes from the maintenance system, writes the standard image to
                // p1, logs its time in updatetime.csv and copies the release notes.
                Assert.Equal(0, board.Run());
                Assert.Equal(StandardImage, File.ReadAllBytes(Path.Combine(board.State, "mmcblk0p1")));
                Assert.Contains("Updating \"Standard file system\" ... (50%)", board.Output);
                Assert.Contains("Update complete", board.Output);
                Assert.Contains("Standard file system,", board.Read("rw/firmware/updatetime.csv"));
                Assert.Contains("===== UPDATING =====", board.Read("lcd"));
                Assert.NotEqual(string.Empty, board.Read("rw/firmware/current/ReleaseNotes.txt"));

                // The third run reboots back to p1. By now the events file holds two reboots, and
                // the lock, go and ct files are gone.
                Assert.Equal(0, board.Run());
                Assert.Contains("final reboot", board.Output);
                Assert.Equal("reboot\nreboot\n", board.Read("events"));
                Assert.Contains("root=/dev/mmcblk0p1", board.Read("cmdline"));
                Assert.Equal(string.Empty, board.Read("rw/firmware/lock") + board.Read("rw/firmware/go") + board.Read("rw/firmware/ct"));

                // A check after the update exits 0, unlike the 48 seen on a fresh board.
                Assert.Equal(0, board.Run("-c"));
            }
        }

        [Fact]
        public void UnsupportedBoardTurnsTheLedRedAndStopsTheRestarts()
        {
            using (Sv2Board board = new Sv2Board())
            {
                // An unknown PCB, with go and ct set as if an update were being resumed.
                board.Write("par", "PcbNumber=XYZ-9999-01\nSubsysID=0101\n");
                board.Write("rw/firmware/go", "/rw/firmware/new/");
                board.Write("rw/firmware/ct", "2");
                // 6 is the exit for a board that takes no package. The LED is set to color 2, Red,
                // with blink 0, Solid, and 0x464 is UpdateFailed (0x400) ORed with 100 percent.
                Assert.Equal(6, board.Run("-c"));
                Assert.Contains("unsupported", board.Output);
                Assert.Contains("0 color=2 blink=0", board.Read("leds"));
                Assert.Equal("0x00000464\n", board.Read("reg/0x1EFC"));
                // Clearing go and ct keeps the board from restarting into the update again.
                Assert.Equal(string.Empty, board.Read("rw/firmware/go") + board.Read("rw/firmware/ct"));
            }
        }

        [Fact]
        public void AnotherUpdaterHoldingTheSingleInstanceLockGivesTen()
        {
            using (Sv2Board board = new Sv2Board())
            {
                // The mere presence of this file makes the run exit with 10.
                board.Write("tmp/FirmwareUpdaterSingleInstance", string.Empty);
                Assert.Equal(10, board.Run("-c"));
            }
        }

        [Fact]
        public void IdAndSerialOverridesAreWrittenToTheParFile()
        {
            using (Sv2Board board = new Sv2Board())
            {
                // --id takes a PCB:SUBSYS pair. The serial is expected back in upper case, and the
                // next run writes both into the PAR file and backs up the old one.
                Assert.Equal(0, board.Run("--id=SV2-1001-02:0101", "--sn=newserial", "--update=all"));
                Assert.Contains("Serial number: NEWSERIAL", board.Output);
                Assert.Equal(0, board.Run());
                Assert.Contains("PcbNumber=SV2-1001-02\nSubsysID=0101\nSerialNumber=NEWSERIAL\n", board.Read("par"));
                Assert.Contains("SerialNumber=SV2T000123", board.Read("etc-device/parfile.bak"));
            }
        }

        [Fact]
        public void CloudUpdateNeitherLocksNorRebootsAndReturnsTheState()
        {
            using (Sv2Board board = new Sv2Board())
            {
                // --cloud exits 2, RequiresRestartToContinue, after writing p3, and it does so
                // without rebooting, setting go or taking the lock.
                Assert.Equal(2, board.Run("--cloud"));
                Assert.Equal(MaintenanceImage, File.ReadAllBytes(Path.Combine(board.State, "mmcblk0p3")));
                Assert.Equal(string.Empty, board.Read("events") + board.Read("rw/firmware/go") + board.Read("rw/firmware/lock"));
            }
        }

        [Fact]
        public void NotifyUsbHandsTheUpdateToTheUpdateService()
        {
            using (Sv2Board board = new Sv2Board())
            {
                // 128 is 0x80, NotifyUsbBeforeReboot: the update service is restarted, the options
                // are saved in cmd and go points at the new package.
                Assert.Equal(0, board.Run("--update=128"));
                Assert.Equal("restart upfw.service\n", board.Read("events"));
                Assert.Equal("--update=128", board.Read("rw/firmware/cmd"));
                Assert.Equal("/rw/firmware/new\n", board.Read("rw/firmware/go"));
            }
        }

        [Fact]
        public void DoNothingBitsExitWithOne()
        {
            using (Sv2Board board = new Sv2Board())
            {
                // 3072 is 0xC00, the DoNothing bits, which exits 1 before anything is printed.
                Assert.Equal(1, board.Run("--update=3072"));
                Assert.Equal(string.Empty, board.Output);
            }
        }

        [Fact]
        public void DamagedZipComponentAbortsTheUpdate()
        {
            using (Sv2Board board = new Sv2Board())
            {
                // The package is changed to name maintenance.zip, and that file is given non-zip
                // content.
                board.EditPackage(contents => contents.Replace("maintenance.img", "maintenance.zip"), "maintenance.zip", "not a zip");
                // The run still exits 0, and failure shows in the output, in 0x400 (UpdateFailed
                // at 0 percent) and in a red LED, while p3 stays unwritten and no event is
                // recorded.
                Assert.Equal(0, board.Run());
                Assert.Contains("maintenance.zip is not a valid zip file", board.Output);
                Assert.Contains("update failed", board.Output);
                Assert.Equal("0x00000400\n", board.Read("reg/0x1EFC"));
                Assert.Contains("0 color=2 blink=0", board.Read("leds"));
                Assert.Equal(string.Empty, board.Read("mmcblk0p3") + board.Read("events"));
            }
        }
    }
}
