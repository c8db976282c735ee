using System.Runtime.InteropServices;
using System.Runtime.Versioning;

namespace RefDrop.Services;

// Generic Win32 user32 bindings. Keep this surface tiny: GetForegroundWindow,
// GetWindowRect, RECT.
[SupportedOSPlatform("windows6.1")]
internal static class ForegroundWindow
{
    [DllImport("user32.dll", SetLastError = false)]
    public static extern nint GetForegroundWindow();

    /// <summary>
    /// Check the return value before using lpRect, because a false result means the rect was not
    /// filled.
    /// </summary>
    [DllImport("user32.dll")]
    public static extern bool GetWindowRect(nint hwnd, out RECT lpRect);

    /// <summary>
    /// Field order must stay Left, Top, Right, Bottom to match the native RECT layout.
    /// </summary>
    public struct RECT
    {
        public int Left, Top, Right, Bottom;
    }
}
