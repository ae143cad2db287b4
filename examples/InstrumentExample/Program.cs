/*
 * Opens a serial port at 115200 baud 8N1, checks for the given prompt, sets the instrument clock
 * to local time and uploads a file with the upload method for the chosen type. It exits with 0
 * only when the upload succeeds.
 */
using System;
using System.IO.Ports;

namespace AlvaLix
{
    // Opens the instrument's port, finds its prompt, sets its clock to now and uploads a file.
    class Program
    {
        static int Main(string[] args)
        {
            if (args.Length < 4)
            {
                Console.WriteLine("Usage: InstrumentExample <port> <PR1|CF2> <prompt> <file> [destination folder]");
                return 1;
            }
            // Case is ignored, so "pr1" also parses. A name that is not a member throws rather
            // than returning 1.
            MicroprocessorType type = (MicroprocessorType)Enum.Parse(typeof(MicroprocessorType), args[1], true);
            string destination = args.Length > 4 ? args[4] : "";

            using (SerialPort port = new SerialPort(args[0], 115200, Parity.None, 8, StopBits.One))
            {
                // Two-second limits make a read or write that stalls throw instead of blocking
                // forever.
                port.ReadTimeout = 2000;
                port.WriteTimeout = 2000;
                port.Open();

                bool found = SQComms.checkForPrompt(port, new[] { args[2] }, new string[0]);
                Console.WriteLine("Prompt found: " + found);
                if (!found)
                    return 1;

                // A null result prints "failed" but does not stop the upload.
                Console.WriteLine("Clock set: " + (SQComms.setClock(port, DateTime.Now) ?? "failed"));

                FirmwareLoader loader = new FirmwareLoader(port);
                // Any type other than PR1 takes the CF2 upload.
                bool uploaded = type == MicroprocessorType.PR1
                    ? loader.UploadFile_PR1(args[3], destination)
                    : loader.UploadFile_CF2(args[3], destination);
                Console.WriteLine("Uploaded: " + uploaded);
                return uploaded ? 0 : 1;
            }
        }
    }
}
