using System.IO;
using System.Linq;
using System.IO.Ports;
using Xunit;

namespace AlvaLix.Tests
{
    public class SQCommsTests : IClassFixture<InstrumentFixture>
    {
        readonly InstrumentFixture instruments;

        public SQCommsTests(InstrumentFixture instruments)
        {
            this.instruments = instruments;
        }

        [Fact]
        public void CheckForPromptWakesTheInstrumentAndFindsItsPrompt()
        {
            SerialPort port = instruments.Start("PR1", "PR1>", out _, "Sleeping");

            // The prompt found among the candidates is kept in LastPromptFound; when no candidate
            // matches, the call returns false.
            Assert.True(SQComms.checkForPrompt(port, new[] { "CF2>", "PR1>" }, new[] { "Sleeping" }));
            Assert.Equal("PR1>", SQComms.LastPromptFound);
            Assert.False(SQComms.checkForPrompt(port, new[] { "CF2>" }, new[] { "Sleeping" }));
        }

        [Fact]
        public void DeleteFilesDeletesTheNamedFilesOnly()
        {
            SerialPort port = instruments.Start("PR1", "PR1>", out string storage);
            foreach (string name in new[] { "a.txt", "b.txt", "keep.txt" })
                File.WriteAllText(Path.Combine(storage, name), name);
            int deleted = 0;
            // deleteFiles reports how many files it deleted through this callback.
            SQComms.numFilesDeleted = num => deleted = num;

            Assert.True(SQComms.deleteFiles(port, new[] { "a.txt", "b.txt" }));

            Assert.Equal(2, deleted);
            Assert.Equal(new[] { "keep.txt" }, Directory.GetFiles(storage).Select(Path.GetFileName));
        }

        [Fact]
        public void DeleteFilesWithWildcardDeletesEveryMatch()
        {
            SerialPort port = instruments.Start("PR1", "PR1>", out string storage);
            foreach (string name in new[] { "APP_LOG1.csv", "APP_LOG22.csv", "APP_LOG1.txt", "other.csv" })
                File.WriteAllText(Path.Combine(storage, name), name);

            Assert.True(SQComms.DeleteFilesWithWildcard(port, "APP_LOG*.csv"));

            // Only names with the APP_LOG prefix and the .csv extension are deleted; ordinal
            // sorting keeps the comparison independent of listing order. Once nothing matches, the
            // call returns false.
            Assert.Equal(new[] { "APP_LOG1.txt", "other.csv" }, Directory.GetFiles(storage).Select(Path.GetFileName).OrderBy(n => n, System.StringComparer.Ordinal));
            Assert.False(SQComms.DeleteFilesWithWildcard(port, "APP_LOG*.csv"));
        }

        [Fact]
        public void SetClockUsesTheFormOfEachInstrument()
        {
            SerialPort pr1 = instruments.Start("PR1", "PR1>", out _);
            SerialPort cf2 = instruments.Start("CF2", "CF2>", out _);
            // Every field has a different value, so the order in each form is visible: PR1 gives
            // 2031/05/06 07:08:09 and CF2 gives 05/06/31.
            System.DateTime time = new System.DateTime(2031, 5, 6, 7, 8, 9);

            Assert.Equal("2031/05/06 07:08:09", SQComms.setClock(pr1, time));
            // The prompt after the answer and the one for the CR that follows it
            pr1.ReadTo("PR1>");
            pr1.ReadTo("PR1>");
            // Asks the instrument for its clock. The first ReadLine skips the line before the
            // answer, and the check stops at minutes because the seconds may have moved on.
            pr1.Write("SC\r");
            pr1.ReadLine();
            Assert.StartsWith("Current Date/Time 2031/05/06 07:08", pr1.ReadLine());

            Assert.Equal("05/06/31 07:08:09", SQComms.setClock(cf2, time));

            // Refused with no date in the answer, the ISO form still gives way to the US form
            SerialPort refusing = instruments.StartLine(out SerialPort instrument);
            // The far end reads the first command up to CR and refuses it, then reads the next one
            // up to LF and answers with a US-form date.
            System.Threading.Tasks.Task.Run(() =>
            {
                instrument.ReadTo("\r");
                instrument.Write("\r\nBad command\r\n");
                instrument.ReadTo("\n");
                instrument.Write("\r\n\r\nCurrent Date/Time 05/06/31 07:08:09\r\n");
            });
            Assert.Equal("05/06/31 07:08:09", SQComms.setClock(refusing, time));
        }
    }
}
