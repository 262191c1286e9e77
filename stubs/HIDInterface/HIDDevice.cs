// Stand-in for the HIDInterface library, which needs Windows and which no package registry
// serves. The device path is the path of a Unix socket served by the sensor stand-in
// (stubs/Sensor): it first sends the VID and the PID, two bytes each, low byte first, and then
// both sides exchange 63-byte reports. Only the members the program calls are here.
using System;
using System.Net.Sockets;
using System.Threading;

namespace HIDInterface
{
    public class HIDDevice
    {
        public const int ReportLength = 63;

        public class ProductInfo
        {
            public int VID;
            public int PID;
        }

        public delegate void dataReceivedEvent(byte[] message);
        public event dataReceivedEvent dataReceived;

        public ProductInfo productInfo = new ProductInfo();
        public bool deviceConnected;

        Socket socket;

        public HIDDevice(string devicePath, bool useAsyncReads, bool openNow)
        {
            socket = new Socket(AddressFamily.Unix, SocketType.Stream, ProtocolType.Unspecified);
            socket.Connect(new UnixDomainSocketEndPoint(devicePath));
            byte[] ids = new byte[4];
            if (!ReadAll(socket, ids))
                throw new InvalidOperationException("No HID device at " + devicePath);
            productInfo.VID = ids[0] | ids[1] << 8;
            productInfo.PID = ids[2] | ids[3] << 8;
            deviceConnected = true;
            new Thread(ReadReports) { IsBackground = true }.Start();
        }

        /// <summary>
        /// Fills buffer from the socket; false when the other side has closed it.
        /// </summary>
        public static bool ReadAll(Socket socket, byte[] buffer)
        {
            int lu = 0;
            while (lu < buffer.Length)
            {
                int n = socket.Receive(buffer, lu, buffer.Length - lu, SocketFlags.None);
                if (n == 0)
                    return false;
                lu += n;
            }
            return true;
        }

        void ReadReports()
        {
            try
            {
                byte[] report = new byte[ReportLength];
                while (ReadAll(socket, report))
                    dataReceived?.Invoke((byte[])report.Clone());
            }
            catch (Exception)
            {
            }
            deviceConnected = false;
        }

        public void Write(byte[] data)
        {
            socket.Send(data);
        }

        public void Close()
        {
            deviceConnected = false;
            socket.Close();
        }
    }
}
