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
        /// A reply of this length: FF 02 L 22, the code at 18, what fill writes, the CRC, then 03.
        /// </summary>
        static byte[] Reply(int length, byte code, Action<byte[]> fill)
        {
            byte[] frame = new byte[length];
            new byte[] { 0xFF, 0x02, (byte)(length - 3), 0x22 }.CopyTo(frame, 0);
            frame[18] = code;
            fill(frame);
            int crc = GartenexUart.CalculCrc(frame, 2, length - 5);
            frame[length - 3] = (byte)crc;
            frame[length - 2] = (byte)(crc >> 8);
            frame[length - 1] = 0x03;
            return frame;
        }

        /// <summary>
        /// A 32-byte 0x1D reply: the reference at 10, the wear at 27.
        /// </summary>
        static byte[] ReferenceReply(byte wear, byte[] reference = null)
        {
            return Reply(32, 0x1D, frame => { (reference ?? Reference).CopyTo(frame, 10); frame[27] = wear; });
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
            byte[] reference = Encoding.ASCII.GetBytes("CHV").Concat(new byte[] { 1, 2, 3, 4, 0x0A }).ToArray();
            GartenexUart.DecodeTrame(ReferenceReply(192, reference));
            Assert.Equal("CHV010203040A", GartenexUart.sRefM);
            Assert.Equal(10, InfosCapteur.CoefPPB);
            // A reference whose character 11 is 'A' is read on one byte: no coefficient.
            reference[7] = 0xA5;
            GartenexUart.DecodeTrame(ReferenceReply(192, reference));
            Assert.Equal(1, InfosCapteur.CoefPPB);
        }

        [Fact]
        public void DustFrameOfTwoByteValuesIsDecoded()
        {
            GartenexUart.sRef = "";
            GartenexUart.DecodeTrame(Reply(55, 0x0D, frame => frame[19] = 1));
            Assert.Equal("Done", GartenexUart.sRef);
        }

        [Fact]
        public void PeriodIsSentAfterTheDataLogFrame()
        {
            using (Bench bench = new Bench("gartenex-dust"))
            {
                InfosCapteur.UART_Gartenex[Program.SensorIndex] = true;
                bench.Here();
                GartenexUart.ReadModeUART(1);
                GartenexUart.ReadModeUART(8);
                Assert.Contains("gartenex 48", bench.Log);
            }
        }

        [Fact]
        public void ClockFrameOfAKnownDate()
        {
            using (Bench bench = new Bench("gartenex-gas"))
            {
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
        public void ModbusReplyAfterOneCutShortIsRead()
        {
            using (Bench bench = new Bench("modbus-gas"))
            {
                InfosCapteur.UART_Gartenex[Program.SensorIndex] = false;
                bench.Here();
                GartenexUart.sRefM = "";
                foreach (byte b in NameReply("Garden").Take(5))
                    GartenexUart.RecepDataMODBUS(b);
                GartenexUart.ReadModeMODBUS(0);
                Assert.Equal("CCB0A0B0C0D0E", GartenexUart.sRefM);
            }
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
