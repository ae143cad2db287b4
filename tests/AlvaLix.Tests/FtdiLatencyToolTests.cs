/*
 * Runs FtdiLatencyTool.exe under mono through TestEnvironment.Run and checks its exit code, its
 * printed message and the latency left in the registry.
 */
using Xunit;

namespace AlvaLix.Tests
{
    public class FtdiLatencyToolTests
    {
        [Fact]
        public void SetsTheLatencyOfTheNamedAdapterOnly()
        {
            TestEnvironment.AddAdapter("COM14", 16);
            TestEnvironment.AddAdapter("COM15", 16);

            // Exit code 0 means success, and COM15 staying at 16 shows that only the named adapter
            // changes.
            Assert.Equal(0, TestEnvironment.Run("FtdiLatencyTool.exe", "COM14 1", out string output));

            Assert.Contains("FTDI latency timer set to 1ms on COM14", output);
            Assert.Equal(1, FtdiLatency.GetLatencyTimer("COM14"));
            Assert.Equal(16, FtdiLatency.GetLatencyTimer("COM15"));
        }

        /// <summary>
        /// Every case exits with 1: no arguments, the latencies 0 and 256 just outside 1 to 255,
        /// and a port with no adapter.
        /// </summary>
        [Theory]
        [InlineData("", "Usage: FtdiLatencyTool <COM port> <latency ms>")]
        [InlineData("COM14 0", "Latency must be between 1 and 255")]
        [InlineData("COM14 256", "Latency must be between 1 and 255")]
        [InlineData("COM99 1", "No FTDI device found on COM99")]
        public void RefusesWhatItCannotDo(string arguments, string message)
        {
            TestEnvironment.AddAdapter("COM14", 16);

            Assert.Equal(1, TestEnvironment.Run("FtdiLatencyTool.exe", arguments, out string output));

            Assert.Contains(message, output);
        }

        [Fact]
        public void SaysSoWhenNoFtdiDriverIsInstalled()
        {
            // A new, empty folder used as the tool's registry has no FTDIBUS key, so the tool
            // prints the general message rather than the one naming a port.
            string emptyRegistry = TestEnvironment.NewFolder("registry");

            Assert.Equal(1, TestEnvironment.Run("FtdiLatencyTool.exe", "COM14 1", out string output, emptyRegistry));

            Assert.Contains("No FTDI devices found", output);
        }
    }
}
