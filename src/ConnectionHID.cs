/*
 * Reads and configures a HID sensor through the Esa.Mod5 command classes and a BaseHIDCOM channel.
 * Recuperation resets the per-sensor fields in InfosCapteur and then reads the device info
 * (command 0), the Cairsens block for one product ID, the name (command 12), the component
 * descriptions (command 2) and the archived records (command 3). It closes the channel in a
 * finally block. The archived records are loaded into InfosCapteur, written to a raw CSV file and
 * copied into per-component arrays. The write methods each open their own channel, send Mod5
 * commands and close it. Several of those commands are built with the byte order that the command
 * 0 reply stores in InfosCapteur.EndianType.
 */
using System.ComponentModel;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Cairsoft
{
    class ConnectionHID : BaseConnectionProtocol
    {
        /// <summary>
        /// Vendor and product IDs of the devices: the product IDs are compared with com.product,
        /// and the pic32 vendor ID selects the report byte in HIDCom_HIDLIBRARY.
        /// </summary>
        public const int msp430_HIDVendorId = 0x2047;
        public const int msp430_HID_Lumairtube = 0x0301;
        public const int msp430_HID_CairsensV2 = 0x0302;
        public const int msp430_HID_Particules = 0x0303;
        public const int pic32_HIDVendorId = 0x04D8;

        /// <summary>
        /// Set once when the instance is created. Every file written during one instance's reads
        /// shares this timestamp in its name, and appends to that file instead of starting a new
        /// one.
        /// </summary>
        DateTime StartDt = DateTime.Now;

        public override void Recuperation(BackgroundWorker worker)
        {
            InfosCapteur.AfficheParam1 = eAfficheParam1.Heure;
            InfosCapteur.AfficheParam2 = eAfficheParam2.ppb;

            InfosCapteur.ModeC[Program.SensorIndex] = 1;
            InfosCapteur.CoefPPB = 1;
            InfosCapteur.Afficheur[Program.SensorIndex] = false;
            InfosCapteur.SaisieNom[Program.SensorIndex] = true;

            InfosCapteur.InfoUtilisation[Program.SensorIndex] = false;
            InfosCapteur.Viellissement[Program.SensorIndex] = 0;
            InfosCapteur.cptCurrentSensorLife[Program.SensorIndex] = 0;
            InfosCapteur.cptMaxSensorLife[Program.SensorIndex] = 0;

            // MinValue stays in place if command 0 gets no reply, since only LectureCmd0 replaces
            // it.
            InfosCapteur.DtSensor = DateTime.MinValue;
            BaseHIDCOM com = BaseHIDCOM.CreateHIDCOM(InfosCapteur.NomPort[Program.SensorIndex]);
            try
            {
                InfosCapteur.Mesures.Clear();
                // Command 0 must come first because it sets InfosCapteur.EndianType, which the
                // Cairsens, archive-period and archive-data commands pass to BuildCmd.
                LectureCmd0(com);
                // The sensor-life block is read only for the CairsensV2 product ID. For other
                // products the aging and life fields keep the zero values set above.
                if ( (com.product == msp430_HID_CairsensV2))
                {
                    LectureCairsens2000(com);
                }
                LectureNom(com);
                LectureDonnéesMem(com, worker);
            }
            finally
            {
                com.Close();
            }
        }

        public override bool IsMem1Heure()
        {
            // This protocol always reports true, whatever the device's archive period is.
            return true;
        }

        public override void EcritPeriodeMem(eMem Periode)
        {
            BaseHIDCOM com = BaseHIDCOM.CreateHIDCOM(InfosCapteur.NomPort[Program.SensorIndex]);
            Esa.Mod5.Command6 cmd = new Esa.Mod5.Command6();
            cmd.Action = Esa.Mod5.ActionsTable.SetArchivePeriod;
            cmd.Option1 = 0;
            // Option2 carries the period in minutes: 1, 15 or 60, with 1 for any other value.
            switch (Periode)
            {
                case eMem.Mem1Minute:
                    cmd.Option2 = 1;
                    break;
                case eMem.Mem15Minutes:
                    cmd.Option2 = 15;
                    break;
                case eMem.Mem60Minutes:
                    cmd.Option2 = 60;
                    break;
                default:
                    cmd.Option2 = 1;
                    break;
            }
            com.Send(cmd.BuildCmd(InfosCapteur.EndianType));

            // The archive is cleared after the period is changed, so records stored at the old
            // period are not read back with the new spacing.
            Esa.Mod5.Command6 cmd2 = new Esa.Mod5.Command6();
            cmd2.Action = Esa.Mod5.ActionsTable.DeleteArchivesData;

            com.Send(cmd2.BuildCmd(InfosCapteur.EndianType));
            com.Close();
        }

        public override Boolean EcritNom(string value)
        {
            byte[] cmds;
            byte[] outputs;
            Esa.Mod5.Command12 Cmd12 = new Esa.Mod5.Command12();
            // With Write set, command 12 carries the new name. LectureNom sends the same command
            // without Write to read the name back.
            Cmd12.Write = true;
            Cmd12.NewIdentity = value;
            cmds = Cmd12.BuildCmd();
            BaseHIDCOM com = BaseHIDCOM.CreateHIDCOM(InfosCapteur.NomPort[Program.SensorIndex]);
            // Returns false when no reply arrives. The channel is closed on both paths.
            if (com.EcritLitComm(cmds, out outputs) == false)
            {
                com.Close();
                return false;
            }
            com.Close();

            return true;
        }

        public Boolean LectureNom(BaseHIDCOM com)
        {
            byte[] cmds;
            byte[] outputs;
            Esa.Mod5.Command12 Cmd12 = new Esa.Mod5.Command12();
            cmds = Cmd12.BuildCmd();

            if (com.EcritLitComm(cmds, out outputs) == false)
            {
                return false;
            }
            Esa.Mod5.RepCommand12 CmdRep12 = new Esa.Mod5.RepCommand12(outputs);
            InfosCapteur.Nom[Program.SensorIndex] = CmdRep12.Identify;
            return true;

        }

        public override void EcritDateTime(DateTime value, edtZone Zone, edtDrapeau Drapeau, edtFlag2412 Aff)
        {
            // The hour is shifted so it agrees with the flag. With AM, 14:00 becomes 02:00; with
            // PM, 09:00 becomes 21:00. The zone and 12/24 arguments are not used by this protocol.
            if (Drapeau == edtDrapeau.AM)
            {
                // Is 12 hour format, drapeau = AM
                if (value.Hour >= 12)
                    value = value.AddHours(-12);
            }
            if (Drapeau == edtDrapeau.PM)
            {
                // Is 12 hour format, drapeau = PM
                if (value.Hour < 12)
                    value = value.AddHours(12);
            }

            Esa.Mod5.Command1 CmdWrite = new Esa.Mod5.Command1();
            CmdWrite.Dt = value;
            Esa.Mod5.Command6 cmd2 = new Esa.Mod5.Command6();
            cmd2.Action = Esa.Mod5.ActionsTable.DeleteArchivesData;
            BaseHIDCOM com = BaseHIDCOM.CreateHIDCOM(InfosCapteur.NomPort[Program.SensorIndex]);
            // The archive is cleared before the new clock is written, so records stamped under the
            // old time do not remain.
            com.Send(cmd2.BuildCmd(InfosCapteur.EndianType));
            com.Send(CmdWrite.BuildCmd(InfosCapteur.EndianType));
            com.Close();
        }

        public override void EcritAffichage(eAfficheParam1 param1, eAfficheParam2 param2)
        {
        }

        /// <summary>
        /// Turns one archive frame into timestamped values. Value i is stamped rep.Dt plus i times
        /// PeriodeArchive minutes, so a frame starting at 10:00 with a period of 15 and Nb = 3
        /// gives 10:00, 10:15 and 10:30.
        /// </summary>
        void ChargeDonneeMem(Esa.Mod5.RepCommand3 rep)
        {
            int i = 0;
            DateTime dt = rep.Dt;
            // A zero or negative period gives no time step, so the frame is skipped. It is not
            // loaded and not logged.
            if (rep.PeriodeArchive <= 0)
                return;
            for (i = 0; i < rep.Nb; i++)
            {
                InfosCapteur.ChargeInfoCapteur(dt, rep.Values[i], rep.CurrentCmp);
                // RecupData ends up holding the latest timestamp loaded, or the end time from
                // command 10 if that is later.
                if (dt > InfosCapteur.RecupData)
                    InfosCapteur.RecupData = dt;
                dt = dt.AddMinutes(rep.PeriodeArchive);
            }
            string s = "";
            // Appends a trace of each frame to a file named from StartDt, with a relative path.
            // Each trace gives the component number, the start time and period, and the raw values
            // separated by spaces.
            using (System.IO.StreamWriter file = new System.IO.StreamWriter("datamem"+StartDt.ToString("yyyyMMdd_HHmmss")+".txt", true))
            {
                file.WriteLine("Mesure n°" + rep.CurrentCmp.ToString());
                file.WriteLine(rep.Dt.ToString() + " per " + rep.PeriodeArchive);
                for (i = 0; i < rep.Nb; i++)
                {
                    if (i > 0)
                        s += " ";
                    s += rep.Values[i];
                }
                file.WriteLine(s);
            }
        }

        public void LectureDonnéesMem(BaseHIDCOM com, BackgroundWorker worker)
        {
            byte[] outputs;
            // This record count is used for progress only when command 10 gets no reply. Otherwise
            // the device's own count replaces it.
            int nbRecords = 0x38BF;
            worker.ReportProgress(0);

            Esa.Mod5.Command10 Cmd10 = new Esa.Mod5.Command10();
            if (com.EcritLitComm(Cmd10.BuildCmd(), out outputs) == true)
            {
                Esa.Mod5.RepCommand10 CmdRep10 = new Esa.Mod5.RepCommand10(outputs, InfosCapteur.EndianType);
                InfosCapteur.ModeC[Program.SensorIndex] = CmdRep10.Periode;
                InfosCapteur.RecupData = CmdRep10.End;
                nbRecords = CmdRep10.nbRecords;
            }

            Dictionary<int, Esa.Mod5.RepCommand2> Infos = new Dictionary<int, Esa.Mod5.RepCommand2>();
            Esa.Mod5.Command2 Cmd2 = new Esa.Mod5.Command2();
            if (com.Send(Cmd2.BuildCmd()) == true)
            {
                // A frame that arrives raises retry to 10. Each empty poll lowers it, and reaching
                // 0 resends command 2 and resets it. The loop therefore ends only after the last
                // component's description or when the device disconnects.
                int retry = 5;
                while (retry > 0)
                {
                    if (com.SearchRecept(out outputs, 0x02) == true)
                    {
                        retry = 10;
                        Esa.Mod5.RepCommand2 CmdRep2 = new Esa.Mod5.RepCommand2(outputs, InfosCapteur.EndianType);
                        // Later frames of the same description are appended until AddFrame reports
                        // it complete, or until Recept finds nothing more.
                        while ((com.Recept(out outputs)) == true)
                        {
                            if (CmdRep2.AddFrame(outputs,InfosCapteur.EndianType) == true)
                                break;
                        }
                        Infos[(int)CmdRep2.CurrentCmp] = CmdRep2;
                        InfosCapteur.ListNom[(int)CmdRep2.CurrentCmp] = CmdRep2.Nom;
                        InfosCapteur.ParaCount[Program.SensorIndex] = InfosCapteur.ListNom.Count;
                        InfosCapteur.ParaName[Program.SensorIndex, (int)CmdRep2.CurrentCmp] = CmdRep2.Nom;
                        InfosCapteur.ParaUnit[Program.SensorIndex, (int)CmdRep2.CurrentCmp] = CmdRep2.Unit;
                        InfosCapteur.ListUnit[(int)CmdRep2.CurrentCmp] = CmdRep2.Unit;
                        // Component 0's first range value becomes the measuring range.
                        if (CmdRep2.CurrentCmp == 0)
                            InfosCapteur.GammeMesure = CmdRep2.Range[0];
                        // Descriptions arrive in component order, and the one whose CurrentCmp
                        // reaches LastCmp ends the loop.
                        if (!(CmdRep2.CurrentCmp < CmdRep2.LastCmp))
                        {
                            break;
                        }
                    }
                    else
                    {
                        retry--;
                        if (retry == 0)
                        {
                            com.Send(Cmd2.BuildCmd());
                            System.Threading.Thread.Sleep(200);
                            retry = 10;
                        }
                    }
                    if (com.IsConnected() == false)
                        throw new InvalidOperationException("Device disconnected");
                }
            }
            Esa.Mod5.Command3 Cmd3 = new Esa.Mod5.Command3();
            int nb = 0;
            if (com.Send(Cmd3.BuildCmd(InfosCapteur.EndianType)) == true)
            {
                Boolean FirstFrame = false;
                int lastProgress = 0;
                DateTime start = DateTime.Now;
                while (true)
                {
                    if (com.IsConnected() == false)
                        throw new InvalidOperationException("Device disconnected");

                    // Before the first frame arrives, each 5 s of silence resends command 3 and
                    // restarts the timer. Once frames have arrived, each frame restarts the timer
                    // and 30 s of silence throws.
                    if (com.SearchRecept(out outputs, 0x03) == false) 
                    {
                        if (DateTime.Now.Subtract(start).TotalSeconds > 5)
                        {
                            if (FirstFrame == false)
                            {
                                com.Send(Cmd3.BuildCmd(InfosCapteur.EndianType));
                                start = DateTime.Now;
                            }
                            else
                            {
                                if (DateTime.Now.Subtract(start).TotalSeconds > 30)
                                {
                                    throw new InvalidOperationException("Device disconnected");
                                }
                            }
                        }
                    }
                    else
                    {
                        FirstFrame = true;
                        start = DateTime.Now;
                        Esa.Mod5.RepCommand3 CmdRep3 = new Esa.Mod5.RepCommand3(outputs, InfosCapteur.EndianType);
                        // A frame with no values marks the end of the archive.
                        if (CmdRep3.Nb == 0)
                        {
                            break;
                        }
                        ChargeDonneeMem(CmdRep3);
                        // Only component 0 frames advance the progress count, so each timestamp is
                        // counted once. For example, 500 of 2000 records gives 25. The value is
                        // capped at 99 so that 100 is reported only after the CSV is written.
                        if (CmdRep3.CurrentCmp == 0)
                        {
                            nb += CmdRep3.Nb;
                            if (nbRecords > 0)
                            {
                                int progress = nb * 100 / nbRecords;
                                if (progress > 99)
                                    progress = 99;
                                if (lastProgress != progress)
                                    worker.ReportProgress(progress);
                                lastProgress = progress;
                            }
                        }
                    }
                }
            }
     
            // The raw CSV is named from the device reference and StartDt and is opened in append
            // mode. Its header row is "Date," followed by each component name and a comma.
            using (System.IO.StreamWriter file = new System.IO.StreamWriter(@Program.DataPath+"Raw_"+InfosCapteur.RefDevice[Program.SensorIndex] + "(" + StartDt.ToString("yyyyMMdd_HHmmss") + ").csv", true))
            {
                InfosCapteur.ParaCount[Program.SensorIndex] = InfosCapteur.ListNom.Count;
                InfosCapteur.TotalValue[Program.SensorIndex] = InfosCapteur.Mesures.Count;
                string head = "Date,";
                int cpt = 0;
                foreach (KeyValuePair<int, string> t in InfosCapteur.ListNom)
                {
                    head += t.Value + ",";
                    InfosCapteur.ParaName[Program.SensorIndex, cpt] = t.Value;
                    var substr = new[] { ")", "(" ," "};
                    // A name such as "NO2 (ppb)" splits into "NO2" and "ppb", which become the
                    // name and the unit. A name with no second token gets the unit "ppb". Slots
                    // are filled in the order ListNom enumerates.
                    var li = t.Value.Split(substr, StringSplitOptions.RemoveEmptyEntries);
                    foreach (string tmp in li)
                    {
                        InfosCapteur.ParaName[Program.SensorIndex, cpt] = li[0];
                        if (li.Length >= 2)
                            InfosCapteur.ParaUnit[Program.SensorIndex, cpt] = li[1];
                        else
                            InfosCapteur.ParaUnit[Program.SensorIndex, cpt] = "ppb";
                    }
                    cpt++;
                }
                file.WriteLine(head);
                double maxkey = 0;
                // maxkey is the highest component number present in any measurement. It fixes how
                // many columns each row gets.
                foreach (InfosCapteur.Mesure mesure in InfosCapteur.Mesures)
                {
                    double key = mesure.values.Keys.Max(p => p);
                    if (key > maxkey)
                        maxkey = key;

                }
                int cpt3 = 0;
                // This pass creates each component's value and timestamp arrays, sized to the
                // total number of measurements. It runs before the fill pass below so that every
                // slot exists when it is written.
                foreach (InfosCapteur.Mesure mesure in InfosCapteur.Mesures)
                {
                    for (int i = 0; i <= Convert.ToInt32(maxkey); i++)
                    {
                        if (mesure.values.ContainsKey(i))
                        {
                            InfosCapteur.DataValue1[Program.SensorIndex, i] = new double[InfosCapteur.Mesures.Count];
                            InfosCapteur.TimeStamp[Program.SensorIndex, i] = new DateTime[InfosCapteur.Mesures.Count];
                        }
                    }
                    cpt3++;
                }
                cpt3 = 0;
                foreach (InfosCapteur.Mesure mesure in InfosCapteur.Mesures)
                {
                    head = mesure.dt.ToString("yyyy/MM/dd-HH:mm") +",";
                    // Each row has one cell per component from 0 to maxkey. A component absent
                    // from a measurement leaves an empty cell, so the columns stay aligned with
                    // the header. The value arrays are indexed by measurement position cpt3.
                    for (int i = 0; i <= Convert.ToInt32(maxkey); i++)
                    {
                        if (mesure.values.ContainsKey(i))
                        {
                            head += mesure.values[i].ToString();
                            InfosCapteur.DataValue1[Program.SensorIndex, i][cpt3] = mesure.values[i];
                            InfosCapteur.TimeStamp[Program.SensorIndex, i][cpt3] = mesure.dt;
                        }
                        head += ",";
                    }
                    cpt3++;
                    file.WriteLine(head);
                    // After the loop, DataValue holds only the last row written.
                    InfosCapteur.DataValue[Program.SensorIndex] = head;
                }
            }

            worker.ReportProgress(100);
        }

        

        public void LectureCmd0(BaseHIDCOM com)
        {
            byte[] cmds;
            byte[] outputs;
            Esa.Mod5.Command0 cmd0 = new Esa.Mod5.Command0();
            cmds = cmd0.BuildCmd();
            if (com.EcritLitComm(cmds, out outputs) == true)
            {
                Esa.Mod5.RepCommand0 rep0 = new Esa.Mod5.RepCommand0(outputs);
                InfosCapteur.ModeC[Program.SensorIndex] = rep0.PeriodeArchive;
                InfosCapteur.Version[Program.SensorIndex] = rep0.Soft;
                // The reference is built only when none is stored yet. The raw serial is used when
                // every character is a letter or digit; otherwise the decoded serial is used.
                if (String.IsNullOrEmpty(InfosCapteur.RefDevice[Program.SensorIndex]))
                {
                    Boolean ascii = true;
                    for (int i = 0; i < rep0.Serial.Length; i++)
                    {
                        if (Char.IsLetterOrDigit(rep0.Serial[i]))
                        {
                        }
                        else
                            ascii = false;
                    }
                    if (ascii)
                        InfosCapteur.RefDevice[Program.SensorIndex] = InfosCapteur.Product[Program.SensorIndex] + " " + rep0.Serial;
                    else
                        InfosCapteur.RefDevice[Program.SensorIndex] = InfosCapteur.Product[Program.SensorIndex] + " " + rep0.SerialDecode;
                }
                // The byte order and device clock are stored here for the later reads to use.
                InfosCapteur.EndianType = rep0.EndianType;
                InfosCapteur.DtSensor = rep0.Dt;
            }
        }

        public void LectureCairsens2000(BaseHIDCOM com)
        {
            byte[] cmds;
            byte[] outputs;
            Esa.Mod5.Cairsens.CairSensCmd2000 cmdcairs2000 = new Esa.Mod5.Cairsens.CairSensCmd2000();
            cmds = cmdcairs2000.BuildCmd(InfosCapteur.EndianType);
            if (com.EcritLitComm(cmds, out outputs) == true)
            {
                Esa.Mod5.Cairsens.CairSensRep2000 cmdcairs = new Esa.Mod5.Cairsens.CairSensRep2000(outputs, InfosCapteur.EndianType);
                if (cmdcairs.Sensorlife)
                {
                    InfosCapteur.cptMaxSensorLife[Program.SensorIndex] = (int)cmdcairs.MaxCapteurFct;
                    InfosCapteur.cptCurrentSensorLife[Program.SensorIndex] = cmdcairs.HeuresdeFonctionnement_Capteur;
                    // Aging is the percentage of maximum operating hours used, in integer
                    // arithmetic and clamped to 0 to 100. For example, 1500 hours of 6000 gives
                    // 25.
                    int aging = cmdcairs.HeuresdeFonctionnement_Capteur;
                    aging *= 100;
                    aging /= (int)cmdcairs.MaxCapteurFct;
                    if (aging < 0)
                        aging = 0;
                    if (aging > 100)
                        aging = 100;

                    InfosCapteur.Viellissement[Program.SensorIndex] = aging;
                    // The life counters first hold operating hours, then are overwritten with
                    // ExpoMax and ExpoCurrent. The hour values end up used only for the aging
                    // percent.
                    InfosCapteur.cptMaxSensorLife[Program.SensorIndex] = (int)cmdcairs.ExpoMax;
                    InfosCapteur.cptCurrentSensorLife[Program.SensorIndex] = (int)cmdcairs.ExpoCurrent;
                    InfosCapteur.InfoUtilisation[Program.SensorIndex] = true;
                }
            }
        }
    }
}
