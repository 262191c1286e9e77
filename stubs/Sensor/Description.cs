// Sensor stand-in: the description of the sensor it plays, read from "key = value" lines.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

namespace SensorStandIn
{
    public class Description
    {
        public string Protocol = "hid";
        public int Vid = 0x2047;
        public int Pid = 0x0302;
        public string Serial = "";
        public string Reference = "";
        public string Name = "";
        public DateTime Clock;
        public int Period = 1;
        public bool BigEndian;
        public string Version = "1.0";
        public uint[] Life;
        public int Wear;
        public int[] Instant = new int[0];
        public DateTime Start;
        public List<Channel> Channels = new List<Channel>();

        public class Channel
        {
            // hid: name, unit, range; gartenex: channel code and unit code, in hex.
            public string[] Fields;
            public List<float> Values;
        }

        public static Description Load(string path)
        {
            Description d = new Description();
            foreach (string raw in File.ReadAllLines(path))
            {
                string line = raw.Trim();
                int eq = line.IndexOf('=');
                if (line.StartsWith("#") || eq < 0)
                    continue;
                string key = line.Substring(0, eq).Trim();
                string value = line.Substring(eq + 1).Trim();
                switch (key)
                {
                    case "protocol": d.Protocol = value; break;
                    case "vid": d.Vid = Convert.ToInt32(value, 16); break;
                    case "pid": d.Pid = Convert.ToInt32(value, 16); break;
                    case "serial": d.Serial = value; break;
                    case "reference": d.Reference = value; break;
                    case "name": d.Name = value; break;
                    case "clock": d.Clock = Date(value); break;
                    case "period": d.Period = int.Parse(value); break;
                    case "endian": d.BigEndian = value == "big"; break;
                    case "version": d.Version = value; break;
                    case "life": d.Life = Numbers(value).Select(x => (uint)x).ToArray(); break;
                    case "wear": d.Wear = int.Parse(value); break;
                    case "instant": d.Instant = Numbers(value).Select(x => (int)x).ToArray(); break;
                    case "start": d.Start = Date(value); break;
                    case "channel":
                        string[] parts = value.Split(';').Select(p => p.Trim()).ToArray();
                        d.Channels.Add(new Channel { Fields = parts.Take(parts.Length - 1).ToArray(), Values = Numbers(parts.Last()).ToList() });
                        break;
                    default:
                        throw new FormatException("unknown key " + key);
                }
            }
            return d;
        }

        static DateTime Date(string value)
        {
            return DateTime.Parse(value, CultureInfo.InvariantCulture);
        }

        static IEnumerable<float> Numbers(string value)
        {
            return value.Split(' ', StringSplitOptions.RemoveEmptyEntries).Select(x => float.Parse(x, CultureInfo.InvariantCulture));
        }

        /// <summary>
        /// Date of record k: records are Period minutes apart from Start.
        /// </summary>
        public DateTime RecordDate(int k)
        {
            return Start.AddMinutes(k * Period);
        }
    }
}
