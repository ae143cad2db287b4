using System;
using System.IO;
using System.IO.Ports;
using System.Linq;
using Xunit;

namespace AlvaLix.Tests
{
    public class FirmwareLoaderTests : IClassFixture<InstrumentFixture>
    {
        readonly InstrumentFixture instruments;

        public FirmwareLoaderTests(InstrumentFixture instruments)
        {
            this.instruments = instruments;
        }

        static string NewFile(string folder, string name, int size)
        {
            byte[] data = new byte[size];
            // Seeding with the size makes the bytes the same on every run; two files of equal size
            // get equal bytes.
            new Random(size).NextBytes(data);
            string path = Path.Combine(folder, name);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllBytes(path, data);
            return path;
        }

        static bool SameBytes(string expected, string actual)
        {
            // Checking existence first gives false for a file not yet written, so WaitFor can keep
            // polling instead of throwing.
            return File.Exists(actual) && File.ReadAllBytes(expected).SequenceEqual(File.ReadAllBytes(actual));
        }

        /// <summary>
        /// Both separators and a trailing one are accepted: the PR1 form uses forward slashes, the
        /// CF2 form backslashes.
        /// </summary>
        [Fact]
        public void FormatsRemotePathsForEachProcessorAndTellsFullPaths()
        {
            // This port is never opened; only path formatting is exercised.
            FirmwareLoader loader = new FirmwareLoader(new SerialPort());

            Assert.Equal("MyFolder/MyFolder2", loader.FormatRemotePath(@"MyFolder\MyFolder2/", MicroprocessorType.PR1));
            Assert.Equal(@"MyFolder\MyFolder2", loader.FormatRemotePath(@"MyFolder/MyFolder2\", MicroprocessorType.CF2));
            // A path rooted at the separator alone (\path on Windows) is not full
            Assert.False(loader.IsFullPath(Path.DirectorySeparatorChar + "MyFolder"));
            Assert.False(loader.IsFullPath("MyFolder/MyFile.txt"));
            Assert.False(loader.IsFullPath(" "));
        }

        [Fact]
        public void UploadFile_PR1PutsTheFileInItsFolder()
        {
            SerialPort port = instruments.Start("PR1", "PR1>", out string storage);
            string file = NewFile(TestEnvironment.NewFolder("upload"), "GPS.PY", 3000);

            Assert.True(new FirmwareLoader(port).UploadFile_PR1(file, "scripts/gps"));

            // The PR1 lower-cases a name all in capitals
            Assert.True(InstrumentFixture.WaitFor(() => SameBytes(file, Path.Combine(storage, "scripts", "gps", "gps.py")), 10));
        }

        [Fact]
        public void UploadFile_CF2JoinsTheFoldersToTheName()
        {
            SerialPort port = instruments.Start("CF2", "CF2>", out string storage);
            string file = NewFile(TestEnvironment.NewFolder("upload"), "MyFile.txt", 2048);

            Assert.True(new FirmwareLoader(port).UploadFile_CF2(file, @"MyFolder\MyFolder2"));

            // The folders and the name are run together with no separator: MyFolder + MyFolder2 +
            // MyFile.txt.
            Assert.True(InstrumentFixture.WaitFor(() => SameBytes(file, Path.Combine(storage, "MyFolderMyFolder2MyFile.txt")), 10));
        }

        [Theory]
        [InlineData("PR1", false)]
        [InlineData("CF2", true)]
        public void UploadFirmwareReplacesTheInstrumentsFirmware(string model, bool useFwLoadCommand)
        {
            SerialPort port = instruments.Start(model, model + ">", out string storage);
            string image = NewFile(TestEnvironment.NewFolder("firmware"), "Image.bin", 5000);

            Assert.True(new FirmwareLoader(port).UploadFirmware(image, useFwLoadCommand));

            Assert.True(InstrumentFixture.WaitFor(() => SameBytes(image, Path.Combine(storage, "firmware.bin")), 10));
        }

        [Fact]
        public void RunUpdateFromConfigFileLoadsFirmwareDeletesAndUploads()
        {
            SerialPort port = instruments.Start("PR1", "PR1>", out string storage);
            NewFile(storage, "AnotherFolder/old.txt", 10);
            string update = TestEnvironment.NewFolder("update");
            string image = NewFile(update, "FirmareFile.bin", 4000);
            string upload = NewFile(update, "MyFolder/MyFolder2/MyFile.txt", 1500);
            string config = Path.Combine(update, "update.csv");
            // Each line is action, local path under the config file's folder, and remote target;
            // NULL stands for no target.
            File.WriteAllLines(config, new[]
            {
                "Upload, MyFolder/MyFolder2/MyFile.txt, MyDestinationFolder",
                "Delete, AnotherFolder, NULL",
                "Firmware, FirmareFile.bin, NULL",
            });

            Assert.True(new FirmwareLoader(port).RunUpdateFromConfigFile(config, MicroprocessorType.PR1));

            // This uses the default 60-second bound, since the whole update runs behind this one
            // wait.
            Assert.True(InstrumentFixture.WaitFor(() => SameBytes(upload, Path.Combine(storage, "MyDestinationFolder", "MyFile.txt"))));
            Assert.True(SameBytes(image, Path.Combine(storage, "firmware.bin")));
            Assert.False(Directory.Exists(Path.Combine(storage, "AnotherFolder")));

            // A listed file that is missing, or a port that fails, is a failed update
            string missing = Path.Combine(update, "missing.csv");
            File.WriteAllLines(missing, new[] { "Upload, Missing.txt, MyDestinationFolder" });
            Assert.False(new FirmwareLoader(port).RunUpdateFromConfigFile(missing, MicroprocessorType.PR1));
            Assert.False(new FirmwareLoader(new SerialPort()).RunUpdateFromConfigFile(config, MicroprocessorType.PR1));
            Assert.False(new FirmwareLoader(new SerialPort()).UploadFirmwareWithProgressBar(image));
        }
    }
}
