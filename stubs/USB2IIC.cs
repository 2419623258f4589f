// Stand-in for the vendor's USB2IIC USB-to-I2C bridge (a Windows COM component that can't be had here)
// and for the ACover behind it: device 0x2A (module 0, the logo) and 0x2B (module 1, LEDs and keys),
// each a register file that keeps what is written, one cover for every bridge object.
// Register 1 holds the module's LED count; register 2 of 0x2B is the key register (1, 2 or 3 while down).
using System;
using System.Collections.Generic;

namespace USB2IIC
{
    public delegate void BridgeConnectEventHandler(string BridgeID, string str);

    public class USB2IICcom_EXEClass
    {
        const string AttachedID = "USB2IIC-1";
        const int ACK = 0x22, NACK = 0x20;
        static readonly Dictionary<int, byte[]> Devices = new Dictionary<int, byte[]>
        {
            { 0x2A, Module(4) }, { 0x2B, Module(6) }
        };

        public event BridgeConnectEventHandler BridgeConnect;

        static byte[] Module(byte ledCount)
        {
            byte[] regs = new byte[256];
            regs[1] = ledCount;
            return regs;
        }

        // Enumerates the bridges: raises BridgeConnect once for the one attached, with its id and version.
        public void EnumBridge()
        {
            BridgeConnect?.Invoke(AttachedID, "1.0");
        }

        public int ReadIICdataReg(string BridgeID, int DeviceAddress, byte[] RegAddress, int Count, ref object Data)
        {
            if (BridgeID != AttachedID || !Devices.TryGetValue(DeviceAddress, out byte[] regs)) return NACK;
            byte[] read = new byte[Count];
            Array.Copy(regs, RegAddress[0], read, 0, Count);
            Data = read;
            return ACK;
        }

        public object SendIICdata(string BridgeID, int DeviceAddress, byte[] Data)
        {
            if (BridgeID != AttachedID || !Devices.TryGetValue(DeviceAddress, out byte[] regs)) return NACK;
            Array.Copy(Data, 1, regs, Data[0], Data.Length - 1);
            return ACK;
        }
    }
}
