using System;
using System.ComponentModel;

namespace Cairsoft
{
    /// <summary>
    /// What the program does with a sensor, whatever the link: ConnectionHID for USB HID,
    /// ConnectionData for the serial line.
    /// </summary>
    abstract class BaseConnectionProtocol
    {
        public abstract void Recuperation(BackgroundWorker worker);
        public abstract void EcritAffichage(eAfficheParam1 param1, eAfficheParam2 param2);
        public abstract void EcritDateTime(DateTime value, edtZone Zone, edtDrapeau Drapeau, edtFlag2412 Aff);
        public abstract Boolean EcritNom(string value);
        public abstract void EcritPeriodeMem(eMem Periode);
        public abstract bool IsMem1Heure();
    }
}
