// Stand-in for the instrument (a PR1 or a CF2) at the far end of the serial line.
// socat puts it on the other side of a pseudo-terminal; it talks on its standard
// input and output, does on its storage folder what each command means and answers
// the way SQComms and FirmwareLoader read the answers. YMODEM transfers are received
// by lrzsz's rb, relayed to the same line.
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using Microsoft.Win32;

namespace Instrument
{
    class Program
    {
        const string FTDIBUS_KEY = @"SYSTEM\CurrentControlSet\Enum\FTDIBUS";
        const string FIRMWARE_FILE = "firmware.bin";
        const int CTRL_C = 3;
        const int ESC = 27;
        const int SOH = 1;
        const int STX = 2;

        static string storage;
        static bool cf2;
        static string prompt;
        static string sleepLine;
        static bool asleep;
        static TimeSpan clockOffset;

        static int Main(string[] args)
        {
            if (args.Length < 3)
            {
                Write(2, "Usage: Instrument <storage folder> <PR1|CF2> <prompt> [sleep line] [COMn]\n");
                return 1;
            }
            storage = Path.GetFullPath(args[0]);
            Directory.CreateDirectory(storage);
            cf2 = args[1].Equals("CF2", StringComparison.OrdinalIgnoreCase);
            prompt = args[2];
            // After the prompt: a COM name (COMn) registers the cable, anything else is the sleep line to start asleep
            sleepLine = args.Skip(3).FirstOrDefault(arg => !IsComName(arg)) ?? "";
            asleep = sleepLine.Length > 0;
            foreach (string comName in args.Skip(3).Where(IsComName))
                RegisterCable(comName);

            while (true)
            {
                string line = ReadCommand();
                Execute(line.Trim());
                Write("\r\n" + prompt);
            }
        }

        static bool IsComName(string arg)
        {
            return arg.StartsWith("COM", StringComparison.OrdinalIgnoreCase) && arg.Length > 3 && arg.Substring(3).All(char.IsDigit);
        }

        // The USB cable as the FTDI driver registers it
        static void RegisterCable(string comName)
        {
            string deviceKey = FTDIBUS_KEY + @"\VID_0403+PID_6001+SQ" + comName + @"A\0000\Device Parameters";
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(deviceKey))
            {
                key.SetValue("PortName", comName);
                if (key.GetValue("LatencyTimer") == null)
                    key.SetValue("LatencyTimer", 16, RegistryValueKind.DWord);
            }
        }

        // Reads up to the next command; a bare CR answers with the prompt, or the sleep line while asleep
        static string ReadCommand()
        {
            StringBuilder line = new StringBuilder();
            while (true)
            {
                int b = ReadByte(-1);
                if (b == CTRL_C)
                {
                    asleep = false;
                    line.Clear();
                }
                else if (b == '\r' || b == '\n')
                {
                    if (asleep)
                    {
                        if (b == '\r')
                            Write("\r\n" + sleepLine);
                        line.Clear();
                    }
                    else if (line.Length > 0)
                        return line.ToString();
                    else if (b == '\r')
                        Write("\r\n" + prompt);
                }
                else
                    line.Append((char)b);
            }
        }

