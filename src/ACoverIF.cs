/*
 * Drives LEDs on two I2C devices through a USB-to-I2C bridge and reports key presses to a window.
 * Init enumerates the bridge and waits up to 3 s for the connect callback, which stores the bridge
 * ID that every later read and write uses; only then does it start the polling timer. Each poll
 * reads a key byte from device 0 and posts user messages to the window given to
 * RegisterEventWindow. The LED calls pack five bytes and write them to that LED's register block,
 * but only after EnableDefaultBehavior has cleared the flag for that module.
 */
using System;
using System.Timers;
using USB2IIC;
using System.Runtime.InteropServices;

namespace ACoverIF
{
    /// <summary>
    /// Local result codes: S_OK is 0, E_FAIL 1 and E_ABORT 2.
    /// </summary>
    public enum HRESULT
    {
        S_OK = 0,
        E_FAIL   ,
        E_ABORT
    }

public class ACoverIF
{

    IntPtr EventWindow;
    USB2IIC.USB2IICcom_EXEClass Bridge;

    /// <summary>
    /// Polling interval in ms; it is read in the constructor and again in Init, so a change takes
    /// effect on the next Init.
    /// </summary>
    public double poling_time = 500.0;

    // DLL Import instance 
    [DllImport("user32.dll", EntryPoint = "PostMessage")]
    private static extern IntPtr PostMessage(IntPtr hWnd, uint Msg, IntPtr wParam, IntPtr lParam);

    /// <summary>
    /// Only bounds how long Init waits for enumeration; its Elapsed handler sets TIMEUP.
    /// </summary>
    private Timer EnumTimer = new Timer();
	
    private bool TIMEUP = false;

    private Timer PolingTimer = new Timer();

    private int OLD_STATUS;

    public byte Tap;
    public byte Tap_device;

    // For USB2IIC Connect
    private bool ENUMD = false;

    /// <summary>
    /// Each RapRead copies into the start of this buffer, so callers must take the bytes before the
    /// next read, including the one made by the polling timer.
    /// </summary>
    private byte[] ReadIICdata = new byte[100];
    /// <summary>
    /// Set by OnBridgeConnect and passed to every bridge read and write.
    /// </summary>
    private string ID = "";

    public bool default_behavior_enable = true;
    public bool default_behavior_logo_enable = true;

    public ACoverIF()
    {
        EnumTimer.Elapsed += new ElapsedEventHandler(EnumTimer_Elapsed);
        PolingTimer.Elapsed += new System.Timers.ElapsedEventHandler(PolingTimer_Elapsed);
        // Polling stays disabled until Init has found a bridge.
        PolingTimer.Interval = poling_time;
        PolingTimer.Enabled = false;
    }

    private void PolingTimer_Elapsed(object sender, System.Timers.ElapsedEventArgs e)
    {
        byte keyStatus;
        // On a failed read, 0xff matches none of the branches below, so nothing is posted.
        if (RapRead(1, 0x2, 1))
        {
            keyStatus = ReadIICdata[0];
        }
        else keyStatus = 0xff;

        // Status 1 posts wParam 0, 2 posts wParam 1, and 3 posts both, in that order; any other
        // value posts nothing.
        if (keyStatus == 1)
        {
                PostMessage(EventWindow, 0x0400 + 1, (IntPtr)0x0, (IntPtr)0);
        }
        else if (keyStatus == 2)
        {
            PostMessage(EventWindow, 0x0400 + 1, (IntPtr)0x1, (IntPtr)0);
        }
        else if (keyStatus == 3)
        {
                PostMessage(EventWindow, 0x0400 + 1, (IntPtr)0x0, (IntPtr)0);
                PostMessage(EventWindow, 0x0400 + 1, (IntPtr)0x1, (IntPtr)0);
        }

    }

private void EnumTimer_Elapsed(object sender, ElapsedEventArgs e)
	{
		TIMEUP = true;
	}

