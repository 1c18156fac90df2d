using Xunit;

namespace LocalUpdater.Tests
{
    /// <summary>
    /// One test a job, each on a fresh stand-in board.
    /// </summary>
    public class JobTests
    {
        [Fact]
        public void HelpPrintsTheUsageAndTouchesNoPartition()
        {
            using (Sv2Board board = new Sv2Board())
            {
                Assert.Equal(0, board.Run("--help"));
                Assert.Contains("mono ./LocalUpdater.exe [options]", board.Output);
                Assert.Equal(string.Empty, board.Read("mmcblk0p1") + board.Read("mmcblk0p3"));
            }
        }
    }
}
