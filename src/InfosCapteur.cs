/*
 * Shared static state for the sensor link code and Program: per-sensor arrays sized NbCapteurs and
 * indexed by Program.SensorIndex, plus per-channel tables indexed [sensor, channel].
 * ModbusUart.DecodeTrame writes into these fields and Program.Read prints them once a download has
 * ended. Nothing here locks, so writer and reader must not run at the same time.
 */
using System;
using System.Collections.Generic;

namespace Cairsoft
{
    /// <summary>
    /// What the program knows of each sensor, indexed by Program.SensorIndex, and the
    /// measurements of the current download.
    /// </summary>
    static class InfosCapteur
    {
        /// <summary>
        /// Size of the first dimension of every per-sensor array; NbVoies is the channel dimension
        /// that Program.Read walks with GetLength(1).
        /// </summary>
        public const int NbCapteurs = 4;
        public const int NbVoies = 16;

        /// <summary>
        /// One timestamp with its values keyed by channel number.
        /// </summary>
        public class Mesure
        {
            public DateTime dt;
            public Dictionary<int, double> values = new Dictionary<int, double>();
        }

        /// <summary>
        /// Holds at most one Mesure per distinct date, because ChargeInfoCapteur reuses a matching
        /// entry.
        /// </summary>
        public static List<Mesure> Mesures = new List<Mesure>();
        public static Dictionary<int, string> ListNom = new Dictionary<int, string>();
        public static Dictionary<int, string> ListNomUART = new Dictionary<int, string>();
        public static Dictionary<int, string> ListUnit = new Dictionary<int, string>();

        public static string[] NomPort = new string[NbCapteurs];
        public static bool[] UART_Gartenex = new bool[NbCapteurs];
        public static eProtocol[] Protocol = new eProtocol[NbCapteurs];
        public static string[] Product = new string[NbCapteurs];
        public static string[] RefDevice = new string[NbCapteurs];
        public static string[] Nom = new string[NbCapteurs];
        public static string[] Version = new string[NbCapteurs];
        public static string[] TypeGaz = new string[NbCapteurs];
        /// <summary>
        /// Program.Read treats 0 as an unknown period and prints nothing for it.
        /// </summary>
        public static int[] ModeC = new int[NbCapteurs];
        public static bool[] Afficheur = new bool[NbCapteurs];
        public static bool[] SaisieNom = new bool[NbCapteurs];
        public static bool[] InfoUtilisation = new bool[NbCapteurs];
        public static int[] Viellissement = new int[NbCapteurs];
        public static int[] SenLife = new int[NbCapteurs];
        public static int[] cptCurrentSensorLife = new int[NbCapteurs];
        public static int[] cptMaxSensorLife = new int[NbCapteurs];
        /// <summary>
        /// Program.Read prints this as the clock for serial links, and skips it while it still
        /// holds DateTime.MinValue.
        /// </summary>
        public static DateTime[] ReadTime = new DateTime[NbCapteurs];

        public static int[] ParaCount = new int[NbCapteurs];
        public static string[,] ParaName = new string[NbCapteurs, NbVoies];
        public static string[,] ParaUnit = new string[NbCapteurs, NbVoies];
        /// <summary>
        /// A null entry means the channel was never read; ModbusUart stores one single-value array
        /// per register.
        /// </summary>
        public static double[,][] DataValue1 = new double[NbCapteurs, NbVoies][];
        /// <summary>
        /// When present, it runs parallel to DataValue1; Program.Read takes the value at the latest
        /// date as the last one.
        /// </summary>
        public static DateTime[,][] TimeStamp = new DateTime[NbCapteurs, NbVoies][];
        public static string[] DataValue = new string[NbCapteurs];
        public static int[] TotalValue = new int[NbCapteurs];

        public static eAfficheParam1 AfficheParam1;
        public static eAfficheParam2 AfficheParam2;
        public static int CoefPPB = 1;
        public static double GammeMesure;
        public static DateTime DtSensor;
        public static DateTime RecupData;
        public static string DownloadDate;
        public static Esa.Mod5.EndianType EndianType = Esa.Mod5.EndianType.LittleEndian;

        /// <summary>
        /// Puts the value of channel cmp into the Mesure of date dt, adding that Mesure when there
        /// is none yet.
        /// </summary>
        public static void ChargeInfoCapteur(DateTime dt, double value, int cmp)
        {
            // Find scans the whole list and needs exact DateTime equality, so dates that differ by
            // a single tick make separate Mesures.
            Mesure mesure = Mesures.Find(m => m.dt == dt);
            if (mesure == null)
            {
                mesure = new Mesure();
                mesure.dt = dt;
                Mesures.Add(mesure);
            }
            // The indexer overwrites instead of throwing: calls (t, 3.2, 0) then (t, 4.1, 0) leave
            // one Mesure with values[0] = 4.1.
            mesure.values[cmp] = value;
        }
    }
}
