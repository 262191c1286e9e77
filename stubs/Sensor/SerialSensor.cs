// Sensor stand-in, serial side (gartenex and modbus): opens a pseudo-terminal, links its slave
// side at the given path so that the program opens it as a serial port, and answers the GARTENEX
// frames (FF 02 L ...) and the MODBUS requests (01 03 ...) read on the master side.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using Microsoft.Win32.SafeHandles;

namespace SensorStandIn
{
    class SerialSensor : Sensor
    {
        const int O_RDWR = 2;
        const int O_NOCTTY = 0x100;
        const int RecordsPerFrame = 8;

        [DllImport("libc", SetLastError = true)]
        static extern int posix_openpt(int flags);
        [DllImport("libc")]
        static extern int grantpt(int fd);
        [DllImport("libc")]
        static extern int unlockpt(int fd);
        [DllImport("libc")]
        static extern IntPtr ptsname(int fd);
        [DllImport("libc", SetLastError = true)]
        static extern int open(string path, int flags);
        [DllImport("libc")]
        static extern int close(int fd);
        [DllImport("libc")]
        static extern int tcgetattr(int fd, byte[] termios);
        [DllImport("libc")]
        static extern void cfmakeraw(byte[] termios);
        [DllImport("libc")]
        static extern int tcsetattr(int fd, int when, byte[] termios);

        readonly FileStream master;
        readonly int slave;
        readonly string path;
        readonly byte[] reference;

        public SerialSensor(Description description, string path, TextWriter log) : base(description, log)
        {
            this.path = path;
            reference = Encoding.ASCII.GetBytes(description.Reference.Substring(0, 3)).Concat(Convert.FromHexString(description.Reference.Substring(3))).ToArray();
            int fd = posix_openpt(O_RDWR | O_NOCTTY);
            if (fd < 0 || grantpt(fd) != 0 || unlockpt(fd) != 0)
                throw new IOException("no pseudo-terminal: " + Marshal.GetLastWin32Error());
            string slavePath = Marshal.PtrToStringAnsi(ptsname(fd));
            // The slave stays open here: without it, reading the master fails each time the
            // program closes the port.
            slave = open(slavePath, O_RDWR | O_NOCTTY);
            byte[] termios = new byte[256];
            tcgetattr(slave, termios);
            cfmakeraw(termios);
            tcsetattr(slave, 0, termios);
            master = new FileStream(new SafeFileHandle((IntPtr)fd, true), FileAccess.ReadWrite, 1);
            File.Delete(path);
            File.CreateSymbolicLink(path, slavePath);
            new Thread(Serve) { IsBackground = true }.Start();
        }

        byte Next()
        {
            int b = master.ReadByte();
            if (b < 0)
                throw new EndOfStreamException();
            return (byte)b;
        }

        byte[] Take(IEnumerable<byte> head, int total)
        {
            List<byte> frame = head.ToList();
            while (frame.Count < total)
                frame.Add(Next());
            return frame.ToArray();
        }

        void Serve()
        {
            try
            {
                byte previous = 0;
                while (true)
                {
                    byte b = Next();
                    byte[] reply = null;
                    if (previous == 0xFF && b == 0x02)
                    {
                        byte l = Next();
                        byte x = Next();
                        // Read frames have 30 at byte 3 and 3 + L bytes, write frames 4 + L.
                        byte[] frame = Take(new byte[] { 0xFF, 0x02, l, x }, x == 0x30 ? 3 + l : 4 + l);
                        lock (Verrou)
                            reply = x == 0x30 ? Read(frame) : Write(frame);
                        b = 0;
                    }
                    else if (b == 0x01 && previous != 0xFF)
                    {
                        byte[] request = Take(new byte[] { 0x01 }, 8);
                        lock (Verrou)
                            reply = Modbus(request);
                        b = 0;
                    }
                    previous = b;
                    if (reply != null)
                    {
                        master.Write(reply, 0, reply.Length);
                        master.Flush();
                    }
                }
            }
            catch (Exception ex) when (ex is IOException || ex is ObjectDisposedException)
            {
            }
        }