	// Api
	public HRESULT Init()
	{
		// The connect handler is attached before EnumBridge so that the callback that sets ENUMD
		// is not missed.
		Bridge = new USB2IIC.USB2IICcom_EXEClass();
		Bridge.BridgeConnect += OnBridgeConnect;
		ENUMD = false;
		TIMEUP = false;
		EnumTimer.Interval = 3000;
		EnumTimer.Start();
		Bridge.EnumBridge();
		while (!ENUMD && !TIMEUP) System.Threading.Thread.Sleep(10);
		EnumTimer.Stop();
		if (!ENUMD) return HRESULT.E_FAIL;
		PolingTimer.Interval = poling_time;
		PolingTimer.Enabled = true;
		return HRESULT.S_OK;
	}

	public void Uninit()
	{
		// Drops the bridge and forces a collection before polling is stopped.
		Bridge = null;
		GC.GetTotalMemory(true);
        PolingTimer.Enabled = false;
        PolingTimer.Stop();
    }
	
	// Api
	public HRESULT EnableDefaultBehavior(bool enable, double deviceModule)
	{
        byte[] writebuf = new byte[1];
        // The flags are inverted relative to enable: true writes 1 to register 0x00 and clears the
        // flag. Module 0 uses the logo flag and any other value uses default_behavior_enable. The
        // flag changes even if the write fails.
        if (enable)
        {
            writebuf[0] = 1;
            if (deviceModule == 0) default_behavior_logo_enable = false;
            else default_behavior_enable = false;
        }
        else
        {
            writebuf[0] = 0;
            if (deviceModule == 0) default_behavior_logo_enable = true;
            else default_behavior_enable = true;
        }
        if (RapWrite((int)deviceModule, 0x00, 1, writebuf))
        {
            return HRESULT.S_OK;
        }
        else return HRESULT.E_FAIL;
	}
	
	// Api
	public void RegisterEventWindow(IntPtr hwnd)
	{
		EventWindow = hwnd;
	}

    // Api
    public double LedCount(double deviceModule)
	{
		// Returns 0 on a failed read, the same value as a count of zero.
		if (RapRead((int)deviceModule, 0x1, 1) == true)
		{
			return ReadIICdata[0];
		}
		else return 0;
	}

    // Api
    // Brightness = 1.0 ~ 63.0
    // TransitionMs = 16.0 ~ 4096.0
    // OnMs = 16.0 ~ 4096.0
    // OffMs = 16.0 ~ 4096.0
    public HRESULT LedLightCycle(double deviceModule, double ledId, byte brightnessOn, short transitionMs, short onMs, short offMs)
	{
        byte[] writebuf = new byte[5];
        // A module whose flag is still true, or a module other than 0 or 1, gets E_ABORT.
        if (((default_behavior_logo_enable == false) && (deviceModule == 0)) ||
            ((default_behavior_enable == false) && (deviceModule == 1)))
        {
            // Module 0 accepts LEDs below 4 and module 1 below 6; any other LED gets E_FAIL.
            if (((deviceModule == 0) && (ledId < 4)) ||
                ((deviceModule == 1) && (ledId < 6)))
            {
                // Any nonzero brightness is sent as full 0x3F, and zero leaves the byte at 0.
                if (brightnessOn != 0) writebuf[0] = 0x3F;
                // Converts the time to 256 / (ms / 16): 512 ms gives 8 and 4096 ms gives 1.
                if (transitionMs > 4096) transitionMs = 4096;
                else transitionMs = (short)(256.0 / (transitionMs / 16.0));
                writebuf[1] = (byte)transitionMs;

                // Counts in 16 ms units, capped at 255: 1000 ms gives 62.
                onMs = (short)(onMs / 16);
                if (onMs > 255) onMs = 255;
                writebuf[2] = (byte)onMs;

                offMs = (short)(offMs / 16);
                if (offMs > 255) offMs = 255;
                writebuf[3] = (byte)offMs;

                // Mode byte for a repeating cycle; LedLight sends 0x82 instead.
                writebuf[4] = 0x81;

                // Each LED has five registers starting at 3, so LED 2 is written at register 13.
                if (RapWrite((int)deviceModule, (byte)(ledId * 5 + 3), 5, writebuf))
                {
                    return HRESULT.S_OK;
                }
                else return HRESULT.E_FAIL;
            }
            else return HRESULT.E_FAIL;
        }
        else return HRESULT.E_ABORT;
	}
	
