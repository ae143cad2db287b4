#if WINDOWS
using System.Windows.Controls;
using System.Windows;
#endif
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.IO;
using System.IO.Ports;
using System.Threading;

namespace AlvaLix
{
    /// <summary>
    /// Produces the necessary commands
    /// </summary>
    public class FirmwareLoader
    {
        struct FileUploadDirectories
        {
            public string Source;
            public string Destination;
        }

        YModem ymodem;
        SerialPort port;

        /// <summary>
        /// Default Constructor
        /// </summary>
        /// <param name="pPort"></param>
        public FirmwareLoader(SerialPort pPort)
        {
            port = pPort;
            ymodem = new YModem(port);
        }

        public string FormatRemotePath(string remotePath, MicroprocessorType microprocessorType)
        {
            char slash = '/';
            if(microprocessorType == MicroprocessorType.PR1)
            {
                slash = '/';
            }else if(microprocessorType == MicroprocessorType.CF2)
            {
                slash = '\\';
            }
            return remotePath.Replace('/', slash).Replace('\\', slash).TrimEnd(slash);
        }

        /// <summary>
        /// Runs an update from a configuration filled with commands formatted as follows( DATA ARE CASE INSENSITIVE )
        /// Command, Source, Destination
        /// An example would:
        /// 
        /// Upload, MyFolder/MyFolder2/MyFile.txt, MyDestinationFolder
        /// Delete, AnotherFolder, NULL
        /// Firmware, FirmareFile.bin, NULL
        /// </summary>
        /// <param name="configFilePath">The path of the update configuration file, the rest of the files in the config file are ITS relative paths</param>
        /// <returns></returns>
        public bool RunUpdateFromConfigFile(string configFilePath, MicroprocessorType microprocessorType)
        {
            if (File.Exists(configFilePath) == false)
            {
                return false;
            }
            string[] lines = File.ReadAllLines(configFilePath);


            List<string> filesToDelete = new List<string>();
            List<FileUploadDirectories> filesToUpload = new List<FileUploadDirectories>();
            string firmwarePath = "";
            double totalUploadFileSize = 0;
            foreach (var csvLine in lines)
            {
                var fields = csvLine.Split(',').Select(field => field.Trim()).ToArray();
                string command = fields[0].ToUpper();


                switch (command)
                {
                    case "DELETE":
                        //      We Convert windows paths like c:\logs\whatever
                        //      To remote paths like whatever
                        filesToDelete.Add(FormatRemotePath(fields[1], microprocessorType));
                        break;
                    case "UPLOAD":
                        string uploadFilePath;

                        if (IsFullPath(fields[1]))//If we are given a full path c:/path_to_file/file start there
                            uploadFilePath = fields[1];
                        else//Or else add the file name to the config files directoy
                            uploadFilePath = Path.Combine(Path.GetDirectoryName(configFilePath), fields[1]);


                        filesToUpload.Add(new FileUploadDirectories
                        {
                            Source = uploadFilePath,
                            Destination = FormatRemotePath(fields[2], microprocessorType)
                        });
                        if (File.Exists(uploadFilePath))//A missing file fails at its upload
                            totalUploadFileSize += new FileInfo(uploadFilePath).Length;

                        break;
                    case "FIRMWARE":
                        if (IsFullPath(fields[1]))//If we are given a full path c:/path_to_file/file start there
                            firmwarePath = fields[1];
                        else//Or else add the file name to the config files directoy
                            firmwarePath = Path.Combine(Path.GetDirectoryName(configFilePath), fields[1]);
                        break;
                }
            }

#if WINDOWS
            /* Pop up Stuff */


            //Topmost window
            Window progressBarPopup = new Window();
            //Progress bar part
            ProgressBar progressBar = new ProgressBar();
            progressBar.Maximum = 100;
            progressBar.Height = 20;
            progressBar.Width = 400;
            progressBar.VerticalAlignment = VerticalAlignment.Center;
            progressBar.HorizontalAlignment = HorizontalAlignment.Center;

            Label transferCompletionStatus = new Label();
            transferCompletionStatus.FontSize = 18;
            transferCompletionStatus.HorizontalAlignment = HorizontalAlignment.Center;
            transferCompletionStatus.VerticalAlignment = VerticalAlignment.Center;
            transferCompletionStatus.Visibility = Visibility.Hidden;

            Button cancelButton = new Button();
            cancelButton.Width = 50;
            cancelButton.Height = 25;
            cancelButton.Content = "Close";
            cancelButton.VerticalAlignment = VerticalAlignment.Center;
            cancelButton.HorizontalAlignment = HorizontalAlignment.Center;
            cancelButton.Visibility = Visibility.Hidden;
            cancelButton.Click += (s, args) =>
            {
                progressBarPopup.Close();
            };

            Label percentLabel = new Label();
            percentLabel.FontSize = 12;
            percentLabel.Content = "Starting...";
            percentLabel.HorizontalAlignment = HorizontalAlignment.Center;

            StackPanel stackpanel = new System.Windows.Controls.StackPanel();
            stackpanel.Orientation = System.Windows.Controls.Orientation.Horizontal;
            stackpanel.Margin = new Thickness(5);
            stackpanel.Children.Add(progressBar);
            stackpanel.Children.Add(percentLabel);

            Label currentOperationLabel = new Label();
            currentOperationLabel.FontSize = 14;
            currentOperationLabel.HorizontalAlignment = HorizontalAlignment.Left;
            currentOperationLabel.VerticalAlignment = VerticalAlignment.Bottom;

            Label NoDisconnectLabel = new Label();
            NoDisconnectLabel.Content = "(Do Not Disconnect Instrument)";
            NoDisconnectLabel.FontSize = 14;
            NoDisconnectLabel.HorizontalAlignment = HorizontalAlignment.Center;

            Grid grid = new Grid();
            grid.RowDefinitions.Add(new RowDefinition());
            grid.RowDefinitions.Add(new RowDefinition());
            grid.RowDefinitions.Add(new RowDefinition());
            grid.Children.Add(currentOperationLabel);
            Grid.SetRow(currentOperationLabel, 0);
            grid.Children.Add(stackpanel);
            Grid.SetRow(stackpanel, 1);
            grid.Children.Add(cancelButton);
            Grid.SetRow(cancelButton, 2);

            grid.Children.Add(transferCompletionStatus);
            Grid.SetRow(transferCompletionStatus, 0);
            Grid.SetRowSpan(transferCompletionStatus, 2);

            grid.Children.Add(NoDisconnectLabel);
            Grid.SetRow(NoDisconnectLabel, 2);

            //Arrange UI elements
            progressBarPopup.Height = 160;
            progressBarPopup.Width = 500;
            progressBarPopup.Owner = Application.Current.MainWindow;
            progressBarPopup.WindowStartupLocation = System.Windows.WindowStartupLocation.CenterOwner;
            progressBarPopup.Content = grid;
            progressBarPopup.Title = "File Transmission Progress";
            progressBarPopup.ResizeMode = System.Windows.ResizeMode.NoResize;
#endif
            bool updateSucceeded = true;
            Task update = Task.Factory.StartNew(() =>
            {
                double totalFileTransferSize = 0;
                double totalBytesUploaded = 0;
                double LastFilePosition = 0;
                EventHandler showProgress = (object o, EventArgs a) =>
                {
                    totalBytesUploaded += ymodem.filePosition - LastFilePosition;
                    LastFilePosition = ymodem.filePosition;

                    double overallRatio = totalBytesUploaded / totalFileTransferSize * 100;
                    string OverallProgressText = ((int)overallRatio).ToString() + " %";


#if WINDOWS
                    //Dispatch UI Updates to the correct thread
                    Application.Current.Dispatcher.Invoke(() =>
                    {
                        progressBar.Value = overallRatio;
                        percentLabel.FontSize = 18;
                        percentLabel.Content = OverallProgressText;

                    });
#endif
                };
                ymodem.BytesTransfered += showProgress;



                /*
                 * Do firmware first
                 * */
                if (microprocessorType == MicroprocessorType.PR1)
                {
                    if (File.Exists(firmwarePath))//If a firmware path exists, upload it
                    {
#if WINDOWS
                        //Dispatch UI Updates to the correct thread
                        Application.Current.Dispatcher.Invoke(() =>
                        {
                            currentOperationLabel.Content = "Uploading Firmware ...";
                            progressBar.Value = 0;
                        });
#endif
                        totalFileTransferSize = new FileInfo(firmwarePath).Length;
                        totalBytesUploaded = 0;
                        updateSucceeded &= UploadFirmware(firmwarePath, false);//The firmware does the reset after it finishes properly
                        Thread.Sleep(6000);
                        port.Write("dd NoDirectory\r");
                        //We have some delays to account for reset time
                    }
                    else if (firmwarePath != "")
                    {
                        updateSucceeded = false;//The listed firmware file is missing
                    }

                    /*
                     * Delete old files
                     * */
                    SQComms.numFilesDeleted = (int num) =>
                    {
                        //Dispatch UI Updates to the correct thread
#if WINDOWS
                        Application.Current.Dispatcher.Invoke(() =>
                        {
                            currentOperationLabel.Content = "Deleting Files ...";
                            float progress = (float)num / filesToDelete.Count * 100;

                            progressBar.Value = progress;

                            string percentText = ((int)progress).ToString() + " %";
                            percentLabel.FontSize = 18;
                            percentLabel.Content = percentText;
                        });
#endif
                    };
                    updateSucceeded &= SQComms.deleteFiles(port, filesToDelete.ToArray());
                }
                else if (microprocessorType == MicroprocessorType.CF2)
                {
                    port.Write("xx\r");
                    Thread.Sleep(500);
                    int numFileDeleted = 0;
                    foreach (string f in filesToDelete)
                    {
                        port.Write("ERASE " + f + "\r");
                        numFileDeleted += 1;
                        Thread.Sleep(500);

                        //Dispatch UI Updates to the correct thread
#if WINDOWS
                        Application.Current.Dispatcher.Invoke(() =>
                        {
                            currentOperationLabel.Content = "Deleting Files ...";
                            float progress = (float)numFileDeleted / filesToDelete.Count * 100;

                            progressBar.Value = progress;

                            string percentText = ((int)progress).ToString() + " %";
                            percentLabel.FontSize = 18;
                            percentLabel.Content = percentText;
                        });
#endif

                    }
                }

#if WINDOWS
                Application.Current.Dispatcher.Invoke(() =>
                {
                    currentOperationLabel.Content = "Uploading Files ...";
                    progressBar.Value = 0;
                    percentLabel.Content = "0 %";
                });
#endif

                totalFileTransferSize = totalUploadFileSize;

                foreach (var fileUpload in filesToUpload)
                {
                    if (microprocessorType == MicroprocessorType.PR1)
                    {
                        updateSucceeded &= UploadFile_PR1(fileUpload.Source, fileUpload.Destination);
                    }
                    else if (microprocessorType == MicroprocessorType.CF2)
                    {
                        /*
                         * Cygban does not have a concept of directories,
                         * You specify a prefix instead
                         * e.g.
                         * 
                         * after updating a file, ls displays
                         * 
                         * MyFolderMyFolder2MyFile.txt
                         * MyFolderMyFile.txt
                         * MyFile2.txt
                         * 
                         **/

                        updateSucceeded &= UploadFile_CF2(fileUpload.Source, fileUpload.Destination);
                    }

                    //Last file position is required because ymodem always starts at 0 for each file
                    LastFilePosition = 0;
                }

                if (microprocessorType == MicroprocessorType.CF2)
                {
                    port.Write("app\r");
                }
                else
                {
                    port.Write("reset\r");
                }//Needed for updates
                ymodem.BytesTransfered -= showProgress;

#if WINDOWS
                Application.Current.Dispatcher.Invoke(() =>
                {
                    NoDisconnectLabel.Visibility = Visibility.Hidden;
                    currentOperationLabel.Visibility = System.Windows.Visibility.Hidden;
                    stackpanel.Visibility = System.Windows.Visibility.Hidden;
                    transferCompletionStatus.Visibility = Visibility.Visible;
                    cancelButton.Visibility = Visibility.Visible;
                    transferCompletionStatus.Content = updateSucceeded ? "Update Complete" : "Update Failed";
                });
#endif

            });

#if WINDOWS
            //A serial error ends the update: close the window, the result tells the caller
            update.ContinueWith(task => Application.Current.Dispatcher.Invoke(() => progressBarPopup.Close()), TaskContinuationOptions.OnlyOnFaulted);
            progressBarPopup.ShowDialog();
#else
            Task.WaitAny(update);
#endif
            return updateSucceeded && !update.IsFaulted;

        }


