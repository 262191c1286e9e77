/*
 * Builds command frames for a sensor on a serial line, sends them and parses the replies byte by
 * byte into the shared InfosCapteur tables. A command property patches a static template through
 * GetTrame, which fills the reference slot and then the CRC from CalculCrc. ReadModeUART or
 * ReadModeMODBUS then sends the frame with SendTrame, which also resets the receive state, and
 * sleeps for TimeInterval while port_OnReceiveData feeds incoming bytes to RecepData or
 * RecepDataMODBUS. RecepData finds a frame header, collects the announced length and passes frames
 * that end in ETX to DecodeTrame, which checks the CRC and dispatches on the command byte at index
 * 18. Archived-data replies go through ChargeInfoCapteur, which logs each chunk and, after the
 * last channel, writes a CSV file and fills the per-column arrays. All state is static and shared
 * by the sending call and the serial event handler.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;

namespace Cairsoft
{
    /// <summary>
    /// Every member is static, so the templates, receive buffer, parser state and decoded reference
    /// are shared by the thread that sends and the thread that raises DataReceived.
    /// </summary>
    static class GartenexUart
    {
        #region Declaration donnée

        /// <summary>
        /// SYNC and STX open a frame and ETX closes it; the RSP_CMD_* values are matched against
        /// byte 18 (and byte 19 for the reference) of a received frame in DecodeTrame.
        /// </summary>
        public const byte SYNC = 0xFF;
        public const byte STX = 0x02;
        public const byte ETX = 0x03;
        public const byte ACK = 0x06;
        public const byte NACK = 0x15;
        public const byte RSP = 0x30;
        public const byte RSP_REP = 0x35;
        public const byte RSP_CMD_REF = 0x1D;
        public const byte RSP_CMD_UARTCONFIG = 0x57;
        public const byte RSP_CMD_INST = 0x13;
        public const byte RSP_CMD_SPM = 0x0D;
        public const string ser = "";

        /// <summary>
        /// DecodeTrame sets this to "" after a frame passes its CRC check and to "Done" once
        /// decoding finishes without an exception; ReadModeMODBUS clears it before sending so that
        /// the change can be observed.
        /// </summary>
        public static string sRef = "";
        /// <summary>
        /// A 13-character text form of Reference built by DecodeTrame: three characters from bytes
        /// 0..2, then two uppercase hex digits for each of bytes 3..7. CairsensDetail and TypeGaz
        /// read fixed positions in it.
        /// </summary>
        public static string sRefM = "";

        /// <summary>
        /// This is the last command index given to ReadModeUART or ReadModeMODBUS; DecodeTrame's
        /// 0x49 case reads it to decide what a reply means.
        /// </summary>
        public static int sendconfig = 0;
        public static bool ReadConfig = false;

        /// <summary>
        /// Milliseconds that ReadModeUART and ReadModeMODBUS wait after sending, while the event
        /// handler parses the reply, before the port is closed or disposed.
        /// </summary>
        public static int TimeInterval = 600;

        #region Buffer Data
        /// <summary>
        /// etat is at most 4 + 255 = 259, so a GARTENEX frame always fits in 1024 bytes.
        /// RecepDataMODBUS shares this buffer and NmbRX.
        /// </summary>
        public static byte[] trameRecept = new byte[1024];   // Buffer reception

        /// <summary>
        /// RecepData state: -1 means reset on the next byte (set by SendTrame), 0 means hunting for
        /// a header, and a positive value is the total number of bytes the current frame is
        /// expected to have.
        /// </summary>
        public static int etat = 0;
        /// <summary>
        /// Octect1..Octect4 form a sliding window over the last four bytes received while hunting;
        /// Octect4 is the newest.
        /// </summary>
        public static byte Octect1 = 0;
        public static byte Octect2 = 0;
        public static byte Octect3 = 0;
        public static byte Octect4 = 0;
        public static byte Octect5 = 0;
        /// <summary>
        /// Shared write index into trameRecept for both RecepData and RecepDataMODBUS. It is zeroed
        /// by a reset, by the end of a GARTENEX frame, and by ReadModeMODBUS before it sends.
        /// </summary>
        public static int NmbRX = 0;

        /// <summary>
        /// Holds two kinds of value: DecodeTrame's 0x55 case stores a column index 0..4 here, and
        /// ChargeInfoCapteur then overwrites it with byte offsets while it reads records.
        /// </summary>
        public static int pos = 0;
        /// <summary>
        /// Counts archived channels whose download has finished; it is incremented when
        /// DecodeTrame's 0x55 end condition is met.
        /// </summary>
        public static int measure = 0;

        public static int SelectedCnt = 0;

        public static double[] Values;
        /// <summary>
        /// True when a reading uses two bytes; it is set by DecodeTrame from the frame length and
        /// by CairsensDetail from the unit letter, and it selects the CoefPPB lookup.
        /// </summary>
        public static bool Is2Octect = false;
        /// <summary>
        /// Running count of archived records across chunks; it goes back to 0 when a channel's
        /// download ends.
        /// </summary>
        public static int val = 0;

        /// <summary>
        /// Records received so far for the current channel. Reaching 2880 ends that channel just as
        /// the 0xFF 0xFF marker in bytes 22..23 does.
        /// </summary>
        public static int NbRecords = 0;

        /// <summary>
        /// Record dates keyed by their index within the current chunk; each chunk overwrites keys
        /// from 0 upward.
        /// </summary>
        public static Dictionary<int, DateTime> Dates = new Dictionary<int, DateTime>(20);
        /// <summary>
        /// Set by the 0x03 reply, and by a 0x49 reply when sendconfig is 8; this file never clears
        /// it.
        /// </summary>
        public static bool IsReadArchiveFlag = false;
        /// <summary>
        /// Eight-byte sensor reference copied from REF or INST replies; it starts as all 0xFF, so a
        /// frame built with Referenceset true before any reply carries the same bytes as one
        /// without.
        /// </summary>
        public static byte[] Reference = new byte[8] { 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF };
        /// <summary>
        /// Seven bytes that GetTrame writes at offsets 19..25 when DIFFER[0] is 0x11; ReadModeUART
        /// case 1 fills them from the clock, and 0x55 replies overwrite [1] and [2].
        /// </summary>
        public static byte[] SetReference = new byte[7] { 0x07, 0x44, 0x01, 0x02, 0x06, 0x05, 0x03 };
        /// <summary>
        /// One-byte selector read by GetTrame; it stays at its last value between calls.
        /// </summary>
        public static byte[] DIFFER = new byte[1];
        #endregion

        #region Trame
        /// <summary>
        /// Every template follows one layout: SYNC, STX, a byte L at index 2, fixed header bytes, a
        /// reference slot at 10..17, the command at 18, any payload, two CRC bytes at L and L+1,
        /// and ETX at L+2, so the length is L+3 (0x13 = 19 gives 22).
        /// </summary>
        private static byte[] _TrameFW = new byte[22] { 0xFF, 0x02, 0x13, 0x30, 0x01, 0x02, 0x03, 0x04, 0x05, 0x06, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0x1E, 0xff, 0xff, 0x03 };
        private static byte[] _TrameRef = new byte[22] { 0xFF, 0x02, 0x13, 0x30, 0x01, 0x02, 0x03, 0x04, 0x05, 0x06, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0x1c, 0xd1, 0x61, 0x03 };

        private static byte[] _Trame10M = new byte[23] { 0xFF, 0x02, 0x14, 0x30, 0x01, 0x02, 0x03, 0x04, 0x05, 0x06, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0x0c, 0x07,0xdc,0xdc, 0x03 };
        private static byte[] _Trame10M_SPM22 = new byte[23] { 0xFF, 0x02, 0x14, 0x30, 0x01, 0x02, 0x03, 0x04, 0x05, 0x06, 0x44, 0x44, 0x50, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0x0c, 0x00 , 0x63, 0xa8, 0x03 };
        private static byte[] _Trame10M_SPM = new byte[23] { 0xFF, 0x02, 0x14, 0x30, 0x01, 0x02, 0x03, 0x04, 0x05, 0x06, 0x44, 0x44, 0x50, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0x0c, 0x00, 0x63, 0xa8, 0x03 };

        private static byte[] _TrameInst_SPM = new byte[22] { 0xFF, 0x02, 0x13, 0x30, 0x01, 0x02, 0x03, 0x04, 0x05, 0x06, 0x44, 0x44, 0x50, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0x12 , 0x1c, 0xBf,0x03 };
        /// <summary>
        /// The five stored-data templates are the same except at byte 19, which runs from 00 to 04.
        /// </summary>
        private static byte[] _TrameStoredPM10 = new byte[27] { 0xFF, 0x02, 0x18, 0x30, 0x01, 0x02, 0x03, 0x04, 0x05, 0x06, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0x54, 0x00, 0x00, 0x00, 0x00, 0x00, 0x63, 0xa8,0x03 };
        private static byte[] _TrameStoredPM25 = new byte[27] { 0xFF, 0x02, 0x18, 0x30, 0x01, 0x02, 0x03, 0x04, 0x05, 0x06, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0x54, 0x01, 0x00, 0x00, 0x00, 0x00, 0x63, 0xa8, 0x03 };
        private static byte[] _TrameStoredPM1 = new byte[27] { 0xFF, 0x02, 0x18, 0x30, 0x01, 0x02, 0x03, 0x04, 0x05, 0x06, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0x54, 0x02, 0x00, 0x00, 0x00, 0x00, 0x63, 0xa8, 0x03 };
        private static byte[] _TrameStoredTC = new byte[27] { 0xFF, 0x02, 0x18, 0x30, 0x01, 0x02, 0x03, 0x04, 0x05, 0x06, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0x54, 0x03, 0x00, 0x00, 0x00, 0x00, 0x63, 0xa8, 0x03 };
        private static byte[] _TrameStoredHR = new byte[27] { 0xFF, 0x02, 0x18, 0x30, 0x01, 0x02, 0x03, 0x04, 0x05, 0x06, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0x54, 0x04, 0x00, 0x00, 0x00, 0x00, 0x63, 0xa8, 0x03 };
        private static byte[] _Trame96M = new byte[23] { 0xFF, 0x02, 0x14, 0x30, 0x01, 0x02, 0x03, 0x04, 0x05, 0x06, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0x0c, 0x00,0x63, 0xa8, 0x03 };
        private static byte[] _TrameInst = new byte[22] { 0xFF, 0x02, 0x13, 0x30, 0x01, 0x02, 0x03, 0x04, 0x05, 0x06, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0x12, 0x00, 0x00, 0x03 };
        private static byte[] _TrameName = new byte[22] { 0xFF, 0x02, 0x13, 0x30, 0x01, 0x02, 0x03, 0x04, 0x05, 0x06, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0x10,0xBD,0xAB, 0x03 };
        private static byte[] _TrameGetDataLog = new byte[22] { 0xFF, 0x02, 0x13, 0x30, 0x01, 0x02, 0x03, 0x04, 0x05, 0x06, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0x04, 0xF5, 0x27, 0x03 };
        /// <summary>
        /// L is 0x1A = 26, so the CRC goes at 26..27 and ETX at 28; bytes 19..25 are the slot that
        /// GetTrame fills from SetReference when DIFFER[0] is 0x11.
        /// </summary>
        private static byte[] _TrameSetDataLog = new byte[29] { 0xFF, 0x02, 0x1A, 0x30, 0x01, 0x02, 0x03, 0x04, 0x05, 0x06, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0x02,0x07,0x44,0x01,0x02,0x06,0x05,0x03, 0x00, 0x00, 0x03 };
        private static byte[] _ModeUSB = new byte[22] { 0xFF, 0x02, 0x13, 0x30, 0x01, 0x02, 0x03, 0x04, 0x05, 0x06, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0x40, 0x38, 0xF9, 0x03 };
        private static byte[] _ReadArchivePeriod = new byte[23] { 0xFF, 0x02, 0x14, 0x30, 0x01, 0x02, 0x03, 0x04, 0x05, 0x06, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0x48, 0x00, 0x38, 0xF9, 0x03 };
        private static byte[] _SetArchivePeriod = new byte[23] { 0xFF, 0x02, 0x14, 0x30, 0x01, 0x02, 0x03, 0x04, 0x05, 0x06, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0x48, 0x01, 0x38, 0xF9, 0x03 };
        private static byte[] _ReadDateTime = new byte[22] { 0xFF, 0x02, 0x13, 0x30, 0x01, 0x02, 0x03, 0x04, 0x05, 0x06, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0x04, 0x38, 0xF9, 0x03 };
        private static byte[] _EraseAllData = new byte[23] { 0xFF, 0x02, 0x14, 0x30, 0x01, 0x02, 0x03, 0x04, 0x05, 0x06, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0x48, 0xFA, 0xF9, 0xF9, 0x03 };

        private static byte[] _TrameVERSION = new byte[22] { 0xFF, 0x02, 0x13, 0x30, 0x01, 0x02, 0x03, 0x04, 0x05, 0x06, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0x1e, 0x00, 0x00, 0x03 };
        private static byte[] _TrameHYGRO = new byte[22] { 0xFF, 0x02, 0x13, 0x30, 0x01, 0x02, 0x03, 0x04, 0x05, 0x06, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0x44, 0x00, 0x00, 0x03 };

        private static byte[] _TramePer1M = new byte[23] { 0xFF, 0x02, 0x14, 0x30, 0x01, 0x02, 0x03, 0x04, 0x05, 0x06, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0x48,0x01, 0x00, 0x00, 0x03 };
        private static byte[] _TramePer15M = new byte[23] { 0xFF, 0x02, 0x14, 0x30, 0x01, 0x02, 0x03, 0x04, 0x05, 0x06, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0x48,0x0F, 0x00, 0x00, 0x03 };

        /// <summary>
        /// ConfigUart1..4 and ReadConfigUart overwrite bytes 19..21 of this one shared array before
        /// building it, so the bytes a caller sends come from the last property read.
        /// </summary>
        private static byte[] _ConfigUart = new byte[25] { 0xFF, 0X02, 0X16, 0X30, 0X01, 0X02, 0X03, 0X04, 0X05, 0X06, 0XFF, 0XFF, 0XFF, 0XFF, 0XFF, 0XFF, 0XFF, 0XFF, 0X56, 0X00, 0X00,0XFF, 0X00, 0X00, 0X03 };
        #endregion
        #endregion

        #region Trame Envoie
        /// <summary>
        /// Patches the template in place and returns the same array instance. The bytes a caller
        /// holds therefore change the next time any property builds that template, including its
        /// CRC bytes.
        /// </summary>
        static private byte[] GetTrame(byte[] Data, bool Referenceset)
        {
            #region Ref
            // When true, the bytes written depend on DIFFER[0]; when false, the reference slot is
            // reset to 0xFF.
            if (Referenceset==true)
            {
                // DIFFER stays at whatever was last set. ReadModeUART case 1 sets 0x11 for its
                // frame alone; while it is 0x11, a frame built with Referenceset true takes
                // SetReference at bytes 19..25 instead of Reference at 10..17.
                if(DIFFER[0]==0X11)
                {
                    #region Cmd usb dce 07 44 01 02 06 05 03 23 B0 03
                    Data[19] = SetReference[0];
                    Data[20] = SetReference[1];
                    Data[21] = SetReference[2];
                    Data[22] = SetReference[3];
                    Data[23] = SetReference[4];
                    Data[24] = SetReference[5];
                    Data[25] = SetReference[6];
                    #endregion
                }
                else if(DIFFER[0]==0X12)
                {
                    #region Cmd usb FF 03 46 1F 03 03 37 73 36 53
                    Data[19] = SetReference[0];
                    #endregion
                }
                else if (DIFFER[0] == 0X13)
                {
                    #region Cmd usb FF 01 00 00 00 1D 03 3F C9 50
                    Data[19] = SetReference[0];
                    Data[20] = SetReference[1];
                    Data[21] = SetReference[2];
                    #endregion
                }
                else
                {
                    #region Cmd usb
                    // Default case: the reference last decoded by DecodeTrame addresses the frame.
                    Data[10] = Reference[0];
                    Data[11] = Reference[1];
                    Data[12] = Reference[2];
                    Data[13] = Reference[3];
                    Data[14] = Reference[4];
                    Data[15] = Reference[5];
                    Data[16] = Reference[6];
                    Data[17] = Reference[7];
                    #endregion
                }
            }
            else
            {
                #region Ref non
                // Restoring 0xFF here keeps a reference written by an earlier Referenceset-true
                // call on this same template from persisting.
                Data[10] = 0xFF;
                Data[11] = 0xFF;
                Data[12] = 0xFF;
                Data[13] = 0xFF;
                Data[14] = 0xFF;
                Data[15] = 0xFF;
                Data[16] = 0xFF;
                Data[17] = 0xFF;
                #endregion
            }
            #endregion

            // The CRC position comes from byte 2: for a 22-byte template Data[2] is 19, so the CRC
            // occupies bytes 19 and 20 and ETX stays at 21.
            Data[Data[2]] = 0x00; //Clear crc
            Data[Data[2] + 1] = 0x00; //Clear crc

            // The CRC runs from index 2 for Data[2]-2 bytes, so it covers bytes 2..Data[2]-1; for
            // Data[2] = 19 that is bytes 2..18, 17 bytes.
            int crc = CalculCrc(Data, 2, Data[2] - 2); //crc without the 2 footer octects
            // The low byte comes first. Because of that order, running CalculCrc over the covered
            // bytes plus these two gives 0, which is the test DecodeTrame applies.
            Data[Data[2]] = System.Convert.ToByte(crc & 0xFF); //low crc
            Data[Data[2] + 1] = System.Convert.ToByte((crc >> 8) & 0xFF); //high crc
            return Data;
        }

        /// <summary>
        /// Commande 10M+SPM
        /// </summary>
        public static Byte[] TramePer10MSPM22
        {
            get
            {
                return GetTrame(_Trame10M_SPM, false);
            }
        }
        /// <summary>
        /// Commande Date et heure
        /// </summary>
        public static byte[] ReadDateTime
        {
            get
            {
                return GetTrame(_ReadDateTime, false);
            }
        }
        /// <summary>
        /// Commande Lire période enregistrement
        /// </summary>
        public static byte[] ReadArchivePeriod
        {
            get
            {
                return GetTrame(_ReadArchivePeriod, false);
            }
        }
        /// <summary>
        /// Commande Définir période enregistrement
        /// </summary>
        public static byte[] SetArchivePeriod
        {
            get
            {
                // Built with Referenceset true, so unless DIFFER[0] is 0x11, 0x12 or 0x13 the last
                // decoded Reference is written into bytes 10..17.
                return GetTrame(_SetArchivePeriod, true);
            }
        }
        /// <summary>
        /// Commande Effacer données enregistrées
        /// </summary>
        public static byte[] EraseAllData
        {
            get
            {
                return GetTrame(_EraseAllData, false);
            }
        }
        /// <summary>
        /// Commande Periode 1 minute
        /// </summary>
        public static byte[] TramePer1M
        {
            get
            {
                return GetTrame(_TramePer1M, false);
            }
        }

        /// <summary>
        /// Commande instantanée pour SPM
        /// </summary>
        public static Byte[] TrameInstSPM
        {
            get
            {
                return GetTrame(_TrameInst_SPM, false);
            }
        }


        /// <summary>
        /// Commande Données archivées PM10
        /// </summary>
       public static Byte[] TrameStoredPM10
        {
            get
            {
                // This is the only stored-data command built with the decoded Reference; the
                // PM2.5, PM1, TC and HR commands keep 0xFF in bytes 10..17.
                return GetTrame(_TrameStoredPM10, true);
            }
        }
        /// <summary>
        /// Commande Données archivées PM2.5
        /// </summary>
        public static Byte[] TrameStoredPM25
        {
            get
            {
                return GetTrame(_TrameStoredPM25, false);
            }
        }
        /// <summary>
        /// Commande Données archivées PM1.0
        /// </summary>
        public static Byte[] TrameStoredPM1
        {
            get
            {
                return GetTrame(_TrameStoredPM1, false);
            }
        }
        /// <summary>
        /// Commande Données archivées TC
        /// </summary>
        public static Byte[] TrameStoredTC
        {
            get
            {
                return GetTrame(_TrameStoredTC, false);
            }
        }
        /// <summary>
        /// Données archivées HR
        /// </summary>
        public static Byte[] TrameStoredHR
        {
            get
            {
                return GetTrame(_TrameStoredHR, false);
            }
        }

        /// <summary>
        /// Commande Periode 15 minute
        /// </summary>
        public static Byte[] TramePer15M
        {
            get
            {
                return GetTrame(_TramePer15M, false);
            }
        }
        /// <summary>
        /// Commande instantanée 
        /// </summary>
        public static Byte[] TrameInst
        {
            get
            {
                return GetTrame(_TrameInst, false);
            }
        }
        /// <summary>
        /// Commande version
        /// </summary>
        public static byte[] TrameFW
        {
            get
            {
                return GetTrame(_TrameFW, false);
            }
        }
        /// <summary>
        /// Commande Periode 10 minute
        /// </summary>
        public static Byte[] Trame10M
        {
            get
            {
                return GetTrame(_Trame10M, false);
            }
        }
        /// <summary>
        /// Commande periode 96 seconde
        /// </summary>
        public static Byte[] Trame96
        {
            get
            {
                return GetTrame(_Trame96M, false);
            }
        }
        /// <summary>
        /// Reference
        /// </summary>
        public static Byte[] TrameRef
        {
            get
            {
                return GetTrame(_TrameRef, false);
            }
        }

        /// <summary>
        /// Commande instantanée  Hygro
        /// </summary>
        public static Byte[] TrameHYGRO
        {
            get
            {
                return GetTrame(_TrameHYGRO, false);
            }
        }

        /// <summary>
        /// Demande configuration
        /// </summary>
        public static byte[] TrameGetDataLog
        {
            get
            {
                return GetTrame(_TrameGetDataLog, false);
            }
        }
        /// <summary>
        /// Configuration 
        /// </summary>
        public static byte[] TrameSetDataLog
        {
            get
            {
                // ReadModeUART case 1 reads this while DIFFER[0] is 0x11, so the clock bytes in
                // SetReference land in bytes 19..25 and the CRC is computed over them.
                return GetTrame(_TrameSetDataLog, true);
            }
        }
        /// <summary>
        /// Commande nom
        /// </summary>
        public static byte[] TrameName
        {
            get
            {
                return GetTrame(_TrameName, false);
            }
        }
        /// <summary>
        /// Built like the other commands, without a reference; ReadModeUART case 4 sends it.
        /// </summary>
        public static byte[] TrameVERSION
        {
            get
            {
                return GetTrame(_TrameVERSION, false);
            }
        }

        /// <summary>
        /// Commande mode USB
        /// </summary>
        public static byte[] ModeUSB
        {
            get
            {
                return GetTrame(_ModeUSB, false);
            }
        }
        #endregion

        #region Calcul Cars
        /// <summary>
        /// Return low crc
        /// </summary>
        /// <param name="data"></param>
        /// <param name="start"></param>
        /// <param name="lg"></param>
        /// <returns></returns>
        public static int CalculCrc(byte[] data, int start, int lg)
        {
            int CRC;
            // For each bit the low bit is shifted out, and when it was 1 this value is XORed in;
            // the CRC starts at 0 and ends with no final XOR, so the result always fits in 16
            // bits.
            int poly = 33800;
            int byteI, j, Lsb;


            CRC = 0;

            // Bytes start..start+lg-1 are processed; if lg is 0 the loop does nothing and the
            // result is 0.
            for (byteI = 0; byteI <= lg - 1; byteI++) //For every byte in the message
            {
                CRC = CRC ^ data[byteI + start];
                for (j = 0; j <= 7; j++) //For every bit
                {
                    Lsb = (CRC & 1);
                    CRC = CRC >> 1;
                    if (Lsb > 0) //if it was a 1
                    {
                        CRC = CRC ^ poly;
                    }
                }
            }
            // DecodeTrame relies on this value being 0 when the two CRC bytes, low byte first, are
            // included in the range.
            return CRC;
        }

        #endregion

        /// <summary>
        /// Creates an unopened port at 9600 baud, 8 data bits, no parity, one stop bit and no
        /// handshake, with a 64 KiB read buffer and a 1000 ms read timeout; SendTrame later sets
        /// both timeouts to 500 ms.
        /// </summary>
        public static SerialPort GetSerial(string S)
        {
            SerialPort com = new SerialPort(S);
            com.BaudRate = 9600;
            com.DataBits = 8;
            com.StopBits = StopBits.One;
            com.Parity = Parity.None;
            com.Handshake = Handshake.None;
            com.ReadBufferSize = 65536;
            com.ReadTimeout = 1000;
            return com;
        }
        #region GetConfig
        /// <summary>
        /// Writes 01 00 FF into bytes 19..21 of the shared _ConfigUart; ConfigUart2..4 write 01 01
        /// FF, 01 01 00 and 01 00 00.
        /// </summary>
        public static byte[] ConfigUart1
        {
            get
            {
                _ConfigUart[19] = 0X01;
                _ConfigUart[20] = 0X00;
                _ConfigUart[21] = 0XFF;
                return GetTrame(_ConfigUart, false);
            }
        }
        public static byte[] ConfigUart2
        {
            get
            {
                _ConfigUart[19] = 0X01;
                _ConfigUart[20] = 0X01;
                _ConfigUart[21] = 0XFF;
                return GetTrame(_ConfigUart, false);
            }
        }
        public static byte[] ConfigUart3
        {
            get
            {
                _ConfigUart[19] = 0X01;
                _ConfigUart[20] = 0X01;
                _ConfigUart[21] = 0X00;
                return GetTrame(_ConfigUart, false);
            }
        }
        public static byte[] ConfigUart4
        {
            get
            {
                _ConfigUart[19] = 0X01;
                _ConfigUart[20] = 0X00;
                _ConfigUart[21] = 0X00;
                return GetTrame(_ConfigUart, false);
            }
        }
        /// <summary>
        /// Writes zeros into bytes 19..21; DecodeTrame reads a 0x57 reply's bytes 19 and 20.
        /// </summary>
        public static byte[] ReadConfigUart
        {
            get
            {
                _ConfigUart[19] = 0X00;
                _ConfigUart[20] = 0X00;
                _ConfigUart[21] = 0X00;
                return GetTrame(_ConfigUart, false);
            }
        }
        #endregion
        #region Send Trame
        /// <summary>
        /// Send Data To AM1008
        /// </summary>
        /// <param name="com"></param>
        /// <param name="data"></param>
        public static void SendTrame(SerialPort com, byte[] data)
        {
            try
            {
                // Setting -1 first makes RecepData clear its window and NmbRX on the next byte, so
                // nothing left from an earlier reply joins the new frame.
                etat = -1;
                // The port is closed and reopened on every send, even if the caller opened it
                // already.
                com.Close();
                if (!com.IsOpen)
                    com.Open();
                com.ReadTimeout = 500;
                com.WriteTimeout = 500;

                // Discarding both buffers drops stale bytes before the command goes out, so the
                // reply starts in a clean input buffer.
                com.DiscardInBuffer();
                com.DiscardOutBuffer();

                // The outgoing frame is logged with the label "Send"; DecodeTrame logs accepted
                // replies as "Read".
                BaseHIDCOM.WriteToFileDDP("Send", data);
                com.Write(data, 0, data.Length);
            }
            catch (Exception ex)
            {
                // A failure to open or write is only logged; etat stays -1, and the caller still
                // sleeps and closes as usual.
                ToolBox.EcrireLog("Erreur: " + MethodBase.GetCurrentMethod().ToString() + " " + ex.Message);
            }
        }
        #endregion
        #region Recep Data
        /// <summary>
        /// Ajouter 1 octect dans le buffer de reception
        /// </summary>
        /// <param name="dat"></param>
        public static void RecepData(byte dat)
        {
            // The reset runs on the first byte after SendTrame, and that same byte then falls
            // through to the hunting step below.
            if (etat == -1)
            {
                Octect1 = 0;
                Octect2 = 0;
                Octect3 = 0;
                Octect4 = 0;
                etat = 0;
                NmbRX = 0;
            }

            // Hunting: each byte is shifted into the window, and a header is accepted only when
            // the newest byte is one of 44, 34, 64 or 6 (decimal).
            if (etat == 0)
            {
                Octect1 = Octect2;
                Octect2 = Octect3;
                Octect3 = Octect4;
                Octect4 = dat;
                if (Octect4 == 44 || Octect4 == 34 || Octect4 == 64 || Octect4 == 06)
                {
                    // The SYNC STX L X form, where Octect3 is L. The four bytes are kept, so the
                    // frame is stored from index 0 with the same layout as the templates.
                    if (Octect1 == SYNC && Octect2 == STX)
                    {
                        NmbRX = 4;
                        trameRecept[0] = Octect1;
                        trameRecept[1] = Octect2;
                        trameRecept[2] = Octect3;
                        trameRecept[3] = Octect4;
                        // Total length is L+3, as for the templates. For example, L = 23 gives
                        // etat 26, so 22 more bytes are collected, and DecodeTrame then sees a
                        // 26-byte frame.
                        etat = 3 + Octect3;
                        Octect2 = 0;
                        Octect1 = 0;
                        Octect3 = 0;
                        Octect4 = 0;
                    }
                    else if (Octect1 == STX)
                    {
                        // The STX-first form, which has no SYNC. The frame is stored starting at
                        // STX, and its expected length is taken from the newest byte instead of
                        // from Octect3.
                        NmbRX = 4;
                        trameRecept[0] = Octect1;
                        trameRecept[1] = Octect2;
                        trameRecept[2] = Octect3;
                        trameRecept[3] = Octect4;
                        // For example, a newest byte of 6 gives etat 10, so six more bytes
                        // complete the frame.
                        etat = 4 + Octect4;
                        Octect2 = 0;
                        Octect1 = 0;
                        Octect3 = 0;
                        Octect4 = 0;
                    }
                }
            }
            else
            {
                // Collecting: the header byte that set etat is not appended a second time, because
                // the if/else sends a byte down only one path.
                trameRecept[NmbRX++] = dat;

                // The frame is complete once NmbRX reaches the expected length, and the exact
                // bytes are copied so that DecodeTrame can use data.Length.
                if (NmbRX >= etat)
                {
                    var newArray = new byte[NmbRX];
                    Array.Copy(trameRecept, 0, newArray, 0, NmbRX);
                    // A frame whose last byte is not ETX is dropped without decoding, and hunting
                    // starts again with an empty window.
                    if (dat == ETX)
                    {
                        DecodeTrame(newArray);
                    }
                    // Every state is reset whether or not the frame was decoded, so a bad frame
                    // costs only its own bytes.
                    NmbRX = 0;
                    Octect2 = 0;
                    Octect1 = 0;
                    Octect3 = 0;
                    Octect4 = 0;
                    etat = 0;
                }
            }
        }
        #endregion
        #region DecodeTrame
        /// <summary>
        /// Decoder des trames reçues
        /// </summary>
        /// <param name="data"></param>
        public static void DecodeTrame(byte[] data)
        {
            try
            {
                int crcr;
                int i;
                int len;
                // Local table for the decoded SPM readings; its 256 entries are more than the 10
                // written below.
                UInt32[] AddDec = new UInt32[256];
                byte usure = 0;

                // The range covers bytes 2..data[2]+1, which includes the two CRC bytes, so a
                // correct frame gives 0. A failed check returns before sRef is touched, so sRef
                // keeps its earlier value.
                crcr = CalculCrc(data, 2, data[2]);
                if (crcr != 0)
                    return;

                // Only frames that pass the CRC are logged.
                BaseHIDCOM.WriteToFileDDP("Read", data);

                sRef = "";

                // Only 26-, 32- or 45-byte frames can update Reference, and for these
                // CairsensDetail and ModeC = 1 run whatever the command byte is.
                if (data.Length == 26 || data.Length == 32 || data.Length == 45)
                {
                    // REF and INST replies both carry the reference in bytes 10..17.
                    if ((RSP_CMD_REF == data[18]) || (RSP_CMD_INST == data[18]))
                    {
                        #region Cairsens Detail
                        Is2Octect = true;
                        // Reference is overwritten in place, so commands built later with
                        // Referenceset true use this sensor's reference.
                        for (i = 0; i < 8; i++)
                            Reference[i] = data[10 + i];
                        sRef = "";

                        sRefM = "";
                        // Convert.ToChar maps each byte to the character with that code, so bytes
                        // 0..2 are read as letters such as 'C', 'O', 'V'.
                        sRefM += Convert.ToChar(Reference[0]).ToString();
                        sRefM += Convert.ToChar(Reference[1]).ToString();
                        sRefM += Convert.ToChar(Reference[2]).ToString();

                        // X02 gives two uppercase hex digits per byte, so 0x0A becomes "0A" and
                        // sRefM always ends up 3 + 5×2 = 13 characters long.
                        sRefM += Reference[3].ToString("X02");
                        sRefM += Reference[4].ToString("X02");
                        sRefM += Reference[5].ToString("X02");
                        sRefM += Reference[6].ToString("X02");
                        sRefM += Reference[7].ToString("X02");
                        #endregion
                    }
                    // Here the command byte sits at 19 and the reference at 11..18, one byte later
                    // than in the case above.
                    if (RSP_CMD_REF == data[19])
                    {
                        #region Cairsens Detail
                        Is2Octect = true;
                        for (i = 0; i < 8; i++)
                            Reference[i] = data[11 + i];
                        sRef = "";

                        sRefM = "";

                        sRefM += Convert.ToChar(Reference[0]).ToString();
                        sRefM += Convert.ToChar(Reference[1]).ToString();
                        sRefM += Convert.ToChar(Reference[2]).ToString();
                        sRefM += Reference[3].ToString("X02");
                        sRefM += Reference[4].ToString("X02");
                        sRefM += Reference[5].ToString("X02");
                        sRefM += Reference[6].ToString("X02");
                        sRefM += Reference[7].ToString("X02");
                        #endregion
                    }
                    #region UART
                    if (RSP_CMD_UARTCONFIG == data[18])
                    {
                        byte UartNum = data[20];
                        byte UartOnOff = data[19];
                    }
                    #endregion
                    // CoefPPB goes back to 1 before CairsensDetail, which sets it for two-byte
                    // sensors.
                    InfosCapteur.CoefPPB = 1;
                    CairsensDetail(Reference);

                    // ModeC is set to 1 before the switch; a later case such as 0x49 may overwrite
                    // it.
                    InfosCapteur.ModeC[Program.SensorIndex] = 1;

                }
                // Dispatch on the command byte; values not listed fall through without effect
                // apart from setting sRef to "Done".
                switch (data[18])
                {
                    #region Cairsens
                    case RSP_CMD_INST:
                        {
                            int value = 0;

                            Is2Octect = false;
                            // Only 25- and 26-byte INST replies store a value; other lengths leave
                            // DataValue1 unchanged but still set TotalValue and the fields below.
                            if (data.Length == 26 || data.Length == 25)
                            {
                                if (data.Length == 26)
                                    Is2Octect = true;

                                // Two-byte values are low byte first: byte 19 = 0x34 and byte 20 =
                                // 0x01 give 1×256 + 52 = 308.
                                if (Is2Octect)
                                    value = data[20] * 256 + data[19];
                                else
                                    value = data[19];

                                // A new one-element array is created for column 0, so any earlier
                                // series stored for this sensor in that column is replaced.
                                InfosCapteur.DataValue1[Program.SensorIndex, 0] = new double[1];
                                InfosCapteur.DataValue1[Program.SensorIndex, 0][0] = value;
                            }
                            InfosCapteur.TotalValue[Program.SensorIndex] = 1;

                            #region Viellissement
                            // Byte 20 is read whatever the length, so in a 26-byte frame the
                            // value's high byte is also the one tested here.
                            usure = data[20];
                            if ((usure >= 128) && (usure <= 255))
                            {
                                // Only values 128..255 are used: d = (usure−128)/127×100, so 192
                                // gives 64/127×100 ≈ 50.39, which rounds to 50, and SenLife
                                // becomes 100−50 = 50; 128 gives SenLife 100 and 255 gives 0.
                                double d = usure - 128;
                                d = d / 127;
                                d = d * 100;
                                int v = 100 - Convert.ToInt32(d);
                                InfosCapteur.SenLife[Program.SensorIndex] = v;
                                InfosCapteur.Viellissement[Program.SensorIndex] = Convert.ToInt32(d);
                                InfosCapteur.cptMaxSensorLife[Program.SensorIndex] = Convert.ToInt32(d);
                                InfosCapteur.cptCurrentSensorLife[Program.SensorIndex] = Convert.ToInt32(d);
                            }
                            #endregion

                            // The fields below are the same as in the RSP_CMD_REF case and mark
                            // the sensor as a GARTENEX device, so port_OnReceiveData routes later
                            // bytes to RecepData.
                            InfosCapteur.InfoUtilisation[Program.SensorIndex] = true;
                            InfosCapteur.ParaCount[Program.SensorIndex] = InfosCapteur.ListNomUART.Count;
                            InfosCapteur.ListUnit[Program.SensorIndex] = InfosCapteur.ParaUnit[Program.SensorIndex,0];

                            InfosCapteur.Protocol[Program.SensorIndex] = eProtocol.GarteNex;
                            // TypeGaz is the second character of sRefM; if no reference has been
                            // decoded sRefM is too short, Substring throws, the catch logs the
                            // error and sRef is not set to "Done".
                            InfosCapteur.TypeGaz[Program.SensorIndex] = sRefM.Substring(1, 1);
                            InfosCapteur.ModeC[Program.SensorIndex] = 1;

                            InfosCapteur.UART_Gartenex[Program.SensorIndex] = true;
                            break;

                        }
                    #endregion

                    #region Cairsens SPM
                    // A 55-byte frame is read as two-byte values; any other length is read as one
                    // byte per value.
                    case RSP_CMD_SPM:
                        {
                            Is2Octect = false;
                            if (data.Length == 55)
                                Is2Octect = true;

                            // len is 10 when byte 19 is 0 and larger otherwise; it only bounds the
                            // counting loop below.
                            if (Is2Octect)
                            {
                                if (data[19] == 0)
                                    len = 10;
                                else
                                    len = 46 + 1;

                                // The two-byte form always reads ten pairs, bytes 30-49, whatever
                                // len is.
                                for (i = 0; i < 10; i++)
                                {
                                    // Each pair is low byte first: i = 0 reads byte 31 as the high
                                    // byte and byte 30 as the low byte, and i = 9 reads 49 and 48.
                                    AddDec[i] = data[30 + 2 + 2 * i - 1] * 256u + data[30 + 2 * i];
                                }
                            }
                            else
                            {
                                if (data[19] == 0)
                                    len = 10;
                                else
                                    len = 95 + 1;

                                // One-byte form: the ten values are bytes 30..39 as they stand.
                                for (i = 0; i < 10; i++)
                                {
                                    AddDec[i] = data[30 + i];
                                }
                            }
                            i = 0;
                            while (i < len)
                            {
                                i = i + 1;
                            }
                            break;
                        }
                    #endregion

                    // For REF replies the ageing byte is at index 27, and it is converted with the
                    // same formula as in the INST case.
                    case RSP_CMD_REF:
                        usure = data[27];
                        if ((usure >= 128))
                        {
                            double d = usure - 128;
                            d = d / 127;
                            d = d * 100;
                            int v = 100 - Convert.ToInt32(d);
                            InfosCapteur.SenLife[Program.SensorIndex] = v;
                            InfosCapteur.Viellissement[Program.SensorIndex] = Convert.ToInt32(d);
                            InfosCapteur.cptMaxSensorLife[Program.SensorIndex] = Convert.ToInt32(d);
                            InfosCapteur.cptCurrentSensorLife[Program.SensorIndex] = Convert.ToInt32(d);
                        }
                        InfosCapteur.InfoUtilisation[Program.SensorIndex] = true;
                        InfosCapteur.ParaCount[Program.SensorIndex] = InfosCapteur.ListNomUART.Count;
                        InfosCapteur.ListUnit[Program.SensorIndex] = InfosCapteur.ParaUnit[Program.SensorIndex,0];
                        InfosCapteur.Protocol[Program.SensorIndex] = eProtocol.GarteNex;
                        InfosCapteur.TypeGaz[Program.SensorIndex] = sRefM.Substring(1, 1);
                        InfosCapteur.ModeC[Program.SensorIndex] = 1;
                        InfosCapteur.UART_Gartenex[Program.SensorIndex] = true;
                        break;

                    case 0x1F:
                        break;

                    #region Archived data
                    case 0x47:
                        break;
                    case 0x45:
                        break;
                    // The 0x49 reply's meaning depends on which command ReadModeUART last sent, as
                    // recorded in sendconfig.
                    case 0x49:
                        //data header
                        if (sendconfig == 8)
                            IsReadArchiveFlag = true;

                        // After sendconfig 2, ModeC receives byte 19 of the reply.
                        if (sendconfig == 2)
                        {
                            #region data direct value
                            InfosCapteur.ModeC[Program.SensorIndex] = Esa.Mod5.ConvertFromBin.ToUInt16(data, 19, InfosCapteur.EndianType);
                            InfosCapteur.ModeC[Program.SensorIndex] = data[19];
                            #endregion
                        }

                        break;
                    #endregion
                    case 0x05:
                        // The memory date starts at byte 19 and is read with the sensor's
                        // configured byte order.
                        InfosCapteur.ReadTime[Program.SensorIndex] = Esa.Mod5.ConvertFromBin.ToDateMem(data, 19, InfosCapteur.EndianType);
                        break;
                    #region Read archive
                    case 0x03:
                        IsReadArchiveFlag = true;
                        break;
                    // An archive chunk: byte 20 gives the channel, bytes 22..23 the continuation
                    // marker, and the records begin at byte 26.
                    case 0x55:
                        {
                            SelectedCnt = 20;

                            // The two marker bytes are copied into SetReference[1] and [2] and are
                            // cleared again when the channel ends.
                            SetReference[1] = data[22];
                            SetReference[2] = data[23];

                            // These five codes give columns 0..4 in the same order as the names in
                            // ChargeInfoCapteur; with any other code, pos keeps whatever value it
                            // last held, which may be a byte offset left by ChargeInfoCapteur.
                            if (data[20] == 0x15)
                                pos = 0;

                            if (data[20] == 0x16)
                                pos = 1;

                            if (data[20] == 0x1A)
                                pos = 2;

                            if (data[20] == 0x05)
                                pos = 3;

                            if (data[20] == 0x06)
                                pos = 4;

                            // Frames of 31 bytes or fewer are not loaded, but they still reach the
                            // end test below.
                            if (data.Length > 31)
                                ChargeInfoCapteur(data, pos);

                            // && binds tighter than ||, so a channel ends on the marker FF FF or
                            // once 2880 records have been counted. ChargeInfoCapteur has already
                            // run its export test on the values from before this reset.
                            if (data[22] == 255 && data[23] == 255 || NbRecords >= 2880)
                            {
                                measure += 1;
                                SetReference[1] = 0;
                                SetReference[2] = 0;
                                val = 0;
                                NbRecords = 0;
                            }

                            break;
                        }
                        #endregion
                }
                // Reached only if no step above threw, so "Done" means the frame was fully
                // handled.
                sRef = "Done";
            }
            catch (Exception ex)
            {
                // Any exception from decoding, including one thrown inside ChargeInfoCapteur or
                // CairsensDetail, ends up here, and sRef stays "".
                ToolBox.EcrireLog("Erreur: " + MethodBase.GetCurrentMethod().ToString() + " " + ex.Message);
            }
        }
        #endregion
        #region Port Event
        /// <summary>
        /// Recept des datas recues sur le port série  gerer le mode MODBUS ou GARTENEX
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        static public void port_OnReceiveData(object sender, SerialDataReceivedEventArgs e)
        {
            // Runs on the thread that raises DataReceived; it drains every byte available when the
            // event fires.
            try
            {
                SerialPort sp = (SerialPort)sender;
                while (sp.BytesToRead > 0)
                {
                    // ReadByte returns -1 at end of stream, so only real bytes are passed on.
                    int data = sp.ReadByte();
                    if (data >= 0)
                    {
                        // The choice of parser is made for each byte from the current sensor's
                        // flag, which DecodeTrame sets when it recognizes a GARTENEX reply.
                        if (InfosCapteur.UART_Gartenex[Program.SensorIndex])
                        {
                            //Protocole GARTENEX
                            RecepData((byte)data);

                        }
                        else
                        {
                            //Protocole MODBUS
                            RecepDataMODBUS((byte)data);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // An exception stops the drain loop, and any bytes still waiting are read on the
                // next DataReceived event.
                ToolBox.EcrireLog("Erreur: " + MethodBase.GetCurrentMethod().ToString() + " " + ex.Message);
            }
        }
        #endregion 
        #region Recep MODBUS
        /// <summary>
        /// Recep d'un octect sur COM pour MODBUS
        /// </summary>
        /// <param name="dat"></param>
        public static void RecepDataMODBUS(byte dat)
        {
            // No reset happens here, so bytes accumulate from index 0 until ReadModeMODBUS zeroes
            // NmbRX; once 1024 bytes are reached the write throws and port_OnReceiveData logs it.
            trameRecept[NmbRX++] = dat;
            // The whole buffer received so far is decoded again after every byte, so
            // ModbusUart.DecodeTrame sees each growing prefix of the reply.
            byte[] trame = ModbusUart.CopyRange(trameRecept, 0, NmbRX);
            ModbusUart.DecodeTrame(trame);
        }
        #endregion
        #region Read Mode UART
        /// <summary>
        /// Commande Lecture Configuration capteur UART
        /// </summary>
        /// <param name="sendconfigP"></param>
        public static void ReadModeUART(int sendconfigP)
        {
            try
            {
                // Recorded first so that DecodeTrame can interpret the reply, which may arrive as
                // soon as the frame is written.
                sendconfig = sendconfigP;
                // PortCom is passed to SendTrame, so it is a SerialPort; the using block disposes
                // it after the wait.
                using (PortCom serialPort = new PortCom(InfosCapteur.NomPort[Program.SensorIndex]))
                {
                    // The handler is attached before sending, so no byte of the reply arrives
                    // unhandled.
                    serialPort.DataReceived += port_OnReceiveData;
                    switch (sendconfigP)
                    {
                        case 0:  //REF
                            SendTrame(serialPort, TrameRef);
                            break;

                        case 1:
                            // Case 1 sends the current local clock: the year is two bytes in the
                            // sensor's byte order, followed by month, day, hour, minute and
                            // second, one byte each.
                            DateTime time = DateTime.Now;

                            byte[] b = Esa.Mod5.ConvertToBin.FromUInt16((UInt16)time.Year, InfosCapteur.EndianType);

                            // 0x11 makes GetTrame place SetReference at bytes 19..25 of
                            // _TrameSetDataLog instead of the reference slot.
                            DIFFER[0] = 0x11;
                            SetReference[0] = b[0];
                            SetReference[1] = b[1];
                            SetReference[2] = (byte)time.Month;
                            SetReference[3] = (byte)time.Day;
                            SetReference[4] = (byte)time.Hour;
                            SetReference[5] = (byte)time.Minute;
                            SetReference[6] = (byte)time.Second;

                            SendTrame(serialPort, TrameSetDataLog);
                            // Only TrameSetDataLog is long enough for the seven bytes.
                            DIFFER[0] = 0;
                            break;

                        case 2:
                            SendTrame(serialPort, ReadArchivePeriod);
                            break;

                        case 3:
                            SendTrame(serialPort, TrameGetDataLog);
                            break;

                        case 4:
                            SendTrame(serialPort, TrameVERSION);
                            break;

                        case 5:
                            SendTrame(serialPort, TrameInst);
                            break;

                        case 6:
                            SendTrame(serialPort, TrameStoredPM10);
                            break;

                        case 7:
                            SendTrame(serialPort, EraseAllData);
                            break;

                        case 8:
                            SendTrame(serialPort, SetArchivePeriod);
                            break;
                    }
                    // The reply is parsed during this wait; anything that arrives after
                    // TimeInterval is cut off when the port closes.
                    Thread.Sleep(TimeInterval);
                    serialPort.Close();
                }
            }
            catch (Exception ex)
            {
                // Errors are logged and not rethrown, so the caller cannot tell a failed exchange
                // from a silent sensor.
                ToolBox.EcrireLog("Erreur: " + MethodBase.GetCurrentMethod().ToString() + " " + ex.Message);
            }
        }
        #endregion

        /// <summary>
        /// Loads one archive chunk for column cmp: it names the column and its unit, reads the
        /// records, logs them to a text file and, when the last channel ends, exports every
        /// measurement to a CSV file and fills DataValue1 and TimeStamp.
        /// </summary>
        public static void ChargeInfoCapteur(byte[] bytevalue, int cmp)
        {
            int i = 0;

            // Byte 20 selects the parameter name and byte 21 the unit; an unknown code leaves the
            // earlier text in place.
            switch (bytevalue[20])
            {
                case 0x15:
                    InfosCapteur.ParaName[Program.SensorIndex, cmp] = "PM 10";
                    break;
                case 0x16:
                    InfosCapteur.ParaName[Program.SensorIndex, cmp] = "PM 2.5";
                    break;
                case 0x1A:
                    InfosCapteur.ParaName[Program.SensorIndex, cmp] = "PM 1";
                    break;
                case 0x05:
                    InfosCapteur.ParaName[Program.SensorIndex, cmp] = "InternalTC";
                    break;
                case 0x06:
                    InfosCapteur.ParaName[Program.SensorIndex, cmp] = "InternalHR";
                    break;
                default:
                    break;
            }
            switch (bytevalue[21])
            {
                case 0x02:
                    InfosCapteur.ParaUnit[Program.SensorIndex, cmp] = "μg/m3";
                    break;
                case 0x05:
                    InfosCapteur.ParaUnit[Program.SensorIndex, cmp] = "degreC";
                    break;
                case 0x03:
                    InfosCapteur.ParaUnit[Program.SensorIndex, cmp] = "percent";
                    break;
                default:
                    break;
            }
            // Sized to the frame length, which is more than the number of records, so the indexes
            // used below always fit.
            Values = new double[bytevalue.Length];
            i = 0;

            // do/while reads at least one record, so a chunk always yields one or more values.
            do
            {
                // Records are 8 bytes long starting at offset 26, and the loop stops when a record
                // starts 13 bytes before the end. A 39-byte frame therefore holds one record and a
                // 47-byte frame two; the length must be 39 + 8(n−1), or the stop test is never met
                // and the loop ends on an out-of-range read, which DecodeTrame's catch logs.
                pos = 26 + 8 * i;
                // The first four bytes of a record are a float read in the sensor's configured
                // byte order.
                Values[i] = Esa.Mod5.ConvertFromBin.ToFloat(bytevalue, pos, InfosCapteur.EndianType);
                // The next four bytes are Unix seconds, read in the same byte order.
                var unixSeconds = Esa.Mod5.ConvertFromBin.ToUInt32(bytevalue, pos + 4, InfosCapteur.EndianType);
                // DateTimeOffset.DateTime gives the UTC clock time with Kind Unspecified; it is
                // not converted to local time.
                Dates[i] = DateTimeOffset.FromUnixTimeSeconds(unixSeconds).DateTime;
                // Each date and value pair is passed on together with the column index.
                InfosCapteur.ChargeInfoCapteur(Dates[i], Values[i], cmp);
                i += 1;
                val += 1;
            } while (pos != bytevalue.Length - 13);
            // The records of this chunk are added to the channel total that DecodeTrame compares
            // with 2880.
            NbRecords += i;
            string ss = "";
            var NowTime = DateTime.Now;
            // The file is opened in append mode, so runs in the same minute share one file.
            using (StreamWriter sw = new StreamWriter(@"datamemDDP" + NowTime.ToString("yyyyMMdd_HHmm") + ".txt", true))
            {
                // After the loop i is the record count, so Dates[i − 1] below is the date of this
                // chunk's last record.
                sw.WriteLine("Mesure n°" + cmp);
                // Dates[i - 1] is the date of the last record in this chunk.
                InfosCapteur.DownloadDate = InfosCapteur.ParaName[Program.SensorIndex, cmp] + " : " + Dates[i - 1].ToString();
                // The date is written with the current culture's default format, followed by the
                // period held in ModeC.
                sw.WriteLine(Dates[i - 1] + " per " + InfosCapteur.ModeC[Program.SensorIndex]);
                // Values are written separated by spaces, in the current culture's number format.
                for (int j = 0; j < i; j++)
                {
                    if (j > 0) ss += " ";
                    ss += Values[j].ToString();
                }
                sw.WriteLine(ss);
            }
            // ParaCount grows with the channel index, and ListNomUART is rebuilt for columns
            // 0..cmp.
            InfosCapteur.ParaCount[Program.SensorIndex] = cmp + 1;

            i = 0;
            // Columns 0..cmp are copied, so a name changed at a lower index is refreshed too.
            while (i < InfosCapteur.ParaCount[Program.SensorIndex])
            {
                InfosCapteur.ListNomUART[i] = InfosCapteur.ParaName[Program.SensorIndex, i];
                i = i + 1;
            }

            // The export runs only on the last channel (cmp = 4) and on the same end condition as
            // DecodeTrame, so it happens once after all five channels.
            if (cmp == 4 && (bytevalue[22] == 255 && bytevalue[23] == 255 || NbRecords >= 2880))
            {
                // The CSV file name includes the seconds, and the file is opened in append mode.
                using (StreamWriter sw = new StreamWriter(Program.DataPath + "RawDDP_" + InfosCapteur.RefDevice[Program.SensorIndex] + "(" + NowTime.ToString("yyyyMMdd_HHmmss") + ").csv", true))
                {
                    // One column per ListNomUART entry, in its enumeration order, and each name is
                    // followed by a comma.
                    string header = "Date,";
                    foreach (var row in InfosCapteur.ListNomUART)
                    {
                        header += row.Value + ",";
                    }
                    sw.WriteLine(header);

                    // maxKey is the highest column key found in any measurement. Max throws on an
                    // empty key set, and the exception reaches DecodeTrame's catch.
                    double maxKey = 0;
                    foreach (var m in InfosCapteur.Mesures)
                    {
                        double max = m.values.Keys.Max();
                        if (max > maxKey) maxKey = max;
                    }
                    foreach (var m in InfosCapteur.Mesures)
                    {
                        for (int j = 0; j <= Convert.ToInt32(maxKey); j++)
                        {
                            if (m.values.ContainsKey(j))
                            {
                                // A column gets arrays sized to the number of measurements only if
                                // some measurement has that key; the arrays are allocated again
                                // for each measurement that has it.
                                InfosCapteur.DataValue1[Program.SensorIndex, j] = new double[InfosCapteur.Mesures.Count];
                                InfosCapteur.TimeStamp[Program.SensorIndex, j] = new DateTime[InfosCapteur.Mesures.Count];
                            }
                        }
                    }
                    i = 0;
                    // The fill index starts at the last slot and counts down, so the first
                    // measurement goes to the highest index and the arrays hold rows in reverse of
                    // Mesures order.
                    i = (InfosCapteur.Mesures.Count - 1);
                    foreach (var m in InfosCapteur.Mesures)
                    {
                        // In a custom format, '/' and ':' are replaced by the current culture's
                        // separators.
                        header = m.dt.ToString("yyyy/MM/dd-HH:mm") + ",";
                        // Every column 0..maxKey gets a field, with empty fields for missing keys.
                        // For example, keys 0 and 2 with maxKey 2 give "date,12.5,,3.1,".
                        for (int j = 0; j <= maxKey; j++)
                        {
                            if (m.values.ContainsKey(j))
                            {
                                // The text uses the current culture, so a decimal comma would add
                                // extra fields to the CSV row.
                                header += m.values[j].ToString();
                                InfosCapteur.DataValue1[Program.SensorIndex, j][i] = m.values[j];
                                InfosCapteur.TimeStamp[Program.SensorIndex, j][i] = m.dt;
                            }
                            header += ",";
                        }
                        i = i - 1;
                        sw.WriteLine(header);
                        // Each row overwrites this field, so it ends up holding the last row
                        // written.
                        InfosCapteur.DataValue[Program.SensorIndex] = header;
                    }
                }

                // TotalValue counts measurements, not columns.
                InfosCapteur.TotalValue[Program.SensorIndex] = InfosCapteur.Mesures.Count;
            }
        }
        #region CAIRSPEC detail
        /// <summary>
        /// Fonctionnement de la REF Cairsens
        /// </summary>
        /// <param name="Reference"></param>
        public static void CairsensDetail(byte[] Reference)
        {
            // Fills the current sensor's product family, column-0 parameter name and unit from the
            // first three reference letters, and, for two-byte sensors, sets CoefPPB from the
            // three-letter prefix; unknown letters leave earlier values unchanged.
            try
            {
                //Type
                switch (Convert.ToChar(Reference[0]))
                {
                    // Reference[0] selects the product family.
                    case 'C':
                        InfosCapteur.Product[Program.SensorIndex] = "Cairsens"; //"Toxic Gaz / O2
                        break;
                    case 'D':
                        InfosCapteur.Product[Program.SensorIndex] = "Particules"; //		"Clip or CLIP2
                        break;
                    case 'H':
                        InfosCapteur.Product[Program.SensorIndex] = "Cairsens";// CSC 
                        break;
                    case 'M':
                        InfosCapteur.Product[Program.SensorIndex] = "Cairsens"; //CAIR'SENS Multi Gaz 
                        break;
                    case 'L':
                        InfosCapteur.Product[Program.SensorIndex] = "Cairsens"; //CAIR'SENS Multi GAZ + O2
                        break;
                    default:
                        break;
                }
                // detection renseigné pour un seul gaz
                #region Sensor detail
                //Type capteur
                switch (Convert.ToChar(Reference[1]))
                {
                    // Reference[1] selects the gas name, which is written to column 0 only.
                    case 'A':
                        InfosCapteur.ParaName[Program.SensorIndex, 0] = "NH3"; //NH3
                        break;
                    case 'B':
                        InfosCapteur.ParaName[Program.SensorIndex, 0] = "Benzene"; //Benzene
                        break;
                    case 'C':
                        InfosCapteur.ParaName[Program.SensorIndex, 0] = "O3/NO2"; //O3/NO2
                        break;
                    case 'D':
                        InfosCapteur.ParaName[Program.SensorIndex, 0] = "Dust"; //DUST
                        break;
                    case 'E':
                        InfosCapteur.ParaName[Program.SensorIndex, 0] = "CO2"; //CO2
                        break;
                    case 'F':
                        InfosCapteur.ParaName[Program.SensorIndex, 0] = "CH2O"; //CH2O
                        break;
                    case 'G':
                        InfosCapteur.ParaName[Program.SensorIndex, 0] = "CH4"; //CH4
                        break;
                    case 'H':
                        InfosCapteur.ParaName[Program.SensorIndex, 0] = "H2S"; //H2S
                        break;
                    case 'I':
                        InfosCapteur.ParaName[Program.SensorIndex, 0] = "COVNM"; //COVNM
                        break;
                    case 'L':
                        InfosCapteur.ParaName[Program.SensorIndex, 0] = "CL2"; //CL2
                        break;
                    case 'N':
                        InfosCapteur.ParaName[Program.SensorIndex, 0] = "NO2"; //NO2
                        break;
                    case 'O':
                        InfosCapteur.ParaName[Program.SensorIndex, 0] = "CO"; //CO - O2
                        break;
                    case 'P':
                        InfosCapteur.ParaName[Program.SensorIndex, 0] = "C2CL4"; //C2CL4
                        break;
                    case 'T':
                        InfosCapteur.ParaName[Program.SensorIndex, 0] = "C7H8(Toluene)"; //C7H8(Toluene)
                        break;
                    case 'S':
                        InfosCapteur.ParaName[Program.SensorIndex, 0] = "SO2"; //SO2
                        break;
                    default:
                        break;
                }
                // Type of unit
                switch (Convert.ToChar(Reference[2]))
                {
                    // 'B' keeps whatever Is2Octect DecodeTrame left, while 'M' and 'V' set it
                    // themselves.
                    case 'B':
                        InfosCapteur.ParaUnit[Program.SensorIndex, 0] = "ppb";
                        break;
                    case 'M':
                        InfosCapteur.ParaUnit[Program.SensorIndex, 0] = "ppm";
                        Is2Octect = false;
                        break;
                    // Because X02 produces uppercase digits, 65 ('A') matches when Reference[7] is
                    // in the range 0xA0..0xAF, and that case is read as one byte.
                    case 'V':
                        Is2Octect = true;
                        InfosCapteur.ParaUnit[Program.SensorIndex, 0] = "ppm";
                        // sRefM[11] is the first hex digit of the reference's last byte.
                        if (sRefM[11] == 65)  //traiter ici le cas CWx000PPV ==2M5NC
                        {
                            Is2Octect = false;
                        }
                        break;
                    default:
                        {
                            break;
                        }

                }
                // The lookup runs only for two-byte sensors; any prefix not listed keeps the 1
                // that DecodeTrame set before this call.
                if (Is2Octect)
                {
                    #region Detection Coeff
                    // sRefM's first three characters are the three letter bytes, so a reference
                    // starting 'C','A','V' gives a factor of 100 and one starting 'C','H','V'
                    // gives 10.
                    if (sRefM.Substring(0, 3) == "COV" || sRefM.Substring(0, 3) == "CIV")
                        InfosCapteur.CoefPPB = 1;
                    if (sRefM.Substring(0, 3) == "HHV" || sRefM.Substring(0, 3) == "MHV" || sRefM.Substring(0, 3) == "CNB")
                        InfosCapteur.CoefPPB = 1;
                    if (sRefM.Substring(0, 3) == "CHM" || sRefM.Substring(0, 3) == "CCM" || sRefM.Substring(0, 3) == "CSM")
                        InfosCapteur.CoefPPB = 4;
                    if (sRefM.Substring(0, 3) == "CHV")
                        InfosCapteur.CoefPPB = 10;
                    if (sRefM.Substring(0, 3) == "CAV")
                        InfosCapteur.CoefPPB = 100;
                    #endregion
                }
                #endregion
            }
            catch (Exception ex)
            {
                // A too-short sRefM makes Substring or the index throw; the exception is logged
                // here and does not reach DecodeTrame.
                ToolBox.EcrireLog("Erreur: " + MethodBase.GetCurrentMethod().ToString() + " " + ex.Message);
            }
        }

        #endregion
        #region Read MODBUS config
        /// <summary>
        /// Lire les commande par modbus
        /// </summary>
        /// <param name="sendconfig"></param>
        public static void ReadModeMODBUS(int sendconfig)
        {
            // Cleared here so a caller can wait for DecodeTrame to set "Done", and so the reply
            // fills trameRecept from 0 whatever an earlier exchange left.
            sRef = "";
            NmbRX = 0;
            // The parameter has the same name as the static field, so the class name is needed to
            // set the field.
            GartenexUart.sendconfig = sendconfig;
            // Unlike ReadModeUART, there is no try/catch here, so a failure to create or open the
            // port reaches the caller.
            using (PortCom serialPort = new PortCom(InfosCapteur.NomPort[Program.SensorIndex]))
            {
                // SendTrame closes and reopens the port anyway, so this open only matters if no
                // command is sent.
                if (!serialPort.IsOpen)
                    serialPort.Open();

                // The handler sends bytes to RecepDataMODBUS only while the current sensor is not
                // flagged as GARTENEX.
                serialPort.DataReceived += port_OnReceiveData;
                // A value outside 0..4 sends nothing, but the call still waits TimeInterval.
                switch (sendconfig)
                {
                    case 0:  //reference
                        SendTrame(serialPort, ModbusUart.TrameRef);
                        break;
                    case 1:  //nom
                        SendTrame(serialPort, ModbusUart.TrameName);
                        break;
                    case 2:  //inst
                        SendTrame(serialPort, ModbusUart.InstData);
                        break;
                    case 3:  //inst classic
                        SendTrame(serialPort, ModbusUart.InstDataSPM);
                        break;
                    case 4: //read time between life
                        SendTrame(serialPort, ModbusUart.TrameLife);
                        break;
                }
                // As in ReadModeUART, the reply is parsed while the port stays open.
                Thread.Sleep(TimeInterval);
            }
        }
        #endregion
    }
}
