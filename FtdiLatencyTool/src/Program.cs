/*
 * Sets the latency timer of the FTDI serial adapter bound to a given COM port by writing to the
 * Windows registry. Main checks the port and millisecond arguments, walks each device under the
 * FTDIBUS enum key, and writes LatencyTimer into the first one whose PortName matches, returning 0
 * on success and 1 otherwise.
 */
using Microsoft.Win32;
using System.Runtime.Versioning;

namespace FtdiLatencyTool;

[SupportedOSPlatform("windows")]
class Program
{
    const string FTDIBUS_KEY = @"SYSTEM\CurrentControlSet\Enum\FTDIBUS";

    static int Main(string[] args)
    {
        if (args.Length < 2)
        {
            Console.WriteLine("Usage: FtdiLatencyTool <COM port> <latency ms>");
            Console.WriteLine("Example: FtdiLatencyTool COM14 1");
            return 1;
        }

        string portName = args[0];
        // A latency of 0, 256 or non-numeric text such as "abc" fails here and exits with 1.
        if (!int.TryParse(args[1], out int latency) || latency is < 1 or > 255)
        {
            Console.WriteLine("Latency must be between 1 and 255");
            return 1;
        }

        try
        {
            using var busKey = Registry.LocalMachine.OpenSubKey(FTDIBUS_KEY);
            if (busKey == null)
            {
                Console.WriteLine("No FTDI devices found");
                return 1;
            }

            foreach (string devName in busKey.GetSubKeyNames())
            {
                // Only instance 0000 of each device is checked, and devices lacking it are
                // skipped.
                string paramsKey = $@"{devName}\0000\Device Parameters";
                // The key is opened writable, so a process without write access to HKLM gets an
                // exception, which the catch turns into exit code 1.
                using var key = busKey.OpenSubKey(paramsKey, writable: true);
                if (key == null) continue;

                // Names match ignoring case, so "com14" finds COM14.
                if (key.GetValue("PortName") is string pn &&
                    string.Equals(pn, portName, StringComparison.OrdinalIgnoreCase))
                {
                    key.SetValue("LatencyTimer", latency, RegistryValueKind.DWord);
                    Console.WriteLine($"FTDI latency timer set to {latency}ms on {portName}");
                    return 0;
                }
            }

            Console.WriteLine($"No FTDI device found on {portName}");
            return 1;
        }
        catch (Exception ex)
        {
            Console.WriteLine($"Error: {ex.Message}");
            return 1;
        }
    }
}