        /// <summary>
        /// Note: After you upload a file to PR1's serial port, it renames all files to lowercase
        /// As such, if you want to update something like GPS.py, it's best to delete GPS.py then upload it using uploadFile.
        /// To upload a config file or firmware, use runUpdateFromConfigFile or uploadFirmware respectively
        /// </summary>
        /// <param name="filePath"></param>
        /// <returns></returns>
        public bool UploadFile_PR1(string filePath, string destinationDirectory)
        {
            if (File.Exists(filePath) == false) { return false; }
            port.Write("yr " + destinationDirectory + "\r");
            Thread.Sleep(500);
            return ymodem.SendFile(filePath);
        }

        public bool UploadFile_CF2(string filePath, string destinationDirectory)
        {
            if (File.Exists(filePath) == false) { return false; }
            port.Write("YR\r");//Secret Command
            Thread.Sleep(500);

            if (ymodem.SendFile(filePath) == false) { return false; }
            Thread.Sleep(4000);
            string localFileName = Path.GetFileName(filePath);
            port.Write("REN " + localFileName + " " + destinationDirectory + "\\" + localFileName + "\r");
            Thread.Sleep(500);
            return true;
        }




        /// <summary>
        /// Contains the logic for sending a firmware with a popup window displaying the file transfer progress
        /// if UseFWLoadCommand is true, the fwload command is used to enter the loader
        /// </summary>
        /// <param name="firmwarePath"></param>
        /// <param name="UseFWLoadCommand"></param>
        /// <returns></returns>
        public bool UploadFirmwareWithProgressBar(string firmwarePath, bool UseFWLoadCommand = false)
        {
            if (File.Exists(firmwarePath) == false) { return false; }
#if WINDOWS
            //Start pop up
            //Topmost window
            Window progressBarPopup = new Window();
            //Progress bar part
            ProgressBar progressBar = new ProgressBar();
            progressBar.Maximum = 100;
            progressBar.Height = 25;
            progressBar.Width = 400;
            progressBar.VerticalAlignment = VerticalAlignment.Center;
            progressBar.HorizontalAlignment = HorizontalAlignment.Center;
            progressBar.Margin = new Thickness(5);

            Label transferCompletionStatus = new Label();
            transferCompletionStatus.FontSize = 18;
            transferCompletionStatus.VerticalAlignment = VerticalAlignment.Top;
            transferCompletionStatus.HorizontalAlignment = HorizontalAlignment.Center;
            transferCompletionStatus.Visibility = Visibility.Hidden;

            Button cancelButton = new Button();
            cancelButton.Width = 50;
            cancelButton.Height = 25;
            cancelButton.Content = "Close";
            cancelButton.VerticalAlignment = VerticalAlignment.Center;
            cancelButton.HorizontalAlignment = HorizontalAlignment.Center;
            cancelButton.Visibility = Visibility.Hidden;
            cancelButton.Click += (s, args) => { progressBarPopup.Close(); };

            Label percentLabel = new Label();
            percentLabel.FontSize = 12;
            percentLabel.Content = "Starting...";
            percentLabel.HorizontalAlignment = HorizontalAlignment.Center;

            StackPanel stackpanel = new StackPanel();
            stackpanel.Orientation = System.Windows.Controls.Orientation.Horizontal;
            stackpanel.Margin = new Thickness(5);
            stackpanel.Children.Add(progressBar);
            stackpanel.Children.Add(percentLabel);

            Grid grid = new Grid();
            grid.RowDefinitions.Add(new RowDefinition());
            grid.RowDefinitions.Add(new RowDefinition());
            grid.Children.Add(stackpanel);
            Grid.SetRow(stackpanel, 0);
            grid.Children.Add(cancelButton);
            Grid.SetRow(cancelButton, 1);

            grid.Children.Add(transferCompletionStatus);
            Grid.SetRow(transferCompletionStatus, 0);
            progressBarPopup.Height = 125;
            progressBarPopup.Width = 500;
            progressBarPopup.Owner = Application.Current.MainWindow;
            progressBarPopup.WindowStartupLocation = System.Windows.WindowStartupLocation.CenterOwner;
            progressBarPopup.Content = grid;
            progressBarPopup.Title = "File Transmission Progress";
            progressBarPopup.ResizeMode = System.Windows.ResizeMode.NoResize;
#endif

            EventHandler showProgress = (object o, EventArgs a) =>
            {
                float overallRatio = (float)ymodem.filePosition / ymodem.fileSize * 100;
                string OverallProgressText = ((int)overallRatio).ToString() + " %";


#if WINDOWS
                //Dispatch UI Updates to the correct thread
                Application.Current.Dispatcher.Invoke(() =>
                {
                    progressBar.Value = overallRatio;
                    percentLabel.FontSize = 18;
                    percentLabel.Content = OverallProgressText;

                });
#endif
            };
            ymodem.BytesTransfered += showProgress;

            bool uploaded = false;
            Task upload = Task.Factory.StartNew(() =>
            {
                uploaded = UploadFirmware(firmwarePath, UseFWLoadCommand);
#if WINDOWS
                Application.Current.Dispatcher.Invoke(() =>
                {
                    stackpanel.Visibility = System.Windows.Visibility.Hidden;
                    transferCompletionStatus.Visibility = Visibility.Visible;
                    transferCompletionStatus.Content = uploaded ? "Update Complete" : "Update Failed";
                    cancelButton.Visibility = Visibility.Visible;
                });
#endif
            });
#if WINDOWS
            //A serial error ends the upload: close the window, the result tells the caller
            upload.ContinueWith(task => Application.Current.Dispatcher.Invoke(() => progressBarPopup.Close()), TaskContinuationOptions.OnlyOnFaulted);
            progressBarPopup.ShowDialog();
#else
            Task.WaitAny(upload);
#endif
            ymodem.BytesTransfered -= showProgress;
            return uploaded;
        }




