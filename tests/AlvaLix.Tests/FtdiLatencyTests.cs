/*
 * Checks FtdiLatency against adapters that TestEnvironment writes into the run's registry: reading
 * a port's latency timer, deciding from that value and the suppression file whether to prompt, and
 * setting the value. All tests share one registry for the run, so each uses port names no other
 * test uses.
 */
using System;
using System.IO;
using Xunit;

namespace AlvaLix.Tests
{
    public class FtdiLatencyTests
    {
        [Fact]
        public void ReadsTheLatencyOfTheAdapterOnThePort()
        {
            TestEnvironment.AddAdapter("COM21", 16);

            // The port name matches regardless of case, and a port with no adapter gives -1.
            Assert.Equal(16, FtdiLatency.GetLatencyTimer("com21"));
            Assert.Equal(-1, FtdiLatency.GetLatencyTimer("COM29"));
        }

        [Fact]
        public void PromptsAboveTheThresholdUnlessThePortIsSuppressed()
        {
            TestEnvironment.AddAdapter("COM22", 16);
            TestEnvironment.AddAdapter("COM23", 1);
            TestEnvironment.AddAdapter("COM24", 16);
            // The AddAdapter calls above have already run TestEnvironment's static constructor, so
            // the config folder variable is set before this path is built.
            string suppressFile = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "AlvaLix", "SuppressedFtdiPorts.txt");
            Directory.CreateDirectory(Path.GetDirectoryName(suppressFile));
            File.WriteAllLines(suppressFile, new[] { "COM24" });

            Assert.True(FtdiLatency.ShouldPrompt("COM22"));
            Assert.False(FtdiLatency.ShouldPrompt("COM23"));
            // With a threshold of 16, a latency of exactly 16 does not prompt; only a value above
            // the threshold does.
            Assert.False(FtdiLatency.ShouldPrompt("COM22", 16));
            Assert.False(FtdiLatency.ShouldPrompt("COM24"));

            FtdiLatency.ResetPromptSuppression();

            Assert.False(File.Exists(suppressFile));
            Assert.True(FtdiLatency.ShouldPrompt("COM24"));
        }

        [Fact]
        public void SetsTheLatencyWithTheToolBesideTheAssembly()
        {
            TestEnvironment.AddAdapter("COM25", 16);

            Assert.True(FtdiLatency.SetLatencyTimerElevated("COM25", 1));

            Assert.Equal(1, FtdiLatency.GetLatencyTimer("COM25"));
        }
    }
}
