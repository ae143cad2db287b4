using System;
using System.Diagnostics;
using System.IO;
using Microsoft.Win32;

namespace AlvaLix.Tests
{
    // Mono reads MONO_REGISTRY_PATH once a process, so the whole run shares one registry folder of its own,
    // and ApplicationData (XDG_CONFIG_HOME) points into the run's own folder too.
    static class TestEnvironment
    {
        /// <summary>
        /// AddAdapter writes adapters under this key.
        /// </summary>
        public const string FtdiBusKey = @"SYSTEM\CurrentControlSet\Enum\FTDIBUS";
        /// <summary>
        /// Field initializers run before the static constructor body, so RunFolder is set by the
        /// time it is used there.
        /// </summary>
        public static readonly string RunFolder = NewFolder("run");

        static TestEnvironment()
        {
            Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", Path.Combine(RunFolder, "registry"));
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(RunFolder, "config"));
        }

        public static string NewFolder(string name)
        {
            // The GUID suffix gives every call a fresh folder, so runs never share files.
            string folder = Path.Combine(Path.GetTempPath(), "alvalix-tests", name + "-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            return folder;
        }

        // An adapter as the FTDI driver registers it
        public static void AddAdapter(string portName, int latency)
        {
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(FtdiBusKey + @"\VID_0403+PID_6001+" + portName + @"A\0000\Device Parameters"))
            {
                key.SetValue("PortName", portName);
                key.SetValue("LatencyTimer", latency, RegistryValueKind.DWord);
            }
        }

        public static string AppPath(string file)
        {
            return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, file);
        }

        // Runs a program of the build under mono as its user would; returns its exit code and what it printed
        public static int Run(string exe, string arguments, out string output, string registryFolder = null)
        {
            // The path is quoted so that a base directory with spaces stays one argument.
            ProcessStartInfo startInfo = new ProcessStartInfo("mono", "\"" + AppPath(exe) + "\" " + arguments);
            startInfo.UseShellExecute = false;
            startInfo.RedirectStandardOutput = true;
            // The child process reads this variable at its own start, so it gets the run's
            // registry unless another folder is given.
            startInfo.EnvironmentVariables["MONO_REGISTRY_PATH"] = registryFolder ?? Path.Combine(RunFolder, "registry");
            using (Process process = Process.Start(startInfo))
            {
                // Output is read before waiting, or a child that fills the pipe would block and
                // never exit.
                output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                return process.ExitCode;
            }
        }
    }
}
