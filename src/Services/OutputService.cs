using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using Avalonia;
using RefDrop.Models;
using SkiaSharp;

namespace RefDrop.Services;

/// <summary>
/// Where a finished capture goes: a file in the save folder, the Windows clipboard, or a paste
/// into the PureRef board.
/// </summary>
public static class OutputService
{
    /// <summary>The save folder from the running app's settings, or the built-in default.</summary>
    public static string DefaultSaveFolder => CurrentSave().Folder;

    /// <summary>Saves with the user's save settings (or the defaults when no shell runs).</summary>
    public static string SaveToFile(byte[] png)
    {
        var save = CurrentSave();
        return SaveToFile(png, save.Folder, save.Pattern, save.Format);
    }

    /// <summary>
    /// Writes <paramref name="png"/> into <paramref name="folder"/> under <paramref name="pattern"/>
    /// with {timestamp} expanded. An existing file is never replaced: "-2", "-3", ... is appended
    /// instead. Format "jpg" re-encodes; anything else stores the PNG bytes as they are.
    /// </summary>
    public static string SaveToFile(byte[] png, string folder, string pattern, string format)
    {
        var jpg = string.Equals(format, "jpg", StringComparison.OrdinalIgnoreCase)
               || string.Equals(format, "jpeg", StringComparison.OrdinalIgnoreCase);
        var bytes = jpg ? EncodeJpeg(png) : png;
        var stem = (string.IsNullOrWhiteSpace(pattern) ? new SaveSettings().Pattern : pattern)
            .Replace("{timestamp}", DateTime.Now.ToString("yyyyMMdd-HHmmss"), StringComparison.OrdinalIgnoreCase);
        var ext = jpg ? ".jpg" : ".png";

        Directory.CreateDirectory(folder);
        for (var n = 1; ; n++)
        {
            var path = Path.Combine(folder, n == 1 ? stem + ext : $"{stem}-{n}{ext}");
            try
            {
                // CreateNew fails when the name is taken, even by a writer that got there between
                // a check and the write, so nothing is ever overwritten.
                using var fs = new FileStream(path, FileMode.CreateNew, FileAccess.Write);
                fs.Write(bytes);
                return path;
            }
            catch (IOException) when (File.Exists(path)) { }
        }
    }

    private static byte[] EncodeJpeg(byte[] png)
    {
        using var bitmap = SKBitmap.Decode(png) ?? throw new InvalidDataException("not a decodable image");
        using var data = bitmap.Encode(SKEncodedImageFormat.Jpeg, 92);
        return data.ToArray();
    }

    private static SaveSettings CurrentSave()
        => (Application.Current as App)?.Shell?.Settings?.Current.Save ?? new SaveSettings();

    /// <summary>
    /// Puts the image on the Windows clipboard as a DIB (for most apps) and as "PNG" (keeps alpha).
    /// Safe from any thread: the Win32 clipboard needs no UI thread.
    /// </summary>
    [SupportedOSPlatform("windows6.1")]
    public static void CopyToClipboard(byte[] png)
    {
        if (!OperatingSystem.IsWindows())
            throw new PlatformNotSupportedException("The clipboard output is Windows only.");

        byte[] dib;
        using (var ms = new MemoryStream(png))
        using (var bmp = new System.Drawing.Bitmap(ms))
        using (var bmpStream = new MemoryStream())
        {
            bmp.Save(bmpStream, System.Drawing.Imaging.ImageFormat.Bmp);
            // A .bmp file is a 14-byte file header followed by exactly the CF_DIB layout.
            dib = bmpStream.ToArray()[14..];
        }

        // Another app may hold the clipboard for a moment; retry briefly before giving up.
        var opened = false;
        for (var i = 0; i < 10 && !(opened = Native.OpenClipboard(0)); i++) Thread.Sleep(25);
        if (!opened) throw new InvalidOperationException("The clipboard is in use by another program.");
        try
        {
            Native.EmptyClipboard();
            SetClipboardBytes(Native.CF_DIB, dib);
            SetClipboardBytes(Native.RegisterClipboardFormat("PNG"), png);
        }
        finally { Native.CloseClipboard(); }
    }

