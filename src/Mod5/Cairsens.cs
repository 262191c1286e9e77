using System;

namespace Esa.Mod5.Cairsens
{
    /// <summary>
    /// Command 0x2000: sensor life and exposure figures.
    /// </summary>
    class CairSensCmd2000
    {
        public byte[] BuildCmd(EndianType endian)
        {
            return new byte[] { 0x20, 0x00 };
        }
    }

    class CairSensRep2000
    {
        public bool Sensorlife;
        public UInt32 MaxCapteurFct;
        public int HeuresdeFonctionnement_Capteur;
        public UInt32 ExpoMax;
        public UInt32 ExpoCurrent;

        /// <summary>
        /// Byte 2 tells whether the figures are there: maximum operating hours, operating hours,
        /// maximum exposure and exposure, each a UInt32.
        /// </summary>
        public CairSensRep2000(byte[] data, EndianType endian)
        {
            Sensorlife = data[2] != 0;
            MaxCapteurFct = ConvertFromBin.ToUInt32(data, 3, endian);
            HeuresdeFonctionnement_Capteur = (int)ConvertFromBin.ToUInt32(data, 7, endian);
            ExpoMax = ConvertFromBin.ToUInt32(data, 11, endian);
            ExpoCurrent = ConvertFromBin.ToUInt32(data, 15, endian);
        }
    }
}
