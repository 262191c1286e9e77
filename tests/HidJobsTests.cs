using Xunit;

namespace Cairsoft.Tests
{
    public class HidJobsTests
    {
        [Fact]
        public void ReadWritesTheArchiveAndTheSummary()
        {
            using (Bench bench = new Bench("hid-cairsens"))
            {
                var (code, output) = bench.Run("hid", bench.Device, "read");
                Assert.Equal(0, code);
                Assert.Contains("Progress 100%", output);
                Assert.Contains("Reference:  CV2A0042", output);
                Assert.Contains("Name: Office", output);
                Assert.Contains("Period: 10", output);
                Assert.Contains("Clock: 2026-03-04 13:41:00", output);
                Assert.Contains("Wear: 25%", output);
                Assert.Contains("Channel 1: NO2 (ppb), 12 values, last 21", output);
                string csv = bench.File("Raw_ CV2A0042(*).csv");
                Assert.StartsWith("Date,CO (ppb),NO2 (ppb),", csv);
                Assert.Contains("2026/03/04-11:50,1.5,10,", csv);
                Assert.Contains("2026/03/04-13:40,7,21,", csv);
            }
        }

        [Fact]
        public void NameIsWrittenThenRead()
        {
            using (Bench bench = new Bench("hid-cairsens"))
            {
                Assert.Equal(0, bench.Run("hid", bench.Device, "name", "Kitchen").code);
                Assert.Contains("Name: Kitchen", bench.Run("hid", bench.Device, "read").output);
            }
        }

        [Fact]
        public void ClockIsSetAndTheArchiveDeleted()
        {
            using (Bench bench = new Bench("hid-cairsens"))
            {
                Assert.Equal(0, bench.Run("hid", bench.Device, "clock", "2026-03-05T15:07").code);
                string output = bench.Run("hid", bench.Device, "read").output;
                Assert.Contains("Clock: 2026-03-05 15:07:00", output);
                Assert.Contains("Channel 0: CO (ppb), 0 values", output);
            }
        }

        [Fact]
        public void PeriodIsSetAndTheArchiveDeleted()
        {
            // A big-endian sensor: the period is written in the byte order that command 0 tells.
            using (Bench bench = new Bench("hid-cairsens", d => d.BigEndian = true))
            {
                Assert.Equal(0, bench.Run("hid", bench.Device, "period", "Mem60Minutes").code);
                string output = bench.Run("hid", bench.Device, "read").output;
                Assert.Contains("Period: 60", output);
                Assert.Contains("Channel 1: NO2 (ppb), 0 values", output);
            }
        }

        [Fact]
        public void Mem1hIsTrueAndDisplaySendsNothing()
        {
            using (Bench bench = new Bench("hid-cairsens"))
            {
                Assert.Equal("true", bench.Run("hid", bench.Device, "mem1h").output.Trim());
                Assert.Equal(0, bench.Run("hid", bench.Device, "display", "Heure", "ppb").code);
                Assert.DoesNotContain("hid command", bench.Log);
            }
        }
    }
}
