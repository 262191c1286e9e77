/*
 * Talks to a sensor over serial or UART, reading its identity and settings and writing its display
 * mode, clock, name and archive period. Recuperation chooses the UART or MODBUS read sequence from
 * the per-sensor UART_Gartenex flag, and stores the reference that the first read command leaves
 * in GartenexUart.sRefM. The first letter of that reference then picks the follow-up reads. Each
 * write method builds a hex command string, opens a PortCom on the port named for
 * Program.SensorIndex, sends the frame, reads one reply and disposes the port.
 */
using System.ComponentModel;
using System;
using System.Linq;
using System.Text;

namespace Cairsoft
{
    class ConnectionData : BaseConnectionProtocol
    {
        public override void Recuperation(BackgroundWorker worker)
        {
            // Every step indexes the per-sensor arrays with Program.SensorIndex, so that index
            // must point at the sensor being read before this method runs.
            if (InfosCapteur.UART_Gartenex[Program.SensorIndex])
            {
                //First command of the sequence to the detector
                GartenexUart.ReadModeUART(0);
                // Mode 0 has to run first because it fills sRefM, and the switch below reads the
                // first character of the reference stored from it.
                InfosCapteur.RefDevice[Program.SensorIndex] = GartenexUart.sRefM;


                //Second command of the sequence to the detector
                GartenexUart.ReadModeUART(3);
                // Third command of the sequence to the detector
                GartenexUart.ReadModeUART(4);

                GartenexUart.ReadModeUART(2);

                InfosCapteur.Mesures.Clear();
                InfosCapteur.ListNomUART.Clear();


                // Substring(0, 1) throws on an empty reference, so mode 0 must have produced at
                // least one character.
                switch (InfosCapteur.RefDevice[Program.SensorIndex].Substring(0, 1))
                {
                    case "D":
                        // pos and measure restart at zero, so the mode 6 loop below begins from
                        // the first measure.
                        GartenexUart.pos = 0;
                        GartenexUart.measure = 0;

                        GartenexUart.SetReference[0] = (byte) GartenexUart.measure;
                        GartenexUart.SetReference[1] = 0;
                        GartenexUart.SetReference[2] = 0;
                        // Mode 6 is repeated until GartenexUart.measure reaches 5, with
                        // SetReference[0] refreshed from measure before each pass. Nothing else
                        // ends the loop.
                        do
                        {
                            GartenexUart.DIFFER[0] = 19;
                            GartenexUart.SetReference[0] = (byte) GartenexUart.measure;
                            GartenexUart.ReadModeUART(6);
                        } while (GartenexUart.measure != 5);
                        break;
                    case "C":
                        GartenexUart.ReadModeUART(5);
                        break;
                    default:
                        break;
                }
            }
            else
            {
                // The MODBUS path follows the same pattern: command 0 supplies the reference, and
                // its first letter chooses command 3 for "D" devices or command 2 for any other
                // device.
                GartenexUart.ReadModeMODBUS(0);
                InfosCapteur.RefDevice[Program.SensorIndex] = GartenexUart.sRefM;
                GartenexUart.ReadModeMODBUS(4);
                GartenexUart.ReadModeMODBUS(1);
                switch (InfosCapteur.RefDevice[Program.SensorIndex].Substring(0, 1))
                {
                    case "D":
                        GartenexUart.ReadModeMODBUS(3);
                        break;
                    default:
                        GartenexUart.ReadModeMODBUS(2);
                        break;
                }
            }
        }

        /// <summary>
        /// Treats the high and low nibbles as two decimal digits, so 0x42 gives 4*10 + 2 = 42.
        /// Nibbles above 9 are not rejected; 0x1F gives 10 + 15 = 25.
        /// </summary>
        public static int bcd_decimal(Byte hex)
        {
            int bcd = ((hex & 0xF0) >> 4)*10 + (hex & 0x0F);
            return bcd;
        }

        /// <summary>
        /// The frame is the fixed prefix followed by each enum value written as two uppercase hex
        /// digits, then "03". An enum value of 10 is sent as "0A".
        /// </summary>
        public override void EcritAffichage(eAfficheParam1 param1, eAfficheParam2 param2)
        {
            string cmd = "FF02030A";
            cmd += ((byte)param1).ToString("X2");
            cmd += ((byte)param2).ToString("X2");
            cmd += "03";
            using (PortCom com = new PortCom(InfosCapteur.NomPort[Program.SensorIndex]))
            {
                com.EnvoiT(cmd);
                com.ReceptionT();
            }
        }

