using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using SensorStandIn;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Cairsoft.Tests
{
    /// <summary>
    /// A folder of its own, a sensor stand-in from one of the example descriptions of stubs/,
    /// and the program started in that folder as a user starts it.
    /// </summary>
    sealed class Bench : IDisposable
    {
        public readonly string Folder = Directory.CreateTempSubdirectory("cairsoft").FullName;
        public readonly StringWriter SensorLog = new StringWriter();
        public Sensor Sensor;
        public string Device;

        public static string Root()
        {
            string dir = AppContext.BaseDirectory;
            while (!System.IO.File.Exists(Path.Combine(dir, "Cairsoft.sln")))
                dir = Path.GetDirectoryName(dir);
            return dir;
        }

        public Bench(string example = null, Action<Description> change = null)
        {
            if (example == null)
                return;
            Device = Path.Combine(Folder, "device");
            Description description = Description.Load(Path.Combine(Root(), "stubs", example + ".txt"));
            change?.Invoke(description);
            Sensor = Sensor.Start(description, Device, SensorLog);
        }

        /// <summary>
        /// Points the program's files at this folder and its port at the stand-in, for the tests
        /// that call its classes. Their serial replies are handled on pool threads, and the test
        /// host keeps two of those blocked, as many as a two-core machine starts with.
        /// </summary>
        public void Here()
        {
            ThreadPool.SetMinThreads(8, 8);
            Program.DataPath = Folder + Path.DirectorySeparatorChar;
            InfosCapteur.NomPort[Program.SensorIndex] = Device;
        }

        public string Log
        {
            get { lock (SensorLog) return SensorLog.ToString(); }
        }

        /// <summary>
        /// Runs the program with these words; gives its exit code and what it printed.
        /// </summary>
        public (int code, string output) Run(params string[] args)
        {
            ProcessStartInfo start = new ProcessStartInfo("dotnet") { WorkingDirectory = Folder, RedirectStandardOutput = true, RedirectStandardError = true };
            start.ArgumentList.Add(typeof(Program).Assembly.Location);
            foreach (string arg in args)
                start.ArgumentList.Add(arg);
            using (Process process = Process.Start(start))
            {
                var error = process.StandardError.ReadToEndAsync();
                string output = process.StandardOutput.ReadToEnd();
                Assert.True(process.WaitForExit(120000), "the program did not end");
                return (process.ExitCode, output + error.Result);
            }
        }

        public string File(string pattern)
        {
            return System.IO.File.ReadAllText(Directory.GetFiles(Folder, pattern).Single());
        }

        public void Dispose()
        {
            Sensor?.Dispose();
            Program.DataPath = AppContext.BaseDirectory;
            Directory.Delete(Folder, true);
        }
    }
}
