using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Ports;
using System.Threading;

namespace AlvaLix.Tests
{
    // Starts the instrument stand-in behind socat on a fresh storage folder for each test, or a bare line, and ends them all.
    // The test run needs the modem-line shim preloaded (LD_PRELOAD) for SerialPort to open the pseudo-terminal.
    public sealed class InstrumentFixture : IDisposable
    {
        readonly List<Process> lines = new List<Process>();
        readonly List<SerialPort> ports = new List<SerialPort>();

        public SerialPort Start(string model, string prompt, out string storage, string sleepLine = "")
        {
            string folder = TestEnvironment.NewFolder("instrument");
            storage = Path.Combine(folder, "storage");
            Directory.CreateDirectory(storage);
            string link = Path.Combine(folder, "tty");
            // socat splits EXEC on spaces, so storage, model and prompt must hold none; an empty
            // sleep line adds no argument.
            string instrument = "mono " + TestEnvironment.AppPath("Instrument.exe") + " " + storage + " " + model + " " + prompt + " " + sleepLine;
            // The quotes keep the EXEC address one socat argument despite its spaces.
            return Open(link, "\"EXEC:" + instrument + ",pty,raw,echo=0\"");
        }

        // A line whose far end the test answers itself, for answers the stand-in does not give
        public SerialPort StartLine(out SerialPort farEnd)
        {
            string folder = TestEnvironment.NewFolder("line");
            SerialPort port = Open(Path.Combine(folder, "tty"), "PTY,link=" + Path.Combine(folder, "far") + ",raw,echo=0");
            farEnd = OpenPort(Path.Combine(folder, "far"));
            return port;
        }

        SerialPort Open(string link, string otherAddress)
        {
            ProcessStartInfo startInfo = new ProcessStartInfo("socat", "PTY,link=" + link + ",raw,echo=0 " + otherAddress);
            startInfo.UseShellExecute = false;
            lines.Add(Process.Start(startInfo));
            return OpenPort(link);
        }

        SerialPort OpenPort(string link)
        {
            // This waits at most 10 s (100 × 100 ms) for socat to create the link; after that,
            // Open is tried anyway.
            for (int wait = 0; wait < 100 && !File.Exists(link); wait++)
                Thread.Sleep(100);
            SerialPort port = new SerialPort(link, 115200, Parity.None, 8, StopBits.One);
            port.ReadTimeout = 2000;
            port.WriteTimeout = 2000;
            port.Open();
            ports.Add(port);
            return port;
        }

        // Waits, bounded, for what the instrument does after a call that returns before it is done
        public static bool WaitFor(Func<bool> done, int seconds = 60)
        {
            Stopwatch sw = Stopwatch.StartNew();
            while (!done())
            {
                if (sw.Elapsed.TotalSeconds > seconds)
                    return false;
                Thread.Sleep(200);
            }
            return true;
        }

        public void Dispose()
        {
            // Ports are closed before socat is killed, so no open port is left on a vanished
            // pseudo-terminal.
            foreach (SerialPort port in ports)
                port.Close();
            foreach (Process line in lines)
            {
                // Killing a process that has already exited throws, hence the check.
                if (!line.HasExited)
                    line.Kill();
                line.Dispose();
            }
        }
    }
}
