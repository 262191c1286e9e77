using System;

namespace Esa.Mod5
{
    /// <summary>
    /// Byte order of the numbers a sensor sends and takes, given by its command 0 reply.
    /// </summary>
    public enum EndianType
    {
        LittleEndian,
        BigEndian
    }

    static class ConvertFromBin
    {
        /// <summary>
        /// Copies lg bytes from pos, put in the order of this machine.
        /// </summary>
        static byte[] Ordre(byte[] data, int pos, int lg, EndianType endian)
        {
            byte[] b = new byte[lg];
            Array.Copy(data, pos, b, 0, lg);
            if ((endian == EndianType.BigEndian) == BitConverter.IsLittleEndian)
                Array.Reverse(b);
            return b;
        }

        public static UInt16 ToUInt16(byte[] data, int pos, EndianType endian)
        {
            return BitConverter.ToUInt16(Ordre(data, pos, 2, endian), 0);
        }

        public static UInt32 ToUInt32(byte[] data, int pos, EndianType endian)
        {
            return BitConverter.ToUInt32(Ordre(data, pos, 4, endian), 0);
        }

        public static float ToFloat(byte[] data, int pos, EndianType endian)
        {
            return BitConverter.ToSingle(Ordre(data, pos, 4, endian), 0);
        }

        /// <summary>
        /// Seven bytes: the year as a UInt16, then month, day, hour, minute and second.
        /// </summary>
        public static DateTime ToDateMem(byte[] data, int pos, EndianType endian)
        {
            return new DateTime(ToUInt16(data, pos, endian), data[pos + 2], data[pos + 3], data[pos + 4], data[pos + 5], data[pos + 6]);
        }
    }

    static class ConvertToBin
    {
        public static byte[] FromUInt16(UInt16 value, EndianType endian)
        {
            byte[] b = BitConverter.GetBytes(value);
            if ((endian == EndianType.BigEndian) == BitConverter.IsLittleEndian)
                Array.Reverse(b);
            return b;
        }
    }
}
