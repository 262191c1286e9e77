using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace Esa.Mod5
{
    // Each reply is read from the report without its report byte, so data[0] is the code.

    class RepCommand0
    {
        public EndianType EndianType;
        public string Soft;
        public int PeriodeArchive;
        public DateTime Dt;
        public string Serial;
        public string SerialDecode;

        /// <summary>
        /// Byte 1 gives the byte order (1 for big endian) that this reply and every later
        /// command and reply use, so it is read before anything else.
        /// </summary>
        public RepCommand0(byte[] data)
        {
            EndianType = data[1] == 1 ? EndianType.BigEndian : EndianType.LittleEndian;
            Soft = data[2] + "." + data[3];
            PeriodeArchive = ConvertFromBin.ToUInt16(data, 4, EndianType);
            Dt = ConvertFromBin.ToDateMem(data, 6, EndianType);
            byte[] serial = data.Skip(13).Take(8).TakeWhile(b => b != 0).ToArray();
            Serial = Encoding.ASCII.GetString(serial);
            SerialDecode = Convert.ToHexString(serial);
        }
    }

    class RepCommand2
    {
        public byte CurrentCmp;
        public byte LastCmp;
        public float[] Range = new float[1];
        public string Nom;
        public string Unit;

        List<byte> texte = new List<byte>();

        /// <summary>
        /// The first report gives the channel, the last channel and the measuring range. The
        /// name and unit follow in the next reports, as "name\0unit\0".
        /// </summary>
        public RepCommand2(byte[] data, EndianType endian)
        {
            CurrentCmp = data[1];
            LastCmp = data[2];
            Range[0] = ConvertFromBin.ToFloat(data, 3, endian);
        }

        /// <summary>
        /// Adds a following report; true once the name and the unit are complete.
        /// </summary>
        public bool AddFrame(byte[] data, EndianType endian)
        {
            texte.AddRange(data);
            string[] champs = Encoding.ASCII.GetString(texte.ToArray()).Split('\0');
            if (champs.Length < 3)
                return false;
            Nom = champs[0];
            Unit = champs[1];
            return true;
        }
    }

    class RepCommand3
    {
        public int CurrentCmp;
        public DateTime Dt;
        public int PeriodeArchive;
        public int Nb;
        public float[] Values;

        /// <summary>
        /// Channel, date of the first record, period in minutes, record count, then the values.
        /// </summary>
        public RepCommand3(byte[] data, EndianType endian)
        {
            CurrentCmp = data[1];
            Nb = data[11];
            Values = new float[Nb];
            if (Nb == 0)
                return;
            Dt = ConvertFromBin.ToDateMem(data, 2, endian);
            PeriodeArchive = ConvertFromBin.ToUInt16(data, 9, endian);
            for (int i = 0; i < Nb; i++)
                Values[i] = ConvertFromBin.ToFloat(data, 12 + 4 * i, endian);
        }
    }

    class RepCommand10
    {
        public int Periode;
        public DateTime End;
        public int nbRecords;

        public RepCommand10(byte[] data, EndianType endian)
        {
            Periode = ConvertFromBin.ToUInt16(data, 1, endian);
            End = ConvertFromBin.ToDateMem(data, 3, endian);
            nbRecords = (int)ConvertFromBin.ToUInt32(data, 10, endian);
        }
    }

    class RepCommand12
    {
        public string Identify;

        public RepCommand12(byte[] data)
        {
            Identify = Encoding.ASCII.GetString(data.Skip(1).TakeWhile(b => b != 0).ToArray());
        }
    }
}
