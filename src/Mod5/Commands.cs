using System;
using System.Text;

namespace Esa.Mod5
{
    // A command's first byte is its code, and the reply of a command that gets one starts with
    // the same code. Numbers go in the byte order given by the command 0 reply.

    enum Cmd4Mode : byte
    {
        Stop = 0
    }

    enum ActionsTable : byte
    {
        SetArchivePeriod = 1,
        DeleteArchivesData = 2
    }

    /// <summary>
    /// Identity: serial, soft version, archive period, byte order and clock.
    /// </summary>
    class Command0
    {
        public byte[] BuildCmd()
        {
            return new byte[] { 0 };
        }
    }

    /// <summary>
    /// Sets the clock. No reply.
    /// </summary>
    class Command1
    {
        public DateTime Dt;

        public byte[] BuildCmd(EndianType endian)
        {
            byte[] an = ConvertToBin.FromUInt16((UInt16)Dt.Year, endian);
            return new byte[] { 1, an[0], an[1], (byte)Dt.Month, (byte)Dt.Day, (byte)Dt.Hour, (byte)Dt.Minute, (byte)Dt.Second };
        }
    }

    /// <summary>
    /// Describes the channels, each over several reports.
    /// </summary>
    class Command2
    {
        public byte[] BuildCmd()
        {
            return new byte[] { 2 };
        }
    }

    /// <summary>
    /// Streams the archive, one report per chunk of records of one channel, then a report with
    /// no record.
    /// </summary>
    class Command3
    {
        public byte[] BuildCmd(EndianType endian)
        {
            return new byte[] { 3 };
        }
    }

    /// <summary>
    /// Sets the measuring mode. No reply.
    /// </summary>
    class Command4
    {
        public Cmd4Mode Mode;

        public byte[] BuildCmd()
        {
            return new byte[] { 4, (byte)Mode };
        }
    }

    /// <summary>
    /// An action on the archive with its two options. No reply.
    /// </summary>
    class Command6
    {
        public ActionsTable Action;
        public UInt16 Option1;
        public UInt16 Option2;

        public byte[] BuildCmd(EndianType endian)
        {
            byte[] o1 = ConvertToBin.FromUInt16(Option1, endian);
            byte[] o2 = ConvertToBin.FromUInt16(Option2, endian);
            return new byte[] { 6, (byte)Action, o1[0], o1[1], o2[0], o2[1] };
        }
    }

    /// <summary>
    /// Archive period, date of the last record and number of records.
    /// </summary>
    class Command10
    {
        public byte[] BuildCmd()
        {
            return new byte[] { 10 };
        }
    }

    /// <summary>
    /// Reads the name, or writes NewIdentity when Write is set. Both get the name back.
    /// </summary>
    class Command12
    {
        public bool Write;
        public string NewIdentity = "";

        public byte[] BuildCmd()
        {
            byte[] cmd = new byte[62];
            cmd[0] = 12;
            if (Write)
            {
                cmd[1] = 1;
                byte[] nom = Encoding.ASCII.GetBytes(NewIdentity);
                Array.Copy(nom, 0, cmd, 2, Math.Min(nom.Length, cmd.Length - 3));
            }
            return cmd;
        }
    }
}