        static void Execute(string line)
        {
            int space = line.IndexOf(' ');
            string command = (space < 0 ? line : line.Substring(0, space)).ToUpperInvariant();
            string argument = space < 0 ? "" : line.Substring(space + 1).Trim();

            switch (command)
            {
                case "DD":
                    ListFolder(argument);
                    break;
                case "DL":
                    Delete(argument);
                    break;
                case "SC":
                    SetClock(argument);
                    break;
                case "YR":
                    // The PR1 receives into the folder it is given and lower-cases names all in capitals;
                    // the CF2 receives into its root and keeps the names
                    string folder = Resolve(cf2 ? "" : argument);
                    Directory.CreateDirectory(folder);
                    Receive(folder, cf2);
                    break;
                case "REN":
                    if (!cf2) goto default;
                    Rename(argument);
                    break;
                case "ERASE":
                    if (!cf2) goto default;
                    if (File.Exists(Resolve(argument)))
                        File.Delete(Resolve(argument));
                    else
                        Write("\r\nFile not found: " + argument);
                    break;
                case "XX":
                    if (!cf2) goto default;
                    Write("\r\nApplication stopped");
                    break;
                case "APP":
                    if (!cf2) goto default;
                    Write("\r\nApplication started");
                    break;
                case "FWLOAD":
                    if (!cf2) goto default;
                    Write("\r\nType SEQUOIA to open the firmware loader\r\n");
                    if (ReadCommand().Trim().Equals("SEQUOIA", StringComparison.OrdinalIgnoreCase))
                    {
                        Loader();
                        Restart();
                    }
                    else
                        Write("\r\nFirmware load cancelled");
                    break;
                case "RESET":
                    Restart();
                    break;
                default:
                    Write("\r\nUnknown command: " + command);
                    break;
            }
        }

        static string Resolve(string name)
        {
            return Path.Combine(storage, name.Replace('\\', '/').Trim('/'));
        }

        static string Stamp(DateTime time)
        {
            return time.ToString(cf2 ? "MM/dd/yy HH:mm" : "yyyy/MM/dd HH:mm", CultureInfo.InvariantCulture);
        }

        // A line a file (name, size, date, time), <DIR> lines for folders, a blank line, then the summary
        static void ListFolder(string folder)
        {
            string path = Resolve(folder);
            if (!Directory.Exists(path))
            {
                Write("\r\nDirectory not found: " + folder);
                return;
            }
            StringBuilder listing = new StringBuilder("\r\n");
            string[] folders = Directory.GetDirectories(path).OrderBy(f => f, StringComparer.Ordinal).ToArray();
            FileInfo[] files = new DirectoryInfo(path).GetFiles().OrderBy(f => f.Name, StringComparer.Ordinal).ToArray();
            foreach (string sub in folders)
                listing.AppendFormat("{0,-24} {1,12} {2}\r\n", Path.GetFileName(sub), "<DIR>", Stamp(Directory.GetLastWriteTime(sub)));
            foreach (FileInfo file in files)
                listing.AppendFormat(CultureInfo.InvariantCulture, "{0,-24} {1,12:N0} {2}\r\n", file.Name, file.Length, Stamp(file.LastWriteTime));
            if (folders.Length + files.Length > 0)
                listing.Append("\r\n");
            listing.AppendFormat(CultureInfo.InvariantCulture, "{0} files {1:N0} bytes", files.Length, files.Sum(f => f.Length));
            Write(listing.ToString());
        }

        // One name asks "(y/n)?"; a name with * or ? asks with the count of the files it matches first
        static void Delete(string name)
        {
            if (name.IndexOfAny(new[] { '*', '?' }) < 0)
            {
                string path = Resolve(name);
                if (name.Length == 0 || !(File.Exists(path) || Directory.Exists(path)))
                {
                    Write("\r\nFile not found: " + name);
                    return;
                }
                Write("\r\nDelete " + name + " (y/n)?");
                if (!Confirmed())
                    return;
                if (Directory.Exists(path))
                    Directory.Delete(path, true);
                else
                    File.Delete(path);
                Write("\r\n" + name + " deleted");
                return;
            }

            string folder = Path.GetDirectoryName(Resolve(name));
            string[] matches = Directory.Exists(folder) ? Directory.GetFiles(folder, Path.GetFileName(name)) : new string[0];
            Write("\r\n" + matches.Length + " files match " + name + ", delete all (y/n)?");
            if (!Confirmed() || matches.Length == 0)
                return;
            Write("\r\n*** " + matches.Length + " Files Found\r\n");
            foreach (string match in matches)
            {
                if (ReadByte(0) == CTRL_C)
                {
                    Write("^C\r\n");
                    return;
                }
                File.Delete(match);
                Write(Path.GetFileName(match) + " deleted\r\n");
            }
        }

