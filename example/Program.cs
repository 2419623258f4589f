// Runs each call of ACoverIF on the stand-ins in stubs/ and prints what it answers.
using System;
using System.Runtime.InteropServices;
using System.Threading;
using USB2IIC;

class Program
{
    /// <summary>
    /// Same field layout as the Win32 MSG structure, which PeekMessage fills.
    /// </summary>
    struct MSG { public IntPtr hwnd; public uint message; public IntPtr wParam; public IntPtr lParam; public uint time; public int ptX, ptY; }

    [DllImport("user32.dll")]
    static extern int PeekMessage(out MSG msg, IntPtr hwnd, uint min, uint max, uint remove);

    static void Main()
    {
        var cover = new ACoverIF.ACoverIF();
        var window = (IntPtr)0x1234;
        Console.WriteLine($"Init: {cover.Init()}");
        cover.RegisterEventWindow(window);
        Console.WriteLine($"RegisterEventWindow: 0x{window:X}");
        Console.WriteLine($"LedCount(0): {cover.LedCount(0)}, LedCount(1): {cover.LedCount(1)}");
        // Called before EnableDefaultBehavior so that the refusal shows; the tests expect E_ABORT
        // here.
        Console.WriteLine($"LedLight(1, 0) before EnableDefaultBehavior: {cover.LedLight(1, 0, 63, 1000, 160)}");
        Console.WriteLine($"EnableDefaultBehavior(true, 1): {cover.EnableDefaultBehavior(true, 1)}");
        Console.WriteLine($"LedLight(1, 0): {cover.LedLight(1, 0, 63, 1000, 160)}");
        Console.WriteLine($"LedLightCycle(1, 1): {cover.LedLightCycle(1, 1, 63, 160, 480, 480)}");
        // Module 1 reports 6 LEDs, so index 6 is past the end and is expected to fail.
        Console.WriteLine($"LedLight(1, 6): {cover.LedLight(1, 6, 63, 1000, 160)}");

        Console.Write("Key to press (1, 2 or 3): ");
        byte key = byte.Parse(Console.ReadLine());
        string bridgeID = null;
        var bridge = new USB2IICcom_EXEClass();
        bridge.BridgeConnect += (id, version) => bridgeID = id;
        bridge.EnumBridge();
        // The first byte is the register address: this writes the key to register 2 of device
        // 0x2B.
        bridge.SendIICdata(bridgeID, 0x2B, new byte[] { 2, key });
        // Waits one polling period plus 100 ms so that the key is still down when the cover next
        // reads it.
        Thread.Sleep((int)cover.poling_time + 100);
        bridge.SendIICdata(bridgeID, 0x2B, new byte[] { 2, 0 });
        // With a zero handle and remove flag 1, this takes each waiting message for this thread,
        // whatever its window.
        while (PeekMessage(out MSG msg, IntPtr.Zero, 0, 0, 1) != 0)
            Console.WriteLine($"window 0x{msg.hwnd:X}, message 0x{msg.message:X}, wParam {msg.wParam} (key {msg.wParam + 1})");

        cover.Uninit();
        Console.WriteLine("Uninit");
    }
}
