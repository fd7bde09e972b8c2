using System;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;

namespace ElviDor;

/// <summary>
/// Tells Windows to draw the title bar of a WPF window in dark mode.
/// Must be called after the window handle exists (SourceInitialized event).
/// </summary>
public static class DarkTitleBar
{
    // DWM constant not exposed by the WPF API surface — use raw P/Invoke.
    private const int DWMWA_USE_IMMERSIVE_DARK_MODE     = 20; // 19 on pre-20H1
    private const int DWMWA_USE_IMMERSIVE_DARK_MODE_OLD = 19;

    /// <summary>
    /// The signature passes the value by reference with an explicit size, so attrSize must match
    /// the int passed.
    /// </summary>
    [DllImport("dwmapi.dll", EntryPoint = "DwmSetWindowAttribute")]
    private static extern int DwmSetWindowAttribute(nint hwnd, int attr, ref int attrValue, int attrSize);

    public static void Apply(Window window)
    {
        var hwnd = new WindowInteropHelper(window).Handle;
        // A zero handle means the window has no native handle yet, so there is nothing to apply
        // the attribute to.
        if (hwnd == IntPtr.Zero) return;

        // The attribute takes a nonzero int to turn dark mode on, sent as a 4-byte int.
        int enabled = 1;   // true — dark mode on

        // Try attribute 20 first, fall back to 19 on older builds
        if (DwmSetWindowAttribute(hwnd, DWMWA_USE_IMMERSIVE_DARK_MODE, ref enabled, sizeof(int)) != 0)
            DwmSetWindowAttribute(hwnd, DWMWA_USE_IMMERSIVE_DARK_MODE_OLD, ref enabled, sizeof(int));
    }
}