        static int Crc(byte[] data, int start, int lg)
        {
            int crc = 0;
            for (int i = start; i < start + lg; i++)
            {
                crc ^= data[i];
                for (int j = 0; j < 8; j++)
                    crc = (crc & 1) != 0 ? (crc >> 1) ^ 0x8408 : crc >> 1;
            }
            return crc;
        }

        static int CrcModbus(byte[] data, int lg)
        {
            int crc = 0xFFFF;
            for (int i = 0; i < lg; i++)
            {
                crc ^= data[i];
                for (int j = 0; j < 8; j++)
                    crc = (crc & 1) != 0 ? (crc >> 1) ^ 0xA001 : crc >> 1;
            }
            return crc;
        }

        /// <summary>
        /// FF 02 L 22 01..06, the reference at 10-17, the reply code at 18, the payload, the CRC
        /// of bytes 2 to L-1 (low byte first) and 03.
        /// </summary>
        byte[] Reply(byte code, params byte[] payload)
        {
            byte[] frame = new byte[22 + payload.Length];
            new byte[] { 0xFF, 0x02, (byte)(19 + payload.Length), 0x22, 1, 2, 3, 4, 5, 6 }.CopyTo(frame, 0);
            reference.CopyTo(frame, 10);
            frame[18] = code;
            payload.CopyTo(frame, 19);
            int l = frame[2];
            int crc = Crc(frame, 2, l - 2);
            frame[l] = (byte)crc;
            frame[l + 1] = (byte)(crc >> 8);
            frame[l + 2] = 0x03;
            return frame;
        }

        static byte[] Date(DateTime dt)
        {
            return new byte[] { (byte)dt.Year, (byte)(dt.Year >> 8), (byte)dt.Month, (byte)dt.Day, (byte)dt.Hour, (byte)dt.Minute, (byte)dt.Second };
        }

        int Instant(int i)
        {
            return i < Description.Instant.Length ? Description.Instant[i] : 0;
        }

        byte[] Read(byte[] frame)
        {
            if (Crc(frame, 2, frame[2]) != 0)
            {
                Print("gartenex: frame with a bad CRC ignored");
                return null;
            }
            switch (frame[18])
            {
                case 0x1C:
                    Print("gartenex 1C: reference " + Description.Reference);
                    return Reply(0x1D, 0, 0, 0, 0, 0, 0, 0, 0, (byte)Description.Wear, 0);
                case 0x04:
                    Print("gartenex 04: clock " + Clock.ToString("yyyy-MM-dd HH:mm:ss"));
                    return Reply(0x05, Date(Clock));
                case 0x1E:
                    Print("gartenex 1E: version " + Description.Version);
                    return Reply(0x1F, Convert.FromHexString(Description.Version));
                case 0x48:
                    Print("gartenex 48: period code " + Period);
                    return Reply(0x49, (byte)Period);
                case 0x12:
                    Print("gartenex 12: instant value " + Instant(0));
                    return Reply(0x13, (byte)Instant(0), (byte)(Instant(0) >> 8), 0, 0);
                case 0x54:
                    return Stored(frame[19], frame[20] | frame[21] << 8);
                default:
                    return null;
            }
        }

