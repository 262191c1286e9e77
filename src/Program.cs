/*
 * Command-line entry point: Main turns the protocol word into a BaseConnectionProtocol and the
 * command word into a job delegate, runs the job, and maps the outcome to an exit code. The code
 * is 0 on success, 1 when the job returns false or throws, and 2 when the words do not parse.
 * Every value is parsed before any job runs, so a bad word stops the program early. Read runs
 * Recuperation on a BackgroundWorker, waits for it, then prints what it left in InfosCapteur for
 * SensorIndex.
 */
using System;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;

namespace Cairsoft
{
    static class Program
    {
        /// <summary>
        /// Index of the sensor in the InfosCapteur arrays. The program talks to one sensor.
        /// </summary>
        public static int SensorIndex = 0;

        /// <summary>
        /// Folder the program was started in, ending with a separator. The CSV files go there.
        /// </summary>
        public static string DataPath = Directory.GetCurrentDirectory() + Path.DirectorySeparatorChar;

        /// <summary>
        /// Printed to standard error whenever parsing fails.
        /// </summary>
        const string Usage =
            "usage: Cairsoft <hid|gartenex|modbus> <device> <command> [values]\n" +
            "  read\n" +
            "  name TEXT\n" +
            "  clock [yyyy-MM-ddTHH:mm] [US|Europe] [12|24]\n" +
            "  period Mem1Minute|Mem15Minutes|Mem60Minutes\n" +
            "  display PARAM1 PARAM2\n" +
            "  mem1h";

        public static int Main(string[] args)
        {
            BaseConnectionProtocol connection;
            Func<BaseConnectionProtocol, bool> job;
            try
            {
                // A missing value word such as args[3] raises IndexOutOfRangeException, and the
                // filter below routes it to the usage text.
                connection = CreateConnection(args);
                job = ParseCommand(args);
            }
            catch (Exception ex) when (ex is FormatException || ex is ArgumentException || ex is IndexOutOfRangeException)
            {
                Console.Error.WriteLine(Usage);
                return 2;
            }

            // Set before the job runs, because LearnByteOrder opens its HID link by this name;
            // args[1] exists because CreateConnection already required three words.
            InfosCapteur.NomPort[SensorIndex] = args[1];
            try
            {
                // A job returns false when the sensor refuses the change, as with a rejected name.
                return job(connection) ? 0 : 1;
            }
            catch (Exception ex)
            {
                // Errors raised by the job, timeouts included, go to standard output with exit
                // code 1.
                Console.WriteLine("Error: " + ex.Message);
                return 1;
            }
        }

        static BaseConnectionProtocol CreateConnection(string[] args)
        {
            // The protocol, device and command words are always required.
            if (args.Length < 3)
                throw new ArgumentException("missing words");
            switch (args[0])
            {
                case "hid":
                    return new ConnectionHID();
                case "gartenex":
                case "modbus":
                    // The receive handler routes the serial bytes by this flag.
                    InfosCapteur.UART_Gartenex[SensorIndex] = args[0] == "gartenex";
                    return new ConnectionData();
                default:
                    throw new ArgumentException("unknown protocol " + args[0]);
            }
        }

        static Func<BaseConnectionProtocol, bool> ParseCommand(string[] args)
        {
            // Values are parsed here and captured by the returned lambdas, so format errors
            // surface before the connection is used.
            switch (args[2])
            {
                case "read":
                    return Read;
                case "name":
                    string name = args[3];
                    return c =>
                    {
                        if (c.EcritNom(name))
                            return Done();
                        Console.WriteLine("The name was refused (a serial sensor takes 2 to 15 characters).");
                        return false;
                    };
                case "clock":
                    // Without a date the clock is taken when the arguments are parsed; a malformed
                    // date throws FormatException, which leads to the usage text.
                    DateTime value = args.Length > 3
                        ? DateTime.ParseExact(args[3], "yyyy-MM-ddTHH:mm", CultureInfo.InvariantCulture)
                        : DateTime.Now;
                    // Enum.Parse is case-sensitive, so "us" fails with ArgumentException while
                    // "US" succeeds.
                    edtZone zone = args.Length > 4 ? Enum.Parse<edtZone>(args[4]) : edtZone.Europe;
                    edtFlag2412 aff = edtFlag2412.Aff24;
                    // Only "12" or "24" are accepted; with no word, 24-hour display is kept.
                    if (args.Length > 5 && args[5] == "12")
                        aff = edtFlag2412.Aff12;
                    else if (args.Length > 5 && args[5] != "24")
                        throw new ArgumentException("12 or 24");
                    // The flag comes from the time itself: 13:05 gives PM and 09:30 gives AM.
                    edtDrapeau drapeau = value.Hour >= 12 ? edtDrapeau.PM : edtDrapeau.AM;
                    // The byte order must be learned first, because the HID clock write encodes
                    // the year as a UInt16 in the sensor's order.
                    return c => { LearnByteOrder(c); c.EcritDateTime(value, zone, drapeau, aff); return Done(); };
                case "period":
                    // Enum.Parse also accepts a number, so "1" gives Mem15Minutes.
                    eMem periode = Enum.Parse<eMem>(args[3]);
                    return c => { LearnByteOrder(c); c.EcritPeriodeMem(periode); return Done(); };
                case "display":
                    eAfficheParam1 param1 = Enum.Parse<eAfficheParam1>(args[3]);
                    eAfficheParam2 param2 = Enum.Parse<eAfficheParam2>(args[4]);
                    return c => { c.EcritAffichage(param1, param2); return Done(); };
                case "mem1h":
                    // Exits with 0 whatever the answer; only the printed word tells the result.
                    return c => { Console.WriteLine(c.IsMem1Heure() ? "true" : "false"); return true; };
                default:
                    throw new ArgumentException("unknown command " + args[2]);
            }
        }

