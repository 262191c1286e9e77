using System.ComponentModel;
using System.IO;
using System.Threading.Tasks;
using Xunit;

namespace Cairsoft.Tests
{
    public class SerialJobsTests
    {
        [Fact]
        public void DustReadWritesTheFiveChannels()
        {
            using (Bench bench = new Bench("gartenex-dust"))
            {
                var (code, output) = bench.Run("gartenex", bench.Device, "read");
                Assert.Equal(0, code);
                Assert.Contains("Reference: DDB0102030405", output);
                Assert.Contains("Channel 4: InternalHR (percent), 12 values, last 51", output);
                string csv = bench.File("RawDDP_DDB0102030405(*).csv");
                Assert.StartsWith("Date,PM 10,PM 2.5,PM 1,InternalTC,InternalHR,", csv);
                Assert.Contains("2026/03/04-14:15,31,21,10.5,23.5,51,", csv);
            }
        }

        [Fact]
        public void GasReadGivesTheInstantValueAndTheWear()
        {
            using (Bench bench = new Bench("gartenex-gas"))
            {
                string output = bench.Run("gartenex", bench.Device, "read").output;
                Assert.Contains("Channel 0: NO2 (ppb), 1 values, last 42", output);
                Assert.Contains("Wear: 25%", output);
            }
        }

        [Fact]
        public void NameOfTwoTo15CharactersIsSentOthersRefused()
        {
            using (Bench bench = new Bench("gartenex-gas"))
            {
                Assert.Equal(1, bench.Run("gartenex", bench.Device, "name", "A").code);
                var (code, output) = bench.Run("gartenex", bench.Device, "name", "0123456789ABCDEF");
                Assert.Equal(1, code);
                Assert.Contains("refused", output);
                Assert.DoesNotContain("name", bench.Log);
                Assert.Equal(0, bench.Run("gartenex", bench.Device, "name", "AB").code);
                Assert.Equal("AB", bench.Sensor.Name);
            }
        }

        [Fact]
        public void ClockIsSetThenRead()
        {
            using (Bench bench = new Bench("gartenex-gas"))
            {
                Assert.Equal(0, bench.Run("gartenex", bench.Device, "clock", "2026-03-05T00:30", "US", "12").code);
                Assert.Contains("Clock: 2026-03-05 00:30:00", bench.Run("gartenex", bench.Device, "read").output);
            }
        }

        [Fact]
        public void PeriodCodeIsSetThenRead()
        {
            using (Bench bench = new Bench("gartenex-dust"))
            {
                Assert.Equal(0, bench.Run("gartenex", bench.Device, "period", "Mem60Minutes").code);
                Assert.Contains("Period: 14", bench.Run("gartenex", bench.Device, "read").output);
            }
        }

        [Fact]
        public void DisplayReachesTheSensor()
        {
            using (Bench bench = new Bench("gartenex-gas"))
            {
                Assert.Equal(0, bench.Run("gartenex", bench.Device, "display", "Heure", "ppb").code);
                Assert.Equal("0 0", bench.Sensor.Display);
            }
        }

        [Fact]
        public void Mem1hDependsOnTheVersion()
        {
            using (Bench dust = new Bench("gartenex-dust"))
            using (Bench gas = new Bench("gartenex-gas"))
            {
                Assert.Equal("true", dust.Run("gartenex", dust.Device, "mem1h").output.Trim());
                Assert.Equal("false", gas.Run("gartenex", gas.Device, "mem1h").output.Trim());
            }
        }

        [Fact]
        public void ModbusReadGivesWhatTheSensorHolds()
        {
            using (Bench gas = new Bench("modbus-gas"))
            using (Bench dust = new Bench("modbus-dust"))
            {
                Assert.Equal(0, gas.Run("modbus", gas.Device, "name", "Garden").code);
                var (code, output) = gas.Run("modbus", gas.Device, "read");
                Assert.Equal(0, code);
                Assert.Contains("Reference: CCB0A0B0C0D0E", output);
                Assert.Contains("Name: Garden", output);
                Assert.Contains("Wear: 76%", output);
                Assert.Contains("Channel 0: O3/NO2 (ppb), 1 values, last 37", output);
                Assert.DoesNotContain("Period:", output);
                Assert.DoesNotContain("Clock:", output);
                output = dust.Run("modbus", dust.Device, "read").output;
                Assert.Contains("Channel 0: Dust (ppb), 1 values, last 25", output);
                Assert.Contains("Channel 4:  (), 1 values, last 47", output);
            }
        }

        [Fact]
        public async Task TwoDustDownloadsInOneRun()
        {
            using (Bench bench = new Bench("gartenex-dust"))
            {
                InfosCapteur.UART_Gartenex[Program.SensorIndex] = true;
                bench.Here();
                for (int i = 0; i < 2; i++)
                {
                    Task read = Task.Run(() => new ConnectionData().Recuperation(new BackgroundWorker()));
                    Assert.True(await Task.WhenAny(read, Task.Delay(60000)) == read, "download " + (i + 1) + " did not end");
                }
                Assert.Equal(2, Directory.GetFiles(bench.Folder, "RawDDP_*.csv").Length);
            }
        }

        [Fact]
        public void BadWordsAndMissingDevices()
        {
            using (Bench bench = new Bench())
            {
                Assert.Equal(2, bench.Run().code);
                Assert.Equal(2, bench.Run("gartenex", "/nowhere", "period", "Mem2Minutes").code);
                Assert.Equal(1, bench.Run("gartenex", Path.Combine(bench.Folder, "ttyNone"), "read").code);
                Assert.Equal(1, bench.Run("hid", Path.Combine(bench.Folder, "hidNone"), "read").code);
            }
        }
    }
}