        /// <summary>
        /// Channel index and its codes, the next cursor (FF FF after the last chunk), two spare
        /// bytes, the records (float value, UInt32 Unix seconds), two spare bytes.
        /// </summary>
        byte[] Stored(int index, int cursor)
        {
            Description.Channel channel = index < Description.Channels.Count ? Description.Channels[index] : null;
            int count = channel == null ? 0 : Records(channel);
            int nb = Math.Max(0, Math.Min(RecordsPerFrame, count - cursor));
            int next = cursor + nb >= count ? 0xFFFF : cursor + nb;
            List<byte> payload = new List<byte> { (byte)index };
            payload.Add(channel == null ? (byte)0 : Convert.ToByte(channel.Fields[0], 16));
            payload.Add(channel == null ? (byte)0 : Convert.ToByte(channel.Fields[1], 16));
            payload.AddRange(new byte[] { (byte)next, (byte)(next >> 8), 0, 0 });
            for (int k = cursor; k < cursor + nb; k++)
            {
                payload.AddRange(BitConverter.GetBytes(channel.Values[k]));
                payload.AddRange(BitConverter.GetBytes((uint)new DateTimeOffset(Description.RecordDate(k), TimeSpan.Zero).ToUnixTimeSeconds()));
            }
            payload.AddRange(new byte[2]);
            Print("gartenex 54: channel " + index + " from " + cursor + ", " + nb + " records");
            return Reply(0x55, payload.ToArray());
        }

        static int Bcd(byte b)
        {
            return (b >> 4) * 10 + (b & 0x0F);
        }

        static readonly byte[] Ack = { 0xFF, 0x02, 0x02, 0x06, 0x03 };

        byte[] Write(byte[] frame)
        {
            switch (frame[3])
            {
                case 0x0E:
                    Name = Encoding.ASCII.GetString(frame.Skip(4).Take(15).TakeWhile(b => b != 0).ToArray());
                    Print("gartenex write 0E: name " + Name);
                    return Ack;
                case 0x02:
                    // Year with its halves swapped, month from 0, day, week day, zone, then the
                    // 12-hour clock and its AM/PM flag, all in BCD.
                    int hour = Bcd(frame[10]) % 12 + (frame[13] == 1 ? 12 : 0);
                    Clock = new DateTime(Bcd(frame[5]) * 100 + Bcd(frame[4]), Bcd(frame[6]) + 1, Bcd(frame[7]), hour, Bcd(frame[11]), Bcd(frame[12]));
                    Print("gartenex write 02: clock " + Clock.ToString("yyyy-MM-dd HH:mm:ss") + ", zone " + frame[9] + ", display " + (frame[14] == 0 ? "12h" : "24h"));
                    return Ack;
                case 0x16:
                    Period = frame[4];
                    Print("gartenex write 16: period code " + Period);
                    return Ack;
                case 0x0A:
                    Display = frame[4] + " " + frame[5];
                    Print("gartenex write 0A: display " + Display);
                    return Ack;
                default:
                    return null;
            }
        }

        byte[] Modbus(byte[] request)
        {
            if (CrcModbus(request, 8) != 0 || request[1] != 0x03)
                return null;
            int register = request[2] << 8 | request[3];
            byte[] data;
            switch (register)
            {
                case 0x0000:
                    data = reference;
                    Print("modbus 0000: reference " + Description.Reference);
                    break;
                case 0x0010:
                    data = new byte[] { 0, (byte)Description.Wear };
                    Print("modbus 0010: wear " + Description.Wear);
                    break;
                case 0x0020:
                    data = new byte[16];
                    Encoding.ASCII.GetBytes(Name).Take(16).ToArray().CopyTo(data, 0);
                    Print("modbus 0020: name " + Name);
                    break;
                case 0x0030:
                case 0x0040:
                    int nb = request[5];
                    data = Enumerable.Range(0, nb).SelectMany(i => new[] { (byte)(Instant(i) >> 8), (byte)Instant(i) }).ToArray();
                    Print("modbus " + register.ToString("X4") + ": " + nb + " instant values");
                    break;
                default:
                    return null;
            }
            byte[] reply = new byte[] { 0x01, 0x03, (byte)data.Length }.Concat(data).Concat(new byte[2]).ToArray();
            int crc = CrcModbus(reply, reply.Length - 2);
            reply[reply.Length - 2] = (byte)crc;
            reply[reply.Length - 1] = (byte)(crc >> 8);
            return reply;
        }

        public override void Dispose()
        {
            File.Delete(path);
            master.Dispose();
            close(slave);
        }
    }
}
