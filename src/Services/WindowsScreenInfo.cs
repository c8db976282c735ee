/*
 * Reports the bounding rectangle of the whole virtual screen, spanning every monitor, from four
 * Win32 system metrics; CaptureFullscreen feeds it straight into CaptureRegion.
 */
using System.Runtime.InteropServices;
using System.Runtime.Versioning;

namespace RefDrop.Services;

[SupportedOSPlatform("windows6.1")]
internal static class WindowsScreenInfo
{
    [DllImport("user32.dll")]
    private static extern int GetSystemMetrics(int nIndex);

    public static (int Left, int Top, int Width, int Height) GetVirtualScreenBounds()
    {
        const int SM_XVIRTUALSCREEN  = 76;
        const int SM_YVIRTUALSCREEN  = 77;
        const int SM_CXVIRTUALSCREEN = 78;
        const int SM_CYVIRTUALSCREEN = 79;
        // Left and top may be negative when a monitor sits left of or above the primary display,
        // so callers must not assume the origin is zero.
        return (
            GetSystemMetrics(SM_XVIRTUALSCREEN),
            GetSystemMetrics(SM_YVIRTUALSCREEN),
            GetSystemMetrics(SM_CXVIRTUALSCREEN),
            GetSystemMetrics(SM_CYVIRTUALSCREEN));
    }
}