        /// <summary>
        /// Contains the logic for sending a firmware
        /// </summary>
        /// <param name="firmwarePath"></param>
        /// <returns></returns>
        public bool UploadFirmware(string firmwarePath, bool UseFWLoadCommand = false)
        {
            if (File.Exists(firmwarePath) == false) { return false; }
            port.DiscardInBuffer();//Prepare for firmware load
            if (UseFWLoadCommand)//for CF2
            {


                port.Write("fwload\r");

                try
                {
                    port.ReadTo("Type SEQUOIA");//Wait for the prompt serially first

                    Thread.Sleep(1000);
                    port.Write("SEQUOIA\r");
                }
                catch (TimeoutException) { /*Do nothing, it should stay in loader anyways*/}
            }
            else//This is for the above, but instead of waiting for the firmware to load by itself we send an ESC character if the firmware still in the communications loop
            {
                port.Write("reset\r");
                Thread.Sleep(1000);

                port.WriteByte(27);//Non-destructive ESC escape character, required for FWLoader after reset
            }


            Thread.Sleep(3500);//The firmware waits normally 3 seconds before it enters the firmware Xmodem-CRt Firmware Loader program, so wait slightly longer
            port.Write("2");//The command to allow us to load firmware
            Thread.Sleep(1000);//The firmware does a 1 second delay before it starts
                               //Transfer File
            if (ymodem.SendFile(firmwarePath) == false) { return false; }





            //We cant do any more file operations after we are done, because the checksum from the firmware upload overlaps
            Thread.Sleep(4000);//Wait for it to finish and reload (all files were cleared after update)
            port.Write("1");//Open the update file, and apply

            return true;
        }



        /// <summary>
        /// Checks if the path name contains the null character, whitespace, invalid characters, and that it is an absolute directory 
        /// see stackoverflow.com/questions/1749664/detecting-the-format-of-a-given-path-whether-it-is-absolute-or-relative-path-i
        /// </summary>
        /// <param name="path"></param>
        /// <returns></returns>
        public bool IsFullPath(string path)
        {
            return !string.IsNullOrWhiteSpace(path)
                && path.IndexOfAny(System.IO.Path.GetInvalidPathChars()) == -1
                && System.IO.Path.IsPathRooted(path)
                && !System.IO.Path.GetPathRoot(path).Equals(System.IO.Path.DirectorySeparatorChar.ToString(), StringComparison.Ordinal);
        }
    }
}
