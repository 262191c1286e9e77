// Sensor stand-in, USB HID side: serves a Unix socket that stubs/HIDInterface/HIDDevice.cs
// connects to. It sends VID and PID (two bytes each, low first), then answers 63-byte reports.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using HIDInterface;

namespace SensorStandIn
{
    class HidSensor : Sensor
    {
        const int ValuesPerReport = 12;
        readonly Socket listener;
        readonly string path;
        readonly byte reportByte;

        public HidSensor(Description description, string path, TextWriter log) : base(description, log)
        {
            this.path = path;
            reportByte = (byte)(description.Vid == 0x04D8 ? 0x00 : 0x3F);
            File.Delete(path);
            listener = new Socket(AddressFamily.Unix, SocketType.Stream, ProtocolType.Unspecified);
            listener.Bind(new UnixDomainSocketEndPoint(path));
            listener.Listen(4);
            new Thread(Accept) { IsBackground = true }.Start();
        }

        void Accept()
        {
            try
            {
                while (true)
                {
                    Socket client = listener.Accept();
                    new Thread(() => Serve(client)) { IsBackground = true }.Start();
                }
            }
            catch (SocketException)
            {
            }
            catch (ObjectDisposedException)
            {
            }
        }

        void Serve(Socket client)
        {
            using (client)
            {
                try
                {
                    client.Send(new byte[] { (byte)Description.Vid, (byte)(Description.Vid >> 8), (byte)Description.Pid, (byte)(Description.Pid >> 8) });
                    byte[] report = new byte[HIDDevice.ReportLength];
                    while (HIDDevice.ReadAll(client, report))
                    {
                        List<byte[]> replies;
                        lock (Verrou)
                            replies = Answer(report.Skip(1).ToArray());
                        foreach (byte[] reply in replies)
                        {
                            byte[] outgoing = new byte[HIDDevice.ReportLength];
                            outgoing[0] = reportByte;
                            Array.Copy(reply, 0, outgoing, 1, Math.Min(reply.Length, HIDDevice.ReportLength - 1));
                            client.Send(outgoing);
                        }
                    }
                }
                catch (SocketException)
                {
                }
            }
        }

        /// <summary>
        /// Puts bytes of this machine's order into the description's, or back.
        /// </summary>
        byte[] Ordered(byte[] b)
        {
            return Description.BigEndian == BitConverter.IsLittleEndian ? b.Reverse().ToArray() : b;
        }

        byte[] UInt16(int value)
        {
            return Ordered(BitConverter.GetBytes((ushort)value));
        }

        byte[] UInt32(uint value)
        {
            return Ordered(BitConverter.GetBytes(value));
        }

        byte[] Float(float value)
        {
            return Ordered(BitConverter.GetBytes(value));
        }

        byte[] Date(DateTime dt)
        {
            return UInt16(dt.Year).Concat(new byte[] { (byte)dt.Month, (byte)dt.Day, (byte)dt.Hour, (byte)dt.Minute, (byte)dt.Second }).ToArray();
        }

        int ReadUInt16(byte[] cmd, int pos)
        {
            return BitConverter.ToUInt16(Ordered(cmd.Skip(pos).Take(2).ToArray()), 0);
        }

        DateTime ReadDate(byte[] cmd, int pos)
        {
            return new DateTime(ReadUInt16(cmd, pos), cmd[pos + 2], cmd[pos + 3], cmd[pos + 4], cmd[pos + 5], cmd[pos + 6]);
        }

        static byte[] Build(params IEnumerable<byte>[] parts)
        {
            return parts.SelectMany(p => p).ToArray();
        }

        /// <summary>
        /// The reports that answer one command; none for the commands that get no reply.
        /// </summary>
        List<byte[]> Answer(byte[] cmd)
        {
            List<byte[]> replies = new List<byte[]>();
            string[] version = Description.Version.Split('.');
            int nb = Description.Channels.Count == 0 ? 0 : Records(Description.Channels[0]);
            switch (cmd[0])
            {
                case 0:
                    Print("hid command 0: identity");
                    byte[] serial = new byte[8];
                    Encoding.ASCII.GetBytes(Description.Serial).Take(8).ToArray().CopyTo(serial, 0);
                    replies.Add(Build(new byte[] { 0, (byte)(Description.BigEndian ? 1 : 0), byte.Parse(version[0]), byte.Parse(version[1]) },
                        UInt16(Period), Date(Clock), serial));
                    break;
                case 1:
                    Clock = ReadDate(cmd, 1);
                    Print("hid command 1: clock set to " + Clock.ToString("yyyy-MM-dd HH:mm:ss"));
                    break;
                case 2:
                    Print("hid command 2: channels");
                    for (int c = 0; c < Description.Channels.Count; c++)
                    {
                        string[] f = Description.Channels[c].Fields;
                        replies.Add(Build(new byte[] { 2, (byte)c, (byte)(Description.Channels.Count - 1) }, Float(float.Parse(f[2]))));
                        replies.Add(Encoding.ASCII.GetBytes(f[0] + "\0" + f[1] + "\0"));
                    }
                    break;
                case 3:
                    Print("hid command 3: archive");
                    for (int c = 0; c < Description.Channels.Count; c++)
                    {
                        List<float> values = Description.Channels[c].Values.Take(Records(Description.Channels[c])).ToList();
                        for (int k = 0; k < values.Count; k += ValuesPerReport)
                        {
                            List<float> chunk = values.Skip(k).Take(ValuesPerReport).ToList();
                            replies.Add(Build(new byte[] { 3, (byte)c }, Date(Description.RecordDate(k)), UInt16(Description.Period),
                                new byte[] { (byte)chunk.Count }, chunk.SelectMany(Float)));
                        }
                    }
                    replies.Add(new byte[] { 3 });
                    break;
                case 4:
                    Print("hid command 4: mode " + cmd[1]);
                    break;
                case 6:
                    if (cmd[1] == 1)
                    {
                        Period = ReadUInt16(cmd, 4);
                        Print("hid command 6: archive period set to " + Period);
                    }
                    else if (cmd[1] == 2)
                    {
                        ArchiveDeleted = true;
                        Print("hid command 6: archive deleted");
                    }
                    break;
                case 10:
                    Print("hid command 10: archive info");
                    DateTime end = nb == 0 ? Clock : Description.RecordDate(nb - 1);
                    replies.Add(Build(new byte[] { 10 }, UInt16(Period), Date(end), UInt32((uint)nb)));
                    break;
                case 12:
                    if (cmd[1] == 1)
                        Name = Encoding.ASCII.GetString(cmd.Skip(2).TakeWhile(b => b != 0).ToArray());
                    Print("hid command 12: name " + (cmd[1] == 1 ? "written " : "read ") + Name);
                    replies.Add(Build(new byte[] { 12 }, Encoding.ASCII.GetBytes(Name)));
                    break;
                case 0x20:
                    Print("hid command 2000: sensor life");
                    uint[] life = Description.Life ?? new uint[4];
                    replies.Add(Build(new byte[] { 0x20, 0x00, (byte)(Description.Life == null ? 0 : 1) }, life.SelectMany(UInt32)));
                    break;
            }
            return replies;
        }

        public override void Dispose()
        {
            listener.Close();
            File.Delete(path);
        }
    }
}