    [SupportedOSPlatform("windows6.1")]
    private static void SetClipboardBytes(uint format, byte[] bytes)
    {
        var handle = Native.GlobalAlloc(Native.GMEM_MOVEABLE, (nuint)bytes.Length);
        if (handle == 0) throw new OutOfMemoryException();
        var ptr = Native.GlobalLock(handle);
        Marshal.Copy(bytes, 0, ptr, bytes.Length);
        Native.GlobalUnlock(handle);
        // On success the clipboard owns the memory; only a failed hand-over is ours to free.
        if (Native.SetClipboardData(format, handle) == 0)
        {
            Native.GlobalFree(handle);
            throw new InvalidOperationException($"SetClipboardData failed ({Marshal.GetLastWin32Error()}).");
        }
    }

    /// <summary>
    /// False when no PureRef window is open. Otherwise the image goes to the clipboard, the board
    /// is brought to the front and receives Ctrl+V.
    /// </summary>
    [SupportedOSPlatform("windows6.1")]
    public static bool TryPasteToPureRef(byte[] png)
    {
        if (!OperatingSystem.IsWindows()) return false;
        var hwnd = Process.GetProcessesByName(PureRefService.ProcessName)
            .Select(p => p.MainWindowHandle)
            .FirstOrDefault(h => h != 0);
        if (hwnd == 0) return false;

        CopyToClipboard(png);
        if (Native.IsIconic(hwnd)) Native.ShowWindow(hwnd, Native.SW_RESTORE);
        Native.SetForegroundWindow(hwnd);
        // Give the board a moment to take focus before the keystrokes arrive.
        Thread.Sleep(120);
        Native.SendCtrlV();
        return true;
    }

    [SupportedOSPlatform("windows6.1")]
    private static class Native
    {
        public const uint CF_DIB = 8;
        public const uint GMEM_MOVEABLE = 0x0002;
        public const int SW_RESTORE = 9;
        private const uint INPUT_KEYBOARD = 1;
        private const uint KEYEVENTF_KEYUP = 0x0002;
        private const ushort VK_CONTROL = 0x11;
        private const ushort VK_V = 0x56;

        [DllImport("user32.dll", SetLastError = true)] public static extern bool OpenClipboard(nint hWndNewOwner);
        [DllImport("user32.dll")] public static extern bool CloseClipboard();
        [DllImport("user32.dll")] public static extern bool EmptyClipboard();
        [DllImport("user32.dll", SetLastError = true)] public static extern nint SetClipboardData(uint uFormat, nint hMem);
        [DllImport("user32.dll", CharSet = CharSet.Unicode)] public static extern uint RegisterClipboardFormat(string lpszFormat);
        [DllImport("kernel32.dll")] public static extern nint GlobalAlloc(uint uFlags, nuint dwBytes);
        [DllImport("kernel32.dll")] public static extern nint GlobalLock(nint hMem);
        [DllImport("kernel32.dll")] public static extern bool GlobalUnlock(nint hMem);
        [DllImport("kernel32.dll")] public static extern nint GlobalFree(nint hMem);
        [DllImport("user32.dll")] public static extern bool IsIconic(nint hWnd);
        [DllImport("user32.dll")] public static extern bool ShowWindow(nint hWnd, int nCmdShow);
        [DllImport("user32.dll")] public static extern bool SetForegroundWindow(nint hWnd);
        [DllImport("user32.dll", SetLastError = true)] private static extern uint SendInput(uint nInputs, INPUT[] pInputs, int cbSize);

        public static void SendCtrlV()
        {
            var inputs = new[]
            {
                Key(VK_CONTROL, 0), Key(VK_V, 0), Key(VK_V, KEYEVENTF_KEYUP), Key(VK_CONTROL, KEYEVENTF_KEYUP),
            };
            SendInput((uint)inputs.Length, inputs, Marshal.SizeOf<INPUT>());
        }

        private static INPUT Key(ushort vk, uint flags)
            => new() { type = INPUT_KEYBOARD, U = new InputUnion { ki = new KEYBDINPUT { wVk = vk, dwFlags = flags } } };

        [StructLayout(LayoutKind.Sequential)]
        private struct INPUT { public uint type; public InputUnion U; }

        // The mouse member is there only to give the union the native size.
        [StructLayout(LayoutKind.Explicit)]
        private struct InputUnion
        {
            [FieldOffset(0)] public MOUSEINPUT mi;
            [FieldOffset(0)] public KEYBDINPUT ki;
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct MOUSEINPUT { public int dx, dy; public uint mouseData, dwFlags, time; public nint dwExtraInfo; }

        [StructLayout(LayoutKind.Sequential)]
        private struct KEYBDINPUT { public ushort wVk, wScan; public uint dwFlags, time; public nint dwExtraInfo; }
    }
}
