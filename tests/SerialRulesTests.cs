using System;
using System.Linq;
using System.Text;
using Xunit;

namespace Cairsoft.Tests
{
    public class SerialRulesTests
    {
        static readonly byte[] Reference = Encoding.ASCII.GetBytes("CNB").Concat(new byte[] { 1, 2, 0x0A, 0x0B, 0x0C }).ToArray();

        /// <summary>
        /// A 32-byte 0x1D reply: FF 02 L 22, the reference at 10, the code at 18, the wear at 27,
        /// the CRC, then 03.
        /// </summary>
        static byte[] ReferenceReply(byte wear)
        {
            byte[] frame = new byte[32];
            new byte[] { 0xFF, 0x02, 29, 0x22 }.CopyTo(frame, 0);
            Reference.CopyTo(frame, 10);
            frame[18] = 0x1D;
            frame[27] = wear;
            int crc = GartenexUart.CalculCrc(frame, 2, 27);
            frame[29] = (byte)crc;
            frame[30] = (byte)(crc >> 8);
            frame[31] = 0x03;
            return frame;
        }

        static void Receive(byte[] bytes)
        {
            GartenexUart.etat = -1;
            foreach (byte b in bytes)
                GartenexUart.RecepData(b);
        }

        static void Reset()
        {
            GartenexUart.sRefM = "";
            InfosCapteur.ParaName[Program.SensorIndex, 0] = null;
            InfosCapteur.ParaUnit[Program.SensorIndex, 0] = null;
            InfosCapteur.Viellissement[Program.SensorIndex] = 0;
        }

        [Fact]
        public void FramesBuiltByGartenexCheckToCrc0()
        {
            byte[] frame = GartenexUart.TrameRef;
            Assert.Equal(0, GartenexUart.CalculCrc(frame, 2, frame[2]));
        }

        [Fact]
        public void ReferenceReplyAmongStrayBytesIsDecoded()
        {
            Reset();
            Receive(new byte[] { 0x02, 0xFF, 0x13, 0x00 }.Concat(ReferenceReply(192)).ToArray());
            Assert.Equal("CNB01020A0B0C", GartenexUart.sRefM);
            Assert.Equal("NO2", InfosCapteur.ParaName[Program.SensorIndex, 0]);
            Assert.Equal("ppb", InfosCapteur.ParaUnit[Program.SensorIndex, 0]);
            Assert.Equal(50, InfosCapteur.Viellissement[Program.SensorIndex]);
        }

        [Fact]
        public void ReplyNotEndingIn03IsDropped()
        {
            Reset();
            byte[] frame = ReferenceReply(192);
            frame[31] = 0x04;
            Receive(frame);
            Assert.Equal("", GartenexUart.sRefM);
        }

        [Fact]
        public void ReplyWithABadCrcIsIgnored()
        {
            Reset();
            byte[] frame = ReferenceReply(192);
            frame[29] ^= 1;
            GartenexUart.DecodeTrame(frame);
            Assert.Equal("", GartenexUart.sRefM);
            Assert.Null(InfosCapteur.ParaName[Program.SensorIndex, 0]);
        }

        [Fact]
        public void CoefPPBOfATwoByteReference()
        {
            byte[] reference = Encoding.ASCII.GetBytes("CHV").Concat(new byte[9]).ToArray();
            GartenexUart.sRefM = "CCHV0102030405";
            GartenexUart.Is2Octect = true;
            InfosCapteur.CoefPPB = 1;
            GartenexUart.CairsensDetail(reference);
            Assert.Equal(10, InfosCapteur.CoefPPB);
            // A reference whose byte 11 is 'A' is read on one byte: no coefficient.
            reference[11] = 65;
            InfosCapteur.CoefPPB = 1;
            GartenexUart.CairsensDetail(reference);
            Assert.Equal(1, InfosCapteur.CoefPPB);
        }

        [Fact]
        public void ClockFrameOfAKnownDate()
        {
            using (Bench bench = new Bench("gartenex-gas"))
            {
                InfosCapteur.NomPort[Program.SensorIndex] = bench.Device;
                bench.Here();
                new ConnectionData().EcritDateTime(new DateTime(2024, 3, 5, 15, 7, 0), edtZone.Europe, edtDrapeau.PM, edtFlag2412.Aff24);
                Assert.Contains("DDP Send FF-02-0C-02-24-20-02-05-02-01-03-07-00-01-01-03", bench.File("log.txt"));
                Assert.Equal(new DateTime(2024, 3, 5, 15, 7, 0), bench.Sensor.Clock);
            }
        }

        /// <summary>
        /// A MODBUS reply to the name request: 01 03 10, 16 bytes, the CRC low byte first.
        /// </summary>
        static byte[] NameReply(string name)
        {
            byte[] reply = new byte[] { 1, 3, 16 }.Concat(Encoding.ASCII.GetBytes(name.PadRight(16, '\0'))).Concat(new byte[2]).ToArray();
            int crc = ModbusUart.CalculCrc(reply, 0, 19);
            reply[19] = (byte)crc;
            reply[20] = (byte)(crc >> 8);
            return reply;
        }

        [Fact]
        public void ModbusReplyArrivingByteByByteIsDecodedOnce()
        {
            GartenexUart.sendconfig = 1;
            GartenexUart.NmbRX = 0;
            GartenexUart.sRef = "";
            InfosCapteur.Nom[Program.SensorIndex] = null;
            byte[] reply = NameReply("Garden");
            foreach (byte b in reply.Take(reply.Length - 1))
                GartenexUart.RecepDataMODBUS(b);
            Assert.Null(InfosCapteur.Nom[Program.SensorIndex]);
            GartenexUart.RecepDataMODBUS(reply.Last());
            Assert.Equal("Garden", InfosCapteur.Nom[Program.SensorIndex]);
            Assert.Equal("Done", GartenexUart.sRef);
            Assert.Equal(0, GartenexUart.NmbRX);
        }

        [Fact]
        public void ModbusReplyWithABadCrcChangesNothing()
        {
            GartenexUart.sendconfig = 1;
            GartenexUart.NmbRX = 0;
            GartenexUart.sRef = "";
            InfosCapteur.Nom[Program.SensorIndex] = "Park";
            byte[] reply = NameReply("Garden");
            reply[20] ^= 1;
            foreach (byte b in reply)
                GartenexUart.RecepDataMODBUS(b);
            Assert.Equal("Park", InfosCapteur.Nom[Program.SensorIndex]);
            Assert.Equal("", GartenexUart.sRef);
        }
    }
}
