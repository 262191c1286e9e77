// Sensor stand-in: the state shared by the HID and the serial sensor it plays.
using System;
using System.IO;

namespace SensorStandIn
{
    public abstract class Sensor : IDisposable
    {
        public readonly Description Description;
        public string Name;
        public DateTime Clock;
        public int Period;
        public bool ArchiveDeleted;
        public string Display = "";
        protected readonly object Verrou = new object();
        readonly TextWriter log;

        protected Sensor(Description description, TextWriter log)
        {
            Description = description;
            Name = description.Name;
            Clock = description.Clock;
            Period = description.Period;
            this.log = log;
        }

        /// <summary>
        /// Serves the sensor at path: a Unix socket for hid, a pseudo-terminal for the serial
        /// protocols.
        /// </summary>
        public static Sensor Start(Description description, string path, TextWriter log)
        {
            Sensor sensor;
            if (description.Protocol == "hid")
                sensor = new HidSensor(description, path, log);
            else
                sensor = new SerialSensor(description, path, log);
            sensor.Print("serving " + description.Protocol + " sensor at " + path);
            return sensor;
        }

        protected void Print(string line)
        {
            lock (log)
            {
                log.WriteLine(line);
                log.Flush();
            }
        }

        /// <summary>
        /// Number of stored records of a channel; none once the archive was deleted.
        /// </summary>
        protected int Records(Description.Channel channel)
        {
            return ArchiveDeleted ? 0 : channel.Values.Count;
        }

        public abstract void Dispose();
    }
}
