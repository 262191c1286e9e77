using System;

namespace Cairsoft
{
    /// <summary>
    /// A USB HID link to a sensor: 63-byte reports, the first byte being the report byte.
    /// </summary>
    abstract class BaseHIDCOM
    {
        /// <summary>
        /// USB product ID of the open device.
        /// </summary>
        public int product;

        public static BaseHIDCOM CreateHIDCOM(string DeviceStr)
        {
            return new HIDCom_HIDLIBRARY(DeviceStr);
        }

        public abstract bool IsConnected();
        public abstract void Close();
        public abstract Boolean Send(byte[] data);
        public abstract Boolean EcritLitComm(byte[] cmd, out byte[] data);
        public abstract Boolean SearchRecept(out byte[] data, byte cmd);
        public abstract Boolean Recept(out byte[] data);

        /// <summary>
        /// Logs a HID frame, sent or read.
        /// </summary>
        public void WriteToFile(string sens, byte[] data)
        {
            ToolBox.EcrireLog("HID " + sens + " " + BitConverter.ToString(data));
        }

        /// <summary>
        /// Logs a serial frame, sent or read.
        /// </summary>
        public static void WriteToFileDDP(string sens, byte[] data)
        {
            ToolBox.EcrireLog("DDP " + sens + " " + BitConverter.ToString(data));
        }
    }
}