        static bool Confirmed()
        {
            return ReadCommand().Trim().StartsWith("y", StringComparison.OrdinalIgnoreCase);
        }

        // The PR1 takes yyyy/MM/dd HH:mm:ss, the CF2 MM/dd/yy HH:mm:ss; either shows its own form when given another
        static void SetClock(string argument)
        {
            string form = cf2 ? "MM/dd/yy HH:mm:ss" : "yyyy/MM/dd HH:mm:ss";
            string previous = (DateTime.Now + clockOffset).ToString(form, CultureInfo.InvariantCulture);
            if (argument.Length > 0)
            {
                DateTime time;
                if (!DateTime.TryParseExact(argument, form, CultureInfo.InvariantCulture, DateTimeStyles.None, out time))
                {
                    Write("\r\nFormat: " + new DateTime(2099, 12, 31, 23, 59, 59).ToString(form, CultureInfo.InvariantCulture) + " (" + form + ")");
                    return;
                }
                clockOffset = time - DateTime.Now;
                if (cf2)
                    Write("\r\nPrevious Date/Time " + previous);
            }
            Write("\r\nCurrent Date/Time " + (DateTime.Now + clockOffset).ToString(form, CultureInfo.InvariantCulture));
        }

        // REN name prefix\...\name: the CF2 has no folders, the prefixes joined to the name make the new name
        static void Rename(string argument)
        {
            string[] names = argument.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            if (names.Length != 2 || !File.Exists(Resolve(names[0])))
            {
                Write("\r\nFile not found: " + argument);
                return;
            }
            string target = Resolve(names[1].Replace("\\", "").Replace("/", ""));
            if (target == Resolve(names[0]))
                return;
            if (File.Exists(target))
                File.Delete(target);
            File.Move(Resolve(names[0]), target);
        }

        // Receives a YMODEM batch into the folder with rb. rb talks through pipes that this relays to the line:
        // on the terminal itself it flushes the line's input after each answer, and would lose blocks that a
        // sender on a pseudo-terminal, with no delay on the line, has already sent.
        static void Receive(string folder, bool keepUppercase)
        {
            DateTime started = DateTime.UtcNow.AddSeconds(-1);
            ProcessStartInfo startInfo = new ProcessStartInfo("rb", "-q -y");
            startInfo.UseShellExecute = false;
            startInfo.RedirectStandardInput = true;
            startInfo.RedirectStandardOutput = true;
            startInfo.WorkingDirectory = folder;
            using (Process rb = Process.Start(startInfo))
            {
                Stream toReceiver = rb.StandardInput.BaseStream;
                Thread answers = new Thread(() =>
                {
                    byte[] buffer = new byte[4096];
                    int count;
                    while ((count = rb.StandardOutput.BaseStream.Read(buffer, 0, buffer.Length)) > 0)
                        Write(1, buffer, count);
                });
                answers.Start();
                // The sender's blocks are followed (SOH: 128 bytes, STX: 1024, each with 5 of framing) up to the
                // empty block 0 that ends the batch; what comes after it is commands again, not rb's
                int frameSize = 0, framePosition = 0;
                bool closingBlock = false;
                while (!rb.HasExited)
                {
                    int b = ReadByte(100);
                    if (b < 0)
                        continue;
                    if (framePosition == frameSize)
                    {
                        frameSize = b == SOH ? 133 : b == STX ? 1029 : 1;
                        framePosition = 0;
                        closingBlock = b == SOH;
                    }
                    if (framePosition == 1 || framePosition == 3)
                        closingBlock &= b == 0;
                    framePosition++;
                    toReceiver.WriteByte((byte)b);
                    toReceiver.Flush();
                    if (closingBlock && framePosition == frameSize)
                        break;
                }
                rb.WaitForExit();
                answers.Join();
            }
            if (keepUppercase)
                return;
            foreach (FileInfo file in new DirectoryInfo(folder).GetFiles())
            {
                string lower = file.Name.ToLowerInvariant();
                if (file.LastWriteTimeUtc >= started && file.Name == file.Name.ToUpperInvariant() && file.Name != lower)
                {
                    File.Delete(Path.Combine(folder, lower));
                    file.MoveTo(Path.Combine(folder, lower));
                }
            }
        }

