using System;
using System.Linq;
using System.Text;

namespace Cairsoft
{
    /// <summary>
    /// MODBUS RTU over the serial line: slave 1, function 3 (read holding registers), CRC-16/MODBUS
    /// low byte first. A reply is 01 03 N, N data bytes, then the CRC.
    /// </summary>
    static class ModbusUart
    {
        const byte Esclave = 0x01;
        const byte LectureRegistres = 0x03;

        /// <summary>
        /// Reference: 4 registers from 0x0000, the 8 bytes of the GARTENEX reference.
        /// </summary>
        public static byte[] TrameRef
        {
            get { return Requete(0x0000, 4); }
        }

        /// <summary>
        /// Name: 8 registers from 0x0020, 16 ASCII bytes padded with 0.
        /// </summary>
        public static byte[] TrameName
        {
            get { return Requete(0x0020, 8); }
        }

        /// <summary>
        /// Instant value: 1 register at 0x0030.
        /// </summary>
        public static byte[] InstData
        {
            get { return Requete(0x0030, 1); }
        }

        /// <summary>
        /// Instant values of a dust sensor: 5 registers from 0x0040 (PM 10, PM 2.5, PM 1, TC, HR).
        /// </summary>
        public static byte[] InstDataSPM
        {
            get { return Requete(0x0040, 5); }
        }

        /// <summary>
        /// Wear: 1 register at 0x0010, the wear byte in its low byte.
        /// </summary>
        public static byte[] TrameLife
        {
            get { return Requete(0x0010, 1); }
        }

        static byte[] Requete(int registre, int nombre)
        {
            byte[] trame = new byte[] { Esclave, LectureRegistres, (byte)(registre >> 8), (byte)registre, (byte)(nombre >> 8), (byte)nombre, 0, 0 };
            int crc = CalculCrc(trame, 0, 6);
            trame[6] = (byte)crc;
            trame[7] = (byte)(crc >> 8);
            return trame;
        }

        /// <summary>
        /// CRC-16/MODBUS: reflected polynomial 0xA001, starting at 0xFFFF. Over a frame and its
        /// CRC, low byte first, it gives 0.
        /// </summary>
        public static int CalculCrc(byte[] data, int start, int lg)
        {
            int crc = 0xFFFF;
            for (int i = start; i < start + lg; i++)
            {
                crc ^= data[i];
                for (int j = 0; j < 8; j++)
                    crc = (crc & 1) != 0 ? (crc >> 1) ^ 0xA001 : crc >> 1;
            }
            return crc;
        }

        public static byte[] CopyRange(byte[] data, int start, int lg)
        {
            byte[] copie = new byte[lg];
            Array.Copy(data, start, copie, 0, lg);
            return copie;
        }

        /// <summary>
        /// Takes the bytes received so far. Once they form a whole reply, the next reply starts at
        /// 0; when its CRC checks, what it carries is stored for the request that
        /// GartenexUart.sendconfig names, where the GARTENEX replies put it, and sRef is "Done".
        /// </summary>
        public static void DecodeTrame(byte[] trame)
        {
            if (trame.Length < 3 || trame.Length < 5 + trame[2])
                return;
            GartenexUart.NmbRX = 0;
            if (trame[0] != Esclave || trame[1] != LectureRegistres || CalculCrc(trame, 0, trame.Length) != 0)
                return;
            BaseHIDCOM.WriteToFileDDP("Read", trame);
            int index = Program.SensorIndex;
            byte[] donnees = CopyRange(trame, 3, trame[2]);
            switch (GartenexUart.sendconfig)
            {
                case 0:
                    Array.Copy(donnees, GartenexUart.Reference, 8);
                    GartenexUart.sRefM = Encoding.ASCII.GetString(donnees, 0, 3) + Convert.ToHexString(donnees, 3, 5);
                    GartenexUart.CairsensDetail(GartenexUart.Reference);
                    break;
                case 1:
                    InfosCapteur.Nom[index] = Encoding.ASCII.GetString(donnees.TakeWhile(b => b != 0).ToArray());
                    break;
                case 4:
                    // The same reading of the wear byte as the 0x1D reply's.
                    byte usure = donnees[1];
                    if (usure >= 128)
                    {
                        int d = Convert.ToInt32((usure - 128) / 127.0 * 100);
                        InfosCapteur.SenLife[index] = 100 - d;
                        InfosCapteur.Viellissement[index] = d;
                        InfosCapteur.cptMaxSensorLife[index] = d;
                        InfosCapteur.cptCurrentSensorLife[index] = d;
                    }
                    InfosCapteur.InfoUtilisation[index] = true;
                    break;
                default:
                    // Instant values, one register each, most significant byte first.
                    for (int i = 0; i < donnees.Length / 2; i++)
                        InfosCapteur.DataValue1[index, i] = new double[] { donnees[2 * i] * 256 + donnees[2 * i + 1] };
                    InfosCapteur.TotalValue[index] = 1;
                    break;
            }
            GartenexUart.sRef = "Done";
        }
    }
}
