/*
 * xUnit tests that run ACoverIF against the USB2IIC bridge, then read the cover's registers back
 * through the test's own bridge object to check what each call wrote. The register files are
 * static in the bridge class, so every bridge object sees the same cover, and a value left behind
 * (the key register above all) carries into later tests. Each test takes a cover from Connected
 * and ends it with Uninit.
 */
using System;
using System.Runtime.InteropServices;
using System.Threading;
using USB2IIC;
using Xunit;
using static ACoverIF.HRESULT;

public class ACoverIFTests
{
    /// <summary>
    /// Same field layout as the Win32 MSG structure that PeekMessage fills, with the point split
    /// into ptX and ptY.
    /// </summary>
    struct MSG { public IntPtr hwnd; public uint message; public IntPtr wParam; public IntPtr lParam; public uint time; public int ptX, ptY; }

    [DllImport("user32.dll")]
    static extern int PeekMessage(out MSG msg, IntPtr hwnd, uint min, uint max, uint remove);

    readonly USB2IICcom_EXEClass bridge = new USB2IICcom_EXEClass();
    string bridgeID;

    /// <summary>
    /// EnumBridge raises BridgeConnect before it returns, so bridgeID holds the attached id before
    /// any test runs.
    /// </summary>
    public ACoverIFTests()
    {
        bridge.BridgeConnect += (id, version) => bridgeID = id;
        bridge.EnumBridge();
    }

    // The cover's registers, read through a bridge object of its own.
    byte[] Registers(int device, byte first, int count)
    {
        object data = null;
        // 0x22 is the bridge's ACK; an unknown bridge id or device address answers 0x20 and fails
        // here.
        Assert.Equal(0x22, bridge.ReadIICdataReg(bridgeID, device, new byte[] { first }, count, ref data));
        return (byte[])data;
    }

    static ACoverIF.ACoverIF Connected(double polingTime = 500.0)
    {
        // poling_time is set in the initializer, so it is already in place when Init runs.
        var cover = new ACoverIF.ACoverIF { poling_time = polingTime };
        Assert.Equal(S_OK, cover.Init());
        return cover;
    }

    [Fact]
    public void LedCount_ReadsEachModule()
    {
        var cover = Connected();
        Assert.Equal(4, cover.LedCount(0));
        Assert.Equal(6, cover.LedCount(1));
        cover.Uninit();
    }

    [Fact]
    public void EnableDefaultBehavior_WritesRegister0_AndUnlocksOnlyThatModule()
    {
        var cover = Connected();
        // Before EnableDefaultBehavior, the test expects LED calls to be refused with E_ABORT.
        Assert.Equal(E_ABORT, cover.LedLight(0, 0, 1, 160, 160));
        Assert.Equal(S_OK, cover.EnableDefaultBehavior(true, 0));
        Assert.Equal(1, Registers(0x2A, 0, 1)[0]);
        Assert.Equal(S_OK, cover.LedLight(0, 0, 1, 160, 160));
        // Enabling module 0 leaves module 1 locked.
        Assert.Equal(E_ABORT, cover.LedLight(1, 0, 1, 160, 160));
        Assert.Equal(S_OK, cover.EnableDefaultBehavior(false, 0));
        Assert.Equal(0, Registers(0x2A, 0, 1)[0]);
        Assert.Equal(E_ABORT, cover.LedLight(0, 0, 1, 160, 160));
        cover.Uninit();
    }

    [Fact]
    public void LedLight_WritesItsFiveBytes_AndRefusesAnLedPastTheCount()
    {
        var cover = Connected();
        cover.EnableDefaultBehavior(true, 0);
        cover.EnableDefaultBehavior(true, 1);
        Assert.Equal(S_OK, cover.LedLight(1, 5, 1, 320, 32));
        // The five bytes for LED n start at register n*5+3, so LED 5 starts at 28.
        Assert.Equal(new byte[] { 0x3F, 128, 20, 20, 0x82 }, Registers(0x2B, 5 * 5 + 3, 5));
        // Module 1 reports 6 LEDs, so index 6 is past the end; module 0 reports 4, so index 4 is
        // too.
        Assert.Equal(E_FAIL, cover.LedLight(1, 6, 1, 320, 32));
        Assert.Equal(E_FAIL, cover.LedLight(0, 4, 1, 320, 32));
        cover.Uninit();
    }

    [Fact]
    public void LedLightCycle_WritesItsFiveBytes()
    {
        var cover = Connected();
        cover.EnableDefaultBehavior(true, 0);
        Assert.Equal(S_OK, cover.LedLightCycle(0, 3, 1, 64, 160, 480));
        Assert.Equal(new byte[] { 0x3F, 64, 10, 30, 0x81 }, Registers(0x2A, 3 * 5 + 3, 5));
        cover.Uninit();
    }

    [Fact]
    public void KeysDown_ArePostedToTheWindow_UntilUninit()
    {
        var window = (IntPtr)0x1234;
        // A 20 ms polling time keeps the wait for a message short.
        var cover = Connected(20);
        cover.RegisterEventWindow(window);
        try
        {
            // The first byte is the register address, so this sets register 2, the key register,
            // to 3.
            bridge.SendIICdata(bridgeID, 0x2B, new byte[] { 2, 3 });
            MSG msg;
            var deadline = DateTime.Now.AddSeconds(5);
            // Polls this window's queue until a message arrives, giving up after five seconds.
            while (PeekMessage(out msg, window, 0, 0, 1) == 0)
            {
                Assert.True(DateTime.Now < deadline, "no key message");
                Thread.Sleep(5);
            }
            // Key value 3 is expected to post two messages in a row, with wParam 0 and then 1.
            Assert.Equal((window, 0x401u, 0), (msg.hwnd, msg.message, (int)msg.wParam));
            Assert.NotEqual(0, PeekMessage(out msg, window, 0, 0, 1));
            Assert.Equal((window, 0x401u, 1), (msg.hwnd, msg.message, (int)msg.wParam));

            cover.Uninit();
            Thread.Sleep(100);
            // Drains anything posted before polling stopped. After a further 100 ms the queue must
            // stay empty, although register 2 still reads 3.
            while (PeekMessage(out msg, window, 0, 0, 1) != 0) { }
            Thread.Sleep(100);
            Assert.Equal(0, PeekMessage(out msg, window, 0, 0, 1));
        }
        finally
        {
            // Clears the key register even when an assert fails; the register file is shared, so
            // otherwise later tests would see a key still down.
            bridge.SendIICdata(bridgeID, 0x2B, new byte[] { 2, 0 });
        }
    }
}
