/*
 * Drives an instrument's text command line over a serial port: it finds the instrument by probing
 * ports and baud rates for a known prompt, then lists files with "dd", deletes them with "DL" and
 * sets the clock with "SC". SearchForInstrument opens the port that the other methods then use,
 * and they expect the instrument prompt to be active. Each command method saves the port's
 * ReadTimeout, changes it for its own reads and restores it on the normal and exception paths.
 * Progress goes out through the static delegates, and cancelDelete stops a deletion between steps.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO.Ports;
using System.Linq;
using System.Management;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows;
using System.Windows.Media;

namespace AlvaLix
{
    // Serial-port helpers: instrument detection, directory listing, clock setting
    // and file deletion.
    public class SQComms
    {
        // Called with the name of the port currently being searched.
        public static CurrentComDelegate CurrentCom;
        /// <summary>
        /// Invoked before each port and baud attempt in SearchForInstrument, so a port is reported
        /// once per baud rate.
        /// </summary>
        public delegate void CurrentComDelegate(string com);

        /// <summary>
        /// Receives the running entry count from getFileNames, starting with 0 before the command
        /// is sent.
        /// </summary>
        public static numFileDelegate numFiles;
        public delegate void numFileDelegate(int num);
        /// <summary>
        /// Receives the running count of deleted files, after each file in deleteFiles and after
        /// each reply line in DeleteFilesWithWildcard.
        /// </summary>
        public static numFileDeletedDelegate numFilesDeleted;
        public delegate void numFileDeletedDelegate(int num);
        /// <summary>
        /// Polled during deletions; nothing here resets it, so the caller must clear it before the
        /// next deletion.
        /// </summary>
        public static bool cancelDelete = false;
        /// <summary>
        /// Set to the prompt that matched in the last successful probe; a failed probe leaves the
        /// earlier value unchanged.
        /// </summary>
        public static string LastPromptFound;

        /// <summary>
        /// One row of a directory listing; getFileNames fills Name, Size and Date as raw text, and
        /// icon, Type and Selected are left for other code.
        /// </summary>
        public class FileStats
        {
            public string Name { get; set; }
            public string Size { get; set; }
            public string Date { get; set; }
            public ImageSource icon { get; set; }
            public string Type { get; set; }
            public bool Selected { get; set; }
        }

        /// <summary>Scans ports for the first Sequoia instrument prompt. Returns the opened port and updates StartComm to the found port name.</summary>
        public static bool SearchForInstrument(out SerialPort port, int[] baud, ref string StartComm, bool SearchAllPorts, string[] prompt, string[] sleep)
        {
            // The out parameter must be assigned before any return; after a failed search it is
            // not reset to null.
            port = null;
            string[] ports = SerialPort.GetPortNames();
            string tempstr = "";

            //Start checking port that was originally selected
            //note that this may not be the start port
            for (int i = 0; i < ports.Length; i++)
            {
                // Swaps StartComm to the front so it is probed first, e.g. {COM1, COM3, COM5} with
                // StartComm COM5 becomes {COM5, COM3, COM1}; tempstr is left non-empty only when
                // StartComm was found in the list.
                if (ports[i] == StartComm)
                {
                    tempstr = ports[0];
                    ports[0] = StartComm;
                    ports[i] = tempstr;
                    break;
                }
            }

            // In single-port mode only StartComm is tried, and only if the system reports it.
            if (!SearchAllPorts)
            {
                if (string.IsNullOrEmpty(tempstr))
                    return false;
                Array.Resize(ref ports, 1);
                ports[0] = StartComm;
            }

            // Ports form the outer loop and rates the inner one, so every baud rate is tried on a
            // port before the next port; a list of 3 ports and 2 rates makes up to 6 attempts.
            for (int portindex = 0; portindex < ports.Length; portindex++)
                for (int baudindex = 0; baudindex < baud.Length; baudindex++)
                {
                    if (CurrentCom != null)
                        CurrentCom(ports[portindex]);

                    // With no running WPF application this leaves only the baud loop; the outer
                    // loop moves on and breaks again for each remaining port.
                    if (Application.Current == null) break;

                    try
                    {
                        port = new SerialPort(ports[portindex], baud[baudindex], Parity.None, 8, StopBits.One);
                        // Short timeouts keep each probe of a silent port brief.
                        port.ReadTimeout = 100;
                        port.WriteTimeout = 100;
                        port.Open();
                        if (checkForPrompt(port, prompt, sleep))
                        {
                            // Longer timeouts suit the normal commands; the pause and discard drop
                            // whatever follows the prompt.
                            port.ReadTimeout = 2000;
                            port.WriteTimeout = 2000;
                            Thread.Sleep(500);
                            port.DiscardInBuffer();
                            // Written back through ref so the next search starts at this port.
                            StartComm = ports[portindex];

                            return true;
                        }
                        else
                        {
                            // Closes the rejected port before the next attempt.
                            if (port != null)
                            {
                                port.Close();
                                port.Dispose();
                            }
                        }
                    }
                    catch
                    {
                        // Open or probe failures, such as a busy port, are swallowed and the
                        // search continues.
                        if (port != null)
                        {
                            port.Close();
                            port.Dispose(); //kill the port ref
                        }
                    }
                }
            return false;
        }

        // Returns true if the port is a bluetooth port.
        public static bool isBluetoothCOMPort(SerialPort port)
        {
            // Queries WMI for serial ports and matches DeviceID to the port name, ignoring case.
            foreach (var device in new System.Management.ManagementObjectSearcher(@"root\CIMV2", "SELECT * FROM Win32_SerialPort")
                                .Get()
                                .Cast<ManagementObject>()
                                .Select(s => new
                                {
                                    Name = s["Name"],
                                    DeviceID = s["DeviceID"],      // -> COM#
                                    PNPDeviceID = s["PNPDeviceID"] // -> BTHENUM\... indicates a bluetooth virtual serial port
                                }))
            {
                string pnpDeviceId = device.PNPDeviceID.ToString();
                // Not all bluetooth adapters follow the same standard, so only the enumerator is checked
                if (string.Equals((string)device.DeviceID, port.PortName, StringComparison.CurrentCultureIgnoreCase)
                 && pnpDeviceId.Contains(@"BTHENUM"))
                {
                    return true;
                }
            }

            // Also false when the port is not in the WMI list.
            return false;
        }

        // Returns DIR_Listing as a List as well as number of files listed.
        // Clears the input buffer.
        public static bool getFileNames(SerialPort port, out List<FileStats> items, string directory = "")
        {
            // items is non-null on every return and may hold a partial list when false is
            // returned.
            items = new List<FileStats>();
            int index_numFile = 0;
            if (numFiles != null)
                numFiles(index_numFile);
            string[] fields;
            int size;
            string line = null;
            int timeout_save = port.ReadTimeout;

            try
            {
                // Listings can be slow, so each line may take up to 10 seconds.
                port.ReadTimeout = 10000;
                port.DiscardInBuffer();
                port.Write("dd " + directory + "\r");

                //this could take some time
                //ignore first set of returns
                int xx;
                // Skips up to 20 header lines until one whose second field is a number (thousands
                // separators allowed, e.g. "1,024"); that line becomes the first entry. A line
                // containing "bytes" first counts as an empty listing and returns true.
                for (xx = 0; xx < 20; xx++)
                {
                    try
                    {
                        line = port.ReadLine();
                    }
                    catch
                    {
                        port.ReadTimeout = timeout_save;
                        return false;
                    }
                    if (line.Contains("bytes"))
                    {
                        port.ReadTimeout = timeout_save;
                        return true;
                    }
                    fields = line.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
                    if (fields.Length > 1 && int.TryParse(fields[1], NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out size))
                        break;
                }

                // Twenty lines without a numeric size mean no listing was recognised.
                if (xx == 20)
                {
                    port.ReadTimeout = timeout_save;
                    return false;
                }

                // Reads entries until a blank line; "<DIR>" lines are skipped and not counted. A
                // read timeout here goes to the outer catch and returns false.
                while (true)
                {
                    if (line.Contains("<DIR>"))
                    {
                        line = port.ReadLine();
                        continue;
                    }
                    if (string.IsNullOrEmpty(line.Trim()))
                        break;
                    // Whitespace split: fields [name, size, d, t] give Date "d t", three fields
                    // give Date d alone, and a single field leaves Size empty.
                    fields = line.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
                    if (fields.Length > 2)
                        items.Add(new FileStats() { Name = fields[0], Size = fields[1], Date = fields.Length > 3 ? fields[2] + " " + fields[3] : fields[2] });
                    else
                        items.Add(new FileStats() { Name = fields[0], Size = fields.Length > 1 ? fields[1] : "" });
                    index_numFile++;
                    if (numFiles != null)
                        numFiles(index_numFile);
                    line = port.ReadLine();
                }
                // The pause and discard drop the summary and prompt after the blank line.
                Thread.Sleep(200);
                port.DiscardInBuffer();
                port.ReadTimeout = timeout_save;
                return true;
            }
            catch
            {
                port.ReadTimeout = timeout_save;
                return false;
            }
        }

        /// <summary>Checks whether the instrument is responding on the given port. Returns true if one of the prompts was found.</summary>
        public static bool checkForPrompt(SerialPort port, string[] prompt, string[] sleep)
        {
            return checkForPrompt_recursion(port, prompt, sleep, 0);
        }

        private static bool checkForPrompt_recursion(SerialPort port, string[] prompt, string[] sleep, int depth)
        {
            bool foundprompt = false;
            bool wentToSleep = false;

            // A null port reports no prompt.
            if (port == null) return false;

            try
            {
                // Clears stale input so only replies to these returns are read.
                port.DiscardInBuffer();

                // Four carriage returns, 400 ms apart after the first.
                for (int qq = 0; qq < 4; qq++)
                {
                    if (qq > 0)
                        System.Threading.Thread.Sleep(400);
                    port.Write("\r");
                }
                // Reads at most four lines; a read timeout jumps to the catch and returns the flag
                // as it stands.
                for (int xx = 0; xx < 4; xx++)
                {
                    if (foundprompt || wentToSleep) break;
                    string readLine = port.ReadLine();

                    // Prefix match, and the first matching prompt in array order wins.
                    for (int pp = 0; pp < prompt.Count(); pp++)
                    {
                        if (readLine.Length >= prompt[pp].Length)
                        {
                            foundprompt = readLine.Substring(0, prompt[pp].Length) == prompt[pp];
                            if (foundprompt)
                            {
                                LastPromptFound = prompt[pp];
                                break;
                            }
                        }
                    }
                    // Sleep strings are tested only when no prompt matched; empty ones are
                    // ignored.
                    for (int pp = 0; pp < sleep.Count() && (!foundprompt && !wentToSleep); pp++)
                    {
                        if (readLine.Length >= sleep[pp].Length && sleep[pp].Length > 0)
                        {
                            wentToSleep = readLine.Substring(0, sleep[pp].Length) == sleep[pp];
                            if (wentToSleep)
                            {
                                // Sends two Ctrl-C bytes with pauses, discards the input and
                                // probes again.
                                System.Threading.Thread.Sleep(100);
                                port.Write(new byte[] { 3 }, 0, 1);
                                System.Threading.Thread.Sleep(500);
                                port.Write(new byte[] { 3 }, 0, 1); //just in case
                                System.Threading.Thread.Sleep(1000);
                                port.DiscardInBuffer();
                                // depth rises from 0, so at most four nested probes run; the
                                // nested result replaces foundprompt, and wentToSleep ends this
                                // level's loop.
                                if (depth < 4)
                                    foundprompt = checkForPrompt_recursion(port, prompt, sleep, ++depth);//recurse
                            }
                        }
                    }
                }
                // Drops any remaining echo before returning.
                Thread.Sleep(200);
                port.DiscardInBuffer();
            }
            catch
            {
                
            }

            return foundprompt;
        }

        // Clears the input buffer.
        public static bool deleteFiles(SerialPort port, string[] files)
        {
            // Saved so the caller's timeout is restored on exit.
            int myReadTimeout = port.ReadTimeout;
            bool promptpass = false;
            Thread.Sleep(500);
            // Each ReadTo waits 200 ms, so the loop below polls for up to 10 seconds per file.
            port.ReadTimeout = 200;

            try
            {
                int numFilesDel = 0;
                bool allAnswered = true;
                // For each file: send "DL", answer the first "?" with "y", and treat a following
                // ">" as the command finishing.
                foreach (string file in files)
                {
                    Thread.Sleep(20);
                    port.DiscardInBuffer();
                    port.Write("DL "+file+"\r");
                    Stopwatch sw = new Stopwatch();
                    sw.Start();
                    bool yprompt = false;
                    bool answered = false;
                    while (sw.ElapsedMilliseconds < 10000)
                    {
                        try
                        {
                            if (!string.IsNullOrEmpty(port.ReadTo("?")))
                            {
                                if (!yprompt)
                                {
                                    Thread.Sleep(20);
                                    port.Write("y\r");
                                    yprompt = true;
                                }
                            }
                        }
                        catch { }
                        try
                        {
                            if (!string.IsNullOrEmpty(port.ReadTo(">")))
                            {
                                answered = true;
                                break;
                            }
                        }
                        catch { }
                    }
                    // A file counts as deleted only if ">" arrived within the 10 seconds.
                    if (answered)
                        numFilesDel++;
                    else
                        allAnswered = false;//No prompt back: the file is not known to be deleted
                    // Progress is reported after every file; a failed file repeats the previous
                    // count.
                    if (numFilesDeleted != null)
                        numFilesDeleted(numFilesDel);
                    // Cancel is checked between files, and the rest are skipped.
                    if (cancelDelete) break;
                }
                port.DiscardInBuffer();
                // True when every processed file got a prompt back, including an empty files array
                // or a cancelled run.
                promptpass = allAnswered;
            }
            catch { }
            port.ReadTimeout = myReadTimeout;

            return promptpass;
        }

        /// <summary>Deletes files matching a pattern (e.g. "APP_LOG*.csv"). Returns true on success.</summary>
        public static bool DeleteFilesWithWildcard(SerialPort port, string pattern)
        {
            // Saved so the caller's timeout is restored on exit.
            int myReadTimeout = port.ReadTimeout;
            bool promptpass = false;

            try
            {
                Thread.Sleep(500);
                port.DiscardInBuffer();

                // Ten seconds for the instrument to count the matching files.
                port.ReadTimeout = 10000;
                port.Write("DL " + pattern + "\r");
                // Parses the first run of digits before "?", e.g. "*** 88 Files Found" gives 88;
                // with no digits int.Parse throws and the method returns false.
                int numFilesDel = int.Parse(Regex.Match(port.ReadTo("?"), @"\d+").Value);
                // With nothing to delete, a bare return answers the question and false is
                // returned.
                if (numFilesDel == 0)
                {
                    port.Write("\r");
                    port.ReadTimeout = myReadTimeout;
                    return promptpass;
                }
                Thread.Sleep(200);
                port.Write("y\r");
                //"\r\n*** 88 Files Found\r\n\r\n"
                port.ReadLine();
                // Skips the two lines that follow the confirmation.
                port.ReadLine();
                // Expects one reply line per file and reports xx + 1 after each line.
                for (int xx = 0; xx < numFilesDel; xx++)
                {
                    port.ReadLine();

                    if (numFilesDeleted != null)
                        numFilesDeleted(xx + 1);
                    if (cancelDelete)
                    {
                        //really anything but y should stop it
                        port.Write(new byte[] { 3 }, 0, 1);
                        break;
                    }
                }
                port.DiscardInBuffer();
                // Also true after a cancel.
                promptpass = true;
            }
            catch { }
            port.ReadTimeout = myReadTimeout;

            return promptpass;
        }

        /// <summary>Sets the instrument clock. Tries ISO format first, then US format. Returns the formatted string on success, null on failure.</summary>
        public static string setClock(SerialPort port, DateTime time)
        {
            try
            {
                // Escaped separators give literal slashes and colons: year, month, day, hour,
                // minute and second, 19 characters in all.
                string timeText = time.ToString("yyyy\\/MM\\/dd HH\\:mm\\:ss", CultureInfo.InvariantCulture);
                // WriteLine ends with the port's NewLine, and an extra return follows.
                port.WriteLine("SC " + timeText);
                port.Write("\r");// we are only called when the instrument prompt is active.
                port.ReadLine(); //should be a blank line before the message
                string reply = port.ReadLine(); 
                // The first digit must fall within 20 characters, and the 19 characters from there
                // must equal the sent text exactly.
                int digitIndex = reply.IndexOfAny("0123456789".ToCharArray());
                if (digitIndex >= 0 && digitIndex < 20 && digitIndex + 19 <= reply.Length && timeText.Equals(reply.Substring(digitIndex, 19)))
                    return timeText;

                Thread.Sleep(500);
                port.DiscardInBuffer();
                // Falls back to a two-digit-year format that is 17 characters long.
                timeText = time.ToString("MM\\/dd\\/yy HH\\:mm\\:ss", CultureInfo.InvariantCulture);
                port.WriteLine("SC " +timeText);
                port.ReadLine();
                port.ReadLine();
                // The third line must start with "Current Date/Time"; a shorter line throws in
                // Substring and yields null.
                string dateTimeLine = port.ReadLine();
                if (dateTimeLine.Substring(0, 17).Equals("Current Date/Time"))
                    return timeText;
            }
            catch {
            }

            // Null after both formats fail or on any exception.
            return null;
        }
    }
}
