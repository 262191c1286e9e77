/*
 * Adapts a HIDInterface HIDDevice to BaseHIDCOM. Incoming reports are pushed by the device's
 * dataReceived event into the shared Datas queue, and only reports starting with the expected
 * report byte are kept. Send prefixes that byte, writes a 63-byte report and empties the queue.
 * SearchRecept and Recept then take queued reports and strip the report byte. The constructor
 * sends a Mod5 Stop command as soon as the device is opened.
 */
using System;
using System.Collections.Concurrent;
using HIDInterface;


namespace Cairsoft
{
    class HIDCom_HIDLIBRARY : BaseHIDCOM 
    {
        /// <summary>
        /// Report byte expected first in every incoming report and written first in every outgoing
        /// one. The constructor sets it to 0x00 for pic32 devices.
        /// </summary>
        byte First_Byte = 0x3F;

        /// <summary>
        /// Shared between AsyncReceive, which adds reports, and the read methods, which remove
        /// them. Send replaces it with an empty queue.
        /// </summary>
        ConcurrentQueue<byte[]> Datas = new ConcurrentQueue<byte[]>();

        private void AsyncReceive(byte[] data)
        {
           if (data.Length != 0)
            {
                if (data[0] == First_Byte)
                {
                    Datas.Enqueue(data);
                }
            }
        }

        private HIDDevice _device = null; 

        public HIDCom_HIDLIBRARY(string DeviceStr)
        {
            _device = new HIDDevice(DeviceStr, true, true);
            product = _device.productInfo.PID;

            // Devices with the pic32 vendor ID use report byte 0x00. Every other device uses 0x3F.
            if (_device.productInfo.VID == ConnectionHID.pic32_HIDVendorId)
            {
                First_Byte = 0x00;
            }

            _device.dataReceived += AsyncReceive;

            Esa.Mod5.Command4 CmdWritemod = new Esa.Mod5.Command4();
            CmdWritemod.Mode = Esa.Mod5.Cmd4Mode.Stop;
            Send(CmdWritemod.BuildCmd());
        }

        public override bool IsConnected()
        {
            if (_device == null)
                return false;
            else if (_device.deviceConnected)
                return true;
            else
                return false;
        }

        public override void Close() 
        {
            if (_device != null)
                _device.Close();
            _device = null;
           
            System.Threading.Thread.Sleep(100);
        }
        public override Boolean Send(byte[] data)
        {
            // The payload sits after the report byte in a fixed 63-byte buffer, so at most 62
            // bytes fit and a longer array makes Array.Copy throw.
            byte[] buffer = new byte[63];
            buffer[0] = First_Byte;
            Array.Copy(data,0,buffer,1, data.Length);
            WriteToFile("Send", data);
            // Emptying the queue drops unread replies, so the replies read afterwards come after
            // this send.
            Datas = new ConcurrentQueue<byte[]>();
            if(_device.deviceConnected)
            {
                _device.Write(buffer);
                System.Threading.Thread.Sleep(100);
                return true;
            }
            else
                return false;
        }

        public override Boolean EcritLitComm(byte[] cmd, out byte[] data)
        {
            // Makes up to 5 attempts. Each attempt sends the command and polls for about 5 seconds
            // for a reply whose command byte equals cmd[0]. A disconnect after a failed attempt
            // throws.
            int retry = 5;
            data = null;
            while (retry > 0)
            {
                DateTime start = DateTime.Now;
                if (Send(cmd) == true)
                {
                    do
                    {
                        if (SearchRecept(out data, cmd[0]))
                        {
                            return true;
                        }
                    }
                    while ((DateTime.Now.Subtract(start).Seconds) <= 5);
                }
                retry--;
                if (IsConnected() == false)
                    throw new InvalidOperationException("Device disconnected");
            }
            return false;
        }

        public override Boolean SearchRecept(out byte[] data, byte cmd)
        {
            data = null;
            // When the queue is empty, this waits 500 ms once before giving up.
            if (Datas.Count == 0)
            {
                System.Threading.Thread.Sleep(500);

                if (Datas.Count == 0)
                    return false;
            }

            byte[] tmp;
            while (Datas.Count > 0)
            {
                if (Datas.TryDequeue(out tmp) == true)
                {
                    WriteToFile("Read", tmp);
                    // Index 1 holds the command byte, just after the report byte. Frames with any
                    // other command byte are dropped, so a search can consume unrelated replies.
                    if (tmp[1] == cmd)
                    {
                        data = new byte[tmp.Length - 1];
                        Array.Copy(tmp, 1, data, 0, tmp.Length - 1);
                        return true;
                    }
                }
            }
            return false;

        }

        public override Boolean Recept(out byte[] data)
        {
            data = null;
            byte[] tmp;
            // Unlike SearchRecept, this returns the next queued frame whatever its command byte,
            // after at most one 500 ms wait.
            if (Datas.TryDequeue(out tmp) == false)
            {
                System.Threading.Thread.Sleep(500);
                if (Datas.TryDequeue(out tmp) == false)
                    return false;
            }
            WriteToFile("Read", tmp);
            data = new byte[tmp.Length - 1];
            Array.Copy(tmp, 1, data, 0, tmp.Length - 1);
            return true;

        }

    }
}
