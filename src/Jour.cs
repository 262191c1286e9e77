using System;

namespace Cairsoft
{
    /// <summary>
    /// One frame read from the serial line.
    /// </summary>
    class Jour
    {
        public byte[] Donnee;

        public Jour(byte[] donnee)
        {
            Donnee = donnee;
        }

        /// <summary>
        /// The frame's bytes as lowercase hex, two digits a byte.
        /// </summary>
        public string DonneeStr()
        {
            return Convert.ToHexString(Donnee).ToLowerInvariant();
        }
    }
}
