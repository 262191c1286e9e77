using System;
using System.Text;
using Esa.Mod5;
using Xunit;

namespace Cairsoft.Tests
{
    public class Mod5Tests
    {
        [Fact]
        public void ConversionsInBothByteOrders()
        {
            byte[] big = { 0x07, 0xEA, 3, 5, 15, 7, 9, 0x3F, 0xC0, 0x00, 0x00 };
            byte[] little = { 0xEA, 0x07, 3, 5, 15, 7, 9, 0x00, 0x00, 0xC0, 0x3F };
            DateTime expected = new DateTime(2026, 3, 5, 15, 7, 9);
            Assert.Equal(expected, ConvertFromBin.ToDateMem(big, 0, EndianType.BigEndian));
            Assert.Equal(expected, ConvertFromBin.ToDateMem(little, 0, EndianType.LittleEndian));
            Assert.Equal(1.5f, ConvertFromBin.ToFloat(big, 7, EndianType.BigEndian));
            Assert.Equal(1.5f, ConvertFromBin.ToFloat(little, 7, EndianType.LittleEndian));
            Assert.Equal(0x07EA0305u, ConvertFromBin.ToUInt32(big, 0, EndianType.BigEndian));
            Assert.Equal(0x050307EAu, ConvertFromBin.ToUInt32(little, 0, EndianType.LittleEndian));
            Assert.Equal(new byte[] { 0x07, 0xEA }, ConvertToBin.FromUInt16(2026, EndianType.BigEndian));
            Assert.Equal(new byte[] { 0xEA, 0x07 }, ConvertToBin.FromUInt16(2026, EndianType.LittleEndian));
        }

        [Fact]
        public void RepCommand0IsReadInTheByteOrderItGives()
        {
            byte[] reply = { 0, 1, 1, 4, 0, 15, 0x07, 0xEA, 3, 5, 15, 7, 0, (byte)'A', (byte)'B', 0, 0, 0, 0, 0, 0 };
            RepCommand0 rep = new RepCommand0(reply);
            Assert.Equal(EndianType.BigEndian, rep.EndianType);
            Assert.Equal(15, rep.PeriodeArchive);
            Assert.Equal(new DateTime(2026, 3, 5, 15, 7, 0), rep.Dt);
            Assert.Equal("AB", rep.Serial);
        }

        [Fact]
        public void RepCommand2IsAssembledFromSeveralReports()
        {
            RepCommand2 rep = new RepCommand2(new byte[] { 2, 1, 2, 0, 0, 0x7A, 0x44 }, EndianType.LittleEndian);
            Assert.False(rep.AddFrame(Encoding.ASCII.GetBytes("CO (p"), EndianType.LittleEndian));
            Assert.True(rep.AddFrame(Encoding.ASCII.GetBytes("pb)\0ppb\0"), EndianType.LittleEndian));
            Assert.Equal(1, rep.CurrentCmp);
            Assert.Equal(2, rep.LastCmp);
            Assert.Equal(1000f, rep.Range[0]);
            Assert.Equal("CO (ppb)", rep.Nom);
            Assert.Equal("ppb", rep.Unit);
        }
    }
}
