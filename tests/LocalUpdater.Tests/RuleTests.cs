/*
 * Checks component selection, package matching, locking, resume limits and shell retries. Most
 * tests go through a check on a fresh Sv2Board and read its exit code. The model lookup, targeting
 * and contents tests call MatroxSv2FirmwareComponents directly, and the shell test builds
 * MatroxSv2Firmware with its own command delegate to count calls.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using Matrox;
using Utilities.Device;
using Xunit;

namespace LocalUpdater.Tests
{
    /// <summary>
    /// The version comparison and the required components, as a check on the stand-in board sees
    /// them.
    /// </summary>
    public class ComponentSelectionTests
    {
        [Fact]
        public void NewerOrDashedVersionsAreNotUpdated()
        {
            using (Sv2Board board = new Sv2Board())
            {
                // Maintenance recorded as newer than the package and Standard recorded as 1-2-0-7
                // both give exit 0, so neither component counts as needing an update.
                board.Write("rw/firmware/info3.gg", "{\"ComponentVersions\":{\"MAINTENANCE_FILE_SYSTEM\":\"1.3.0.0\",\"STANDARD_FILE_SYSTEM\":\"1-2-0-7\"}}");
                Assert.Equal(0, board.Run("-c"));
            }
        }

        [Fact]
        public void RequiredBeforeAndAfterComponentsArePulledIn()
        {
            using (Sv2Board board = new Sv2Board())
            {
                const string settings = "<FirmwareComponent><Name>SETTINGS</Name><FriendlyName>Settings</FriendlyName><UpdateFileName>settings.img</UpdateFileName>"
                    + "<PartitionIdentifier>p4</PartitionIdentifier><VersionList><string>1.0.0.0</string></VersionList></FirmwareComponent>";
                // Replace changes every Primary component; Standard is one of them, so it now
                // requires SETTINGS after it and MAINTENANCE_FILE_SYSTEM before it.
                board.EditPackage(contents => contents
                    .Replace("<ComponentImportance>Primary</ComponentImportance>", "<ComponentImportance>Primary</ComponentImportance>"
                        + "<RequiredAfterList><string>SETTINGS</string></RequiredAfterList><RequiredBeforeList><string>MAINTENANCE_FILE_SYSTEM</string></RequiredBeforeList>")
                    .Replace("</FirmwareComponentList>", settings + "</FirmwareComponentList>"));
                board.Write("rw/firmware/info3.gg", "{\"ComponentVersions\":{\"MAINTENANCE_FILE_SYSTEM\":\"1.2.0.3\",\"SETTINGS\":\"1.0.0.0\"}}");
                // The exit is 112, three bits above the low four, one more than the 48 of a fresh
                // board, because Settings is pulled in even though its version is current.
                Assert.Equal(16 + 32 + 64, board.Run("-c"));
                Assert.Contains("Adding component \"Maintenance file system\", required before \"Standard file system\", installed version 1.2.0.3", board.Output);
                Assert.Contains("Adding required component \"Settings\", installed version 1.0.0.0", board.Output);
            }
        }
    }

    /// <summary>
    /// Which package a board takes: the check exits with 6 when it takes none.
    /// </summary>
    public class PackageMatchingTests
    {
        /// <summary>
        /// Each row writes the PCB and SubsysID to the PAR file and the Manufacturer into info3.gg,
        /// then swaps the package's identifier and expects 48 for a match or 6 for none.
        /// </summary>
        [Theory]
        [InlineData("SV2-1001-07", "0999", "", "", "SV2-10", 48)]          // a bare identifier matches by PCB prefix
        [InlineData("SV2-1001-07", "0102", "", "", "SV2-1001:0101", 6)]    // PCB:SUBSYS needs that SubsysID
        [InlineData("SV2-1001-00", "0101", "", "", "SV2-1001:0101", 6)]    // an excluded revision
        [InlineData("SV2-1001-01", "0101", "Other", "", "SV2-1001:0101", 6)] // another manufacturer's package
        [InlineData("SV2-1001-01", "0101", "Other", "--update=512", "SV2-1001:0101", 48)] // unless the brand is set
        [InlineData("SV2-1001-01", "0100", "", "", "SV2-1001:0101", 48)]   // a rebranded board
        public void BoardTakesTheMatchingPackage(string pcbNumber, string subsysId, string manufacturer, string option, string productIdentifier, int exitCode)
        {
            using (Sv2Board board = new Sv2Board())
            {
                board.Write("par", "PcbNumber=" + pcbNumber + "\nSubsysID=" + subsysId + "\n");
                board.Write("rw/firmware/info3.gg", "{\"Values\":{\"Manufacturer\":\"" + manufacturer + "\"}}");
                board.EditPackage(contents => contents.Replace("<string>SV2-1001:0101</string>", "<string>" + productIdentifier + "</string>"));
                Assert.Equal(exitCode, board.Run("-c", option));
            }
        }

        [Fact]
        public void ModelComesFromTheListOrStays()
        {
            List<NameValuePair> models = new List<NameValuePair> { new NameValuePair { Name = "0101", Value = "Model A" } };
            // The first entry named "0101" supplies the model, and an unknown SubsysID keeps the
            // current one.
            Assert.Equal("Model A", MatroxSv2FirmwareComponents.GetModelFromList(models, "0101", "SV2"));
            Assert.Equal("SV2", MatroxSv2FirmwareComponents.GetModelFromList(models, "0102", "SV2"));
        }

        [Fact]
        public void ComponentTargetsBoardsAsPackagesDo()
        {
            ProductInformation board = new ProductInformation { PcbNumber = "SV2-1001-01", SubsysID = "0101" };
            MatroxSv2FirmwareComponents.FirmwareComponent component = new MatroxSv2FirmwareComponents.FirmwareComponent();
            // With no identifiers the component targets every board.
            Assert.True(MatroxSv2FirmwareComponents.IsComponentTargetedMatch(component, board));
            component.ProductIdentifierList.Add("SV2-1001:0102");
            // The PCB prefix matches, but SubsysID 0102 differs from the board's 0101.
            Assert.False(MatroxSv2FirmwareComponents.IsComponentTargetedMatch(component, board));
            component.ProductIdentifierList.Add("SV2-10");
            // One matching entry is enough, even though the entry before it fails.
            Assert.True(MatroxSv2FirmwareComponents.IsComponentTargetedMatch(component, board));
        }

        [Fact]
        public void ContentsFileIsReadIntoTheLists()
        {
            // Find with an always-true predicate returns the first package. The folder gets a
            // trailing slash because the file name is appended to it directly.
            MatroxSv2FirmwareComponents.UpdatePackageContents package = new MatroxSv2FirmwareComponents().ReadContentsFile(Sv2Board.PackageFolder + "/").Find(contents => true);
            Assert.Equal("Contents.xml", package.FileName);
            Assert.Equal(new[] { "SV2-1001:0101" }, package.ProductIdentifierList);
            Assert.Equal("SV2 Stand-in Controller", package.ModelList[0].Value);
            Assert.Equal(new[] { "SV2-1001-00" }, package.ExcludedPcbRevisionList);
            Assert.Equal("ReleaseNotes.txt", package.SupportFileList[0].Name);
            MatroxSv2FirmwareComponents.FirmwareComponent standard = package.FirmwareComponentList[1];
            Assert.Equal(new object[] { "STANDARD_FILE_SYSTEM", "p1", "1.2.0.7", MatroxSv2FirmwareComponents.Importance.Primary },
                new object[] { standard.Name, standard.PartitionIdentifier, standard.VersionList[0], standard.ComponentImportance });
            package.FirmwareComponentList.Clear();
            Assert.Equal(2, package.CompleteFirmwareComponentList.Count);
        }
    }

    /// <summary>
    /// The device lock and the retry guard of a resumed update.
    /// </summary>
    public class LockAndResumeTests
    {
        [Fact]
        public void DeviceLockOfAnotherUpdaterIsOverwrittenRefusedOrTakenOver()
        {
            using (Sv2Board board = new Sv2Board())
            {
                // A lock held by another name: a plain check exits 48 with "overwriting lock" and
                // leaves no lock behind.
                board.Write("rw/firmware/lock", "remote-updater");
                Assert.Equal(48, board.Run("-c"));
                Assert.Contains("overwriting lock", board.Output);
                Assert.Equal(string.Empty, board.Read("rw/firmware/lock"));

                board.Write("rw/firmware/lock", "remote-updater");
                // With --ignorelock the run exits 10 with "unit locked", and the other holder's
                // lock stays in place.
                Assert.Equal(10, board.Run("-c", "--ignorelock"));
                Assert.Contains("unit locked", board.Output);
                Assert.Equal("remote-updater", board.Read("rw/firmware/lock"));

                // With --takeoverlock the check exits 48 and does not report overwriting a lock.
                Assert.Equal(48, board.Run("-c", "--takeoverlock"));
                Assert.DoesNotContain("overwriting lock", board.Output);
            }
        }

        [Fact]
        public void FifthIdenticalResumeStopsTheUpdate()
        {
            using (Sv2Board board = new Sv2Board())
            {
                // cl and cb name the same component, and with cr at 4 this run is the fifth
                // identical resume.
                foreach (string marker in new[] { "cl", "cb" })
                {
                    board.Write("rw/firmware/" + marker, "STANDARD_FILE_SYSTEM\n");
                }
                board.Write("rw/firmware/cr", "4");
                board.Write("rw/firmware/ct", "2");
                // The run still exits 48, but it reports "cannot proceed", sets 0x464
                // (UpdateFailed at 100 percent), clears ct, cl and cr, and leaves p1 unwritten.
                Assert.Equal(48, board.Run());
                Assert.Contains("cannot proceed", board.Output);
                Assert.Equal("0x00000464\n", board.Read("reg/0x1EFC"));
                Assert.Equal(string.Empty, board.Read("rw/firmware/ct") + board.Read("rw/firmware/cl") + board.Read("rw/firmware/cr") + board.Read("mmcblk0p1"));
            }
        }
    }

    /// <summary>
    /// A shell command whose shell fails is tried again, but not forever.
    /// </summary>
    public class ShellCommandTests
    {
        [Fact]
        public async Task FailingShellIsRetriedThenGivenUp()
        {
            int calls = 0;
            List<string> response = null;
            // Call 1 throws, call 2 returns no lines and call 3 returns "0". RunCommand keeps
            // calling until it gets output, so the first RunCommand uses 3 calls.
            MatroxSv2Firmware firmware = new MatroxSv2Firmware((IList<string> commands, out List<string> lines) =>
            {
                lines = new List<string>();
                if (++calls == 1)
                {
                    throw new IOException();
                }
                if (calls == 3)
                {
                    lines.Add("0");
                }
                return 0;
            }, (percent, message) => { }, "/tmp/");
            Assert.Equal(UpdateReturnState.Success, firmware.RunCommand("true", out response));
            Assert.Equal(new[] { "0" }, response);

            // From now on the delegate only returns empty output; calls 11 to 15 make 5 tries
            // before the command gives up with AbortedComponentUpdateFailed.
            calls = 10;
            Task<UpdateReturnState> failing = Task.Run(() => firmware.RunCommand("true"));
            // The 30-second race makes a retry loop that never ends fail the test instead of
            // hanging it.
            Assert.Same(failing, await Task.WhenAny(failing, Task.Delay(TimeSpan.FromSeconds(30))));
            Assert.Equal(UpdateReturnState.AbortedComponentUpdateFailed, await failing);
            Assert.Equal(15, calls);
        }
    }
}