        // Restarts; an ESC within the first 3 seconds opens the firmware loader
        static void Restart()
        {
            while (true)
            {
                Write("\r\nRestarting, press Esc within 3 seconds for the firmware loader\r\n");
                Stopwatch sw = Stopwatch.StartNew();
                int b = 0;
                while (b != ESC && sw.ElapsedMilliseconds < 3000)
                    b = ReadByte(3000 - (int)sw.ElapsedMilliseconds);
                if (b != ESC)
                    return;
                Loader();
            }
        }

        // The firmware loader: 2 receives the image, 1 applies it and leaves to restart
        static void Loader()
        {
            Write("\r\nFirmware loader: 2 receives the image, 1 applies it\r\n");
            string imageFolder = Path.Combine(Path.GetTempPath(), "instrument-image-" + Process.GetCurrentProcess().Id);
            while (true)
            {
                int b = ReadByte(-1);
                if (b == '2')
                {
                    if (Directory.Exists(imageFolder))
                        Directory.Delete(imageFolder, true);
                    Directory.CreateDirectory(imageFolder);
                    Receive(imageFolder, true);
                    Write(Directory.GetFiles(imageFolder).Length == 1 ? "\r\nImage received\r\n" : "\r\nNo image received\r\n");
                }
                else if (b == '1')
                {
                    string[] image = Directory.Exists(imageFolder) ? Directory.GetFiles(imageFolder) : new string[0];
                    if (image.Length != 1)
                    {
                        Write("\r\nNo image to apply\r\n");
                        continue;
                    }
                    File.Copy(image[0], Path.Combine(storage, FIRMWARE_FILE), true);
                    Directory.Delete(imageFolder, true);
                    Write("\r\nFirmware applied\r\n");
                    return;
                }
            }
        }

        [StructLayout(LayoutKind.Sequential)]
        struct PollFd
        {
            public int fd;
            public short events;
            public short revents;
        }

        [DllImport("libc", SetLastError = true)]
        static extern int poll(ref PollFd fds, uint nfds, int timeout);

        [DllImport("libc", SetLastError = true)]
        static extern IntPtr read(int fd, byte[] buffer, UIntPtr count);

        [DllImport("libc", SetLastError = true)]
        static extern IntPtr write(int fd, byte[] buffer, UIntPtr count);

        // The line is read and written directly, so that nothing is buffered when rb takes it over.
        // Returns -1 when no byte came within the timeout (-1: wait for ever); ends at the line's end.
        static int ReadByte(int timeout)
        {
            Stopwatch sw = Stopwatch.StartNew();
            PollFd fds = new PollFd { fd = 0, events = 1 };
            while (true)
            {
                int left = timeout < 0 ? -1 : Math.Max(0, timeout - (int)sw.ElapsedMilliseconds);
                int ready = poll(ref fds, 1, left);
                if (ready > 0)
                    break;
                if (ready == 0 || left == 0)
                    return -1;
            }
            byte[] buffer = new byte[1];
            if ((long)read(0, buffer, (UIntPtr)1) <= 0)
                Environment.Exit(0);
            return buffer[0];
        }

        static void Write(string text)
        {
            Write(1, text);
        }

        static void Write(int fd, string text)
        {
            byte[] bytes = Encoding.ASCII.GetBytes(text);
            Write(fd, bytes, bytes.Length);
        }

        static void Write(int fd, byte[] bytes, int length)
        {
            int done = 0;
            while (done < length)
            {
                byte[] rest = bytes.Skip(done).Take(length - done).ToArray();
                long written = (long)write(fd, rest, (UIntPtr)rest.Length);
                if (written <= 0)
                    Environment.Exit(0);
                done += (int)written;
            }
        }
    }
}