	// Api
	// Brightness = 1.0 ~ 63.0
	// KeepMs = 16.0 ~ 4096.0
	// TransitionMs = 16.0 ~ 4096.0
	public HRESULT LedLight(double deviceModule, double ledId, byte brightnessNew, short keepMs, short transitionMs)
	{
        byte[] writebuf = new byte[5];
        if (((default_behavior_logo_enable == false) && (deviceModule == 0)) ||
            ((default_behavior_enable == false) && (deviceModule == 1)))
        {
            if (((deviceModule == 0) && (ledId < 4)) ||
                ((deviceModule == 1) && (ledId < 6)))
            {
                if (brightnessNew != 0) writebuf[0] = 0x3F;
                if (transitionMs > 4096) transitionMs = 4096;
                else transitionMs = (short)(256.0 / (transitionMs / 16.0));
                writebuf[1] = (byte)transitionMs;

                keepMs = (short)(keepMs / 16);
                if (keepMs > 255) keepMs = 255;
                writebuf[2] = (byte)keepMs;
                // The same keep time goes into both time bytes.
                writebuf[3] = (byte)keepMs;

                writebuf[4] = 0x82;

                if (RapWrite((int)deviceModule, (byte)(ledId * 5 + 3), 5, writebuf))
                {
                    return HRESULT.S_OK;
                }
                else return HRESULT.E_FAIL;
            }
            else return HRESULT.E_FAIL;
        }
        else return HRESULT.E_ABORT;
	}

    /// <summary>
    /// Bridge callback; setting ENUMD ends the wait in Init.
    /// </summary>
    void OnBridgeConnect(string BridgeID, string str)
    {
        ID = BridgeID;
        ENUMD = true;
    }

    bool RapRead(int DeviceID, byte RapAddress, byte Readcount)
    {
        object d_ref = null;
        int DEV;
        byte[] w_value = new byte[1];


        w_value[0] = RapAddress;
        // Device 0 uses I2C address 0x2A and any other value uses 0x2B.
        if (DeviceID == 0) DEV = 0x2A;
        else DEV = 0x2B;

        // A return value of 0x22 counts as success, and the returned object is then read as a byte
        // array.
        if (Bridge.ReadIICdataReg(ID, DEV, w_value, Readcount, ref d_ref) == 0x22)
        {
            byte[] r_value = d_ref as byte[];
            for (int i = 0; i < Readcount; i++)
            {
                ReadIICdata[i] = r_value[i];
            }
            return true;
        }
        else return false;
    }

    bool RapWrite(int DeviceID, byte RapAddress, byte Writecount, byte[] SBUF)
    {
        int DEV;
        // The frame is the register address followed by the payload.
        byte[] data_buff = new byte[Writecount + 1];

        if (DeviceID == 0) DEV = 0x2A;
        else DEV = 0x2B;

        data_buff[0] = RapAddress;
        for (int i = 0; i < Writecount; i++)
            data_buff[i + 1] = SBUF[i];

        if ((int)Bridge.SendIICdata(ID, DEV, data_buff) != 0x22)
        {
            return false;
        }

        return true;
    }
}

class BridgeInfo
{
    public string Version;
    public string BridgeID;
    public BridgeInfo()
    { }
    public BridgeInfo(string BridgeID, string Version)
    {
        this.BridgeID = BridgeID;
        this.Version = Version;
    }
    /// <summary>
    /// Omits the version part when Version is empty.
    /// </summary>
    public override string ToString()
    {
        if (Version == "")
            return BridgeID;
        else
            return BridgeID + "  Version: " + Version;
    }
}
}
