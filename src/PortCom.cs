using System;
using System.IO.Ports;

namespace Cairsoft
{
    /// <summary>
    /// The serial line to a sensor, 9600 baud 8N1 as GartenexUart.GetSerial sets it. It is
    /// opened by EnvoiT or by the caller.
    /// </summary>
    class PortCom : SerialPort
    {
        public PortCom(string portName) : base(portName, 9600, Parity.None, 8, StopBits.One)
        {
            Handshake = Handshake.None;
            ReadTimeout = 1000;
            WriteTimeout = 1000;
        }

        /// <summary>
        /// Sends the bytes that the hex string spells, "FF0203" giving FF 02 03.
        /// </summary>
        public void EnvoiT(string hex)
        {
            if (!IsOpen)
                Open();
            DiscardInBuffer();
            byte[] data = Convert.FromHexString(hex);
            BaseHIDCOM.WriteToFileDDP("Send", data);
            Write(data, 0, data.Length);
        }

        /// <summary>
        /// Reads one reply frame, FF 02 L ... 3 + L bytes in all. Throws TimeoutException when the
        /// sensor stops answering for ReadTimeout ms.
        /// </summary>
        public Jour ReceptionT()
        {
            byte previous = 0;
            byte current = 0;
            while (!(previous == GartenexUart.SYNC && current == GartenexUart.STX))
            {
                previous = current;
                current = (byte)ReadByte();
            }
            int length = ReadByte();
            byte[] trame = new byte[3 + length];
            trame[0] = previous;
            trame[1] = current;
            trame[2] = (byte)length;
            for (int i = 3; i < trame.Length; i++)
                trame[i] = (byte)ReadByte();
            BaseHIDCOM.WriteToFileDDP("Read", trame);
            return new Jour(trame);
        }
    }
}