        public override void EcritDateTime(DateTime value, edtZone Zone, edtDrapeau Drapeau, edtFlag2412 Aff)
        {
            // The zone byte is "00" for edtZone.US and "01" for any other zone.
            string ZoneHeure = "01";
            if(Zone == edtZone.US)
            {
                ZoneHeure = "00";
            }

            string day = value.Day.ToString("D2");
            // The month is sent zero-based, so March becomes "02".
            string month = String.Format("{0:00}",value.Month - 1);
            string year = value.ToString("yyyy");
            // The four year digits are sent as the last two followed by the first two, so a year
            // with digits Y1Y2Y3Y4 is sent as Y3Y4Y1Y2.
            year = year.Substring(2, 2) + year.Substring(0, 2);
            string SemWeekDay;
            // Monday through Saturday map to "01" through "06", and Sunday falls to the default
            // "00".
            switch(value.DayOfWeek)
            {
                case DayOfWeek.Monday:
                    SemWeekDay = "01";
                    break;

                case DayOfWeek.Tuesday:
                    SemWeekDay = "02";
                    break;

                case DayOfWeek.Wednesday:
                    SemWeekDay = "03";
                    break;

                case DayOfWeek.Thursday:
                    SemWeekDay = "04";
                    break;

                case DayOfWeek.Friday:
                    SemWeekDay = "05";
                    break;

                case DayOfWeek.Saturday:
                    SemWeekDay = "06";
                    break;

                default:
                    SemWeekDay = "00";
                    break;
            }
            // The "hh" format gives the 12-hour clock, so 14:30 is sent as "0230". The seconds
            // field is always "00", and the AM/PM byte is what tells the device which half of the
            // day is meant.
            string hmsms = ZoneHeure + value.ToString("hhmm") + "00";

            string Drapo;
            if (Drapeau == edtDrapeau.AM)
            {
                Drapo = "00";
            }
            else
            {
                Drapo = "01";
            }
            string affichage;
            if (Aff == edtFlag2412.Aff12)
            {
                affichage = "00";
            }
            else
            {
                affichage = "01";
            }

            hmsms = hmsms + Drapo + affichage;
            string datetime = year + month + day + SemWeekDay;
            // The final frame is the prefix, then year, month, day and weekday, then zone, hour,
            // minute and seconds, then the AM/PM and 12/24 bytes, then "03".
            string cmd = "FF020C02" + datetime + hmsms + "03";
            using (PortCom com = new PortCom(InfosCapteur.NomPort[Program.SensorIndex]))
            {
                com.EnvoiT(cmd);
                com.ReceptionT();
            }
        }

        public override Boolean EcritNom(string value)
        {
            string cmd;
            string s;
            string tmp = null;

            // Only names of 2 to 15 characters are sent. Any other length returns false and the
            // port is never opened.
            if (value.Length > 1 && value.Length <= 15)
            {
                string[] hexchar = new string[value.Length];
                // Each character becomes one byte written as two hex digits. Encoding.ASCII
                // replaces characters outside ASCII with '?'.
                byte[] bytes = Encoding.ASCII.GetBytes(value);
                for (int i = 0; i < bytes.Length; i++)
                {
                    hexchar[i] = bytes[i].ToString("X2");
                }
                s = String.Concat(hexchar);
                // The hex text is padded with '0' characters to 30, giving a fixed 15-byte field.
                // For example, "AB" becomes "4142" followed by 26 zeros.
                int l = 30 - s.Length;
                for (int i = 0; i < l; i++)
                {
                    tmp = tmp + "0";
                }
                s = s + tmp;
                cmd = "FF02" + "100E" + s + "03";
                using (PortCom com = new PortCom(InfosCapteur.NomPort[Program.SensorIndex]))
                {
                    com.EnvoiT(cmd);
                    com.ReceptionT();
                }
                return true;
            }
            else
                return false;
        }

        public override void EcritPeriodeMem(eMem Periode)
        {
            string PeriodeMem;
            // 1 minute is sent as "01", 15 minutes as "0F" and 60 minutes as "0E". Any other value
            // falls back to "01".
            switch (Periode)
            {
                case eMem.Mem1Minute:
                    PeriodeMem = "01";
                    break;
                case eMem.Mem15Minutes:
                    PeriodeMem = "0F";
                    break;
                case eMem.Mem60Minutes:
                    PeriodeMem = "0E";
                    break;
                default:
                    PeriodeMem = "01";
                    break;
            }
            string cmd = "FF02" + "0216" + PeriodeMem + "03";
            using (PortCom com = new PortCom(InfosCapteur.NomPort[Program.SensorIndex]))
            {
                com.EnvoiT(cmd);
                com.ReceptionT();
            }
        }

        public override bool IsMem1Heure()
        {
            string s;
            Jour jour;
            using (PortCom com = new PortCom(InfosCapteur.NomPort[Program.SensorIndex]))
            {
                com.EnvoiT("FF021330010203040506FFFFFFFFFFFFFFFF1EC34203");
                jour = com.ReceptionT();
            }
            s = jour.DonneeStr();
            // The search for "1f" starts at index 1 and is case-sensitive. When no match is found,
            // i is -1 and the four characters are taken from index 1.
            int i = s.IndexOf("1f", 1);
            s = s.Substring(i + 2, 4);
            // The four characters after the marker decide the result. "000a" through "000d" in
            // lowercase return false, and anything else returns true.
            switch (s)
            {
                case "000a":
                case "000b":
                case "000c":
                case "000d":
                    return false;

                default:
                    return true;
            }
        }
    }
}