        /// <summary>
        /// A HID write of numbers uses the byte order that command 0 reports, and each start runs
        /// one command: read command 0 first.
        /// </summary>
        static void LearnByteOrder(BaseConnectionProtocol connection)
        {
            // Serial connections need no byte order, so nothing is sent for them.
            if (!(connection is ConnectionHID hid))
                return;
            // A separate HID link is opened only for command 0 and closed before the job's own
            // write.
            BaseHIDCOM com = BaseHIDCOM.CreateHIDCOM(InfosCapteur.NomPort[SensorIndex]);
            hid.LectureCmd0(com);
            com.Close();
        }

        static bool Done()
        {
            Console.WriteLine("Done.");
            return true;
        }

        /// <summary>
        /// Prints a summary that depends on what Recuperation stored, so it must run only after the
        /// worker has completed.
        /// </summary>
        static bool Read(BaseConnectionProtocol connection)
        {
            // With no synchronization context in a console program, the worker's ProgressChanged
            // and RunWorkerCompleted handlers run on pool threads; the printing lock keeps their
            // lines from mixing.
            BackgroundWorker worker = new BackgroundWorker();
            worker.WorkerReportsProgress = true;
            // The worker's exception is carried back and rethrown on the main thread, so Main
            // reports it with exit code 1.
            Exception error = null;
            ManualResetEventSlim ended = new ManualResetEventSlim();
            object printing = new object();
            worker.DoWork += (s, e) => connection.Recuperation(worker);
            worker.ProgressChanged += (s, e) =>
            {
                lock (printing)
                    Console.WriteLine("Progress " + e.ProgressPercentage + "%");
            };
            worker.RunWorkerCompleted += (s, e) =>
            {
                error = e.Error;
                ended.Set();
            };
            worker.RunWorkerAsync();
            ended.Wait();
            if (error != null)
                throw error;

            int i = SensorIndex;
            // A progress line that arrives late cannot land inside the summary.
            lock (printing)
            {
                Console.WriteLine("Reference: " + InfosCapteur.RefDevice[i]);
                Console.WriteLine("Name: " + InfosCapteur.Nom[i]);
                // A MODBUS read stores neither the period nor the clock.
                if (InfosCapteur.ModeC[i] != 0)
                    Console.WriteLine("Period: " + InfosCapteur.ModeC[i]);
                // HID links report the clock in DtSensor, while serial links report it in
                // ReadTime.
                DateTime clock = connection is ConnectionHID ? InfosCapteur.DtSensor : InfosCapteur.ReadTime[i];
                if (clock != DateTime.MinValue)
                    Console.WriteLine("Clock: " + clock.ToString("yyyy-MM-dd HH:mm:ss"));
                Console.WriteLine("Wear: " + InfosCapteur.Viellissement[i] + "%");
                for (int cmp = 0; cmp < InfosCapteur.ParaName.GetLength(1); cmp++)
                {
                    double[] values = InfosCapteur.DataValue1[i, cmp];
                    // Channels with neither a name nor values are left out.
                    if (InfosCapteur.ParaName[i, cmp] == null && values == null)
                        continue;
                    string line = "Channel " + cmp + ": " + InfosCapteur.ParaName[i, cmp] + " (" + InfosCapteur.ParaUnit[i, cmp] + ")";
                    line += ", " + (values == null ? 0 : values.Length) + " values";
                    if (values != null && values.Length > 0)
                    {
                        // The serial download stores its rows latest first: the dates tell.
                        DateTime[] dates = InfosCapteur.TimeStamp[i, cmp];
                        // Dates [10:02, 10:01, 10:00] with values [5, 4, 3] give index 0, so 5 is
                        // printed; without dates the final element is taken.
                        int last = dates == null ? values.Length - 1 : Array.IndexOf(dates, dates.Max());
                        line += ", last " + values[last];
                    }
                    Console.WriteLine(line);
                }
            }
            return true;
        }
    }
}
