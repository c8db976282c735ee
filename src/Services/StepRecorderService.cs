using System.Collections.Concurrent;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;

namespace RefDrop.Services;

/// <summary>
/// Records a click-by-click walkthrough: a low-level mouse hook notes every left click, a worker
/// grabs the screen for it, and Finish lays the steps out top to bottom in one image with each
/// click ringed and numbered.
/// </summary>
[SupportedOSPlatform("windows6.1")]
public sealed class StepRecorderService : IDisposable
{
    private const int WH_MOUSE_LL = 14;
    private const int WM_LBUTTONDOWN = 0x0201;
    private const uint WM_QUIT = 0x0012;
    // Each step is scaled down to this width so a long session stays a reasonable image.
    private const int StepWidth = 1280;
    private const int Gap = 16;

    private readonly BlockingCollection<Point> _clicks = new();
    private readonly List<(Bitmap Image, Point Click)> _steps = new();
    private readonly object _stepsLock = new();
    private Thread? _hookThread;
    private Thread? _captureThread;
    private uint _hookThreadId;
    private HookProc? _proc;   // kept in a field so the GC never collects the delegate Windows calls

    /// <summary>Raised on the capture worker with the number of steps recorded so far.</summary>
    public event Action<int>? StepCaptured;

    public void Start()
    {
        if (_hookThread is not null) return;
        Exception? failure = null;
        using var ready = new ManualResetEventSlim();
        _hookThread = new Thread(() =>
        {
            nint hook = 0;
            try
            {
                _proc = HookCallback;
                hook = SetWindowsHookEx(WH_MOUSE_LL, _proc, GetModuleHandle(null), 0);
                _hookThreadId = GetCurrentThreadId();
                if (hook == 0) failure = new InvalidOperationException($"SetWindowsHookEx failed ({Marshal.GetLastWin32Error()}).");
            }
            // Reported to Start's caller; an exception escaping this thread would end the process.
            catch (Exception ex) { failure = ex; }
            ready.Set();
            if (hook == 0) return;
            // A low-level hook is called through this thread's message loop.
            while (GetMessage(out _, 0, 0, 0) > 0) { }
            UnhookWindowsHookEx(hook);
        }) { IsBackground = true, Name = "RefDrop.StepHook" };
        _hookThread.Start();
        ready.Wait();
        if (failure is not null) throw failure;

        _captureThread = new Thread(CaptureLoop) { IsBackground = true, Name = "RefDrop.StepCapture" };
        _captureThread.Start();
    }

    private nint HookCallback(int nCode, nint wParam, nint lParam)
    {
        if (nCode >= 0 && wParam == WM_LBUTTONDOWN)
        {
            var info = Marshal.PtrToStructure<MSLLHOOKSTRUCT>(lParam);
            // Clicks on RefDrop's own windows (the HUD's Done button) are not steps.
            GetWindowThreadProcessId(WindowFromPoint(info.pt), out var pid);
            if (pid != Environment.ProcessId) _clicks.Add(new Point(info.pt.X, info.pt.Y));
        }
        return CallNextHookEx(0, nCode, wParam, lParam);
    }

    // The hook must return within the system's timeout, so the screen grab happens here instead.
    private void CaptureLoop()
    {
        foreach (var click in _clicks.GetConsumingEnumerable())
        {
            try
            {
                var (x, y, w, h) = WindowsScreenInfo.GetVirtualScreenBounds();
                using var full = CaptureService.CaptureRegion(x, y, w, h);
                var scale = Math.Min(1.0, (double)StepWidth / w);
                var step = new Bitmap((int)(w * scale), (int)(h * scale), PixelFormat.Format32bppArgb);
                using (var g = Graphics.FromImage(step))
                {
                    g.InterpolationMode = InterpolationMode.HighQualityBicubic;
                    g.DrawImage(full, 0, 0, step.Width, step.Height);
                }
                int count;
                lock (_stepsLock)
                {
                    _steps.Add((step, new Point((int)((click.X - x) * scale), (int)((click.Y - y) * scale))));
                    count = _steps.Count;
                }
                StepCaptured?.Invoke(count);
            }
            catch (Exception ex) { AppLog.Warn("step capture failed", ex.Message); }
        }
    }

    /// <summary>
    /// Stops recording and returns all steps as one PNG, or null when nothing was clicked.
    /// </summary>
    public (byte[] Png, int Width, int Height)? Finish()
    {
        StopThreads();
        lock (_stepsLock)
        {
            if (_steps.Count == 0) return null;
            var width = _steps.Max(s => s.Image.Width) + 2 * Gap;
            var height = _steps.Sum(s => s.Image.Height + Gap) + Gap;
            using var sheet = new Bitmap(width, height, PixelFormat.Format32bppArgb);
            using (var g = Graphics.FromImage(sheet))
            {
                g.SmoothingMode = SmoothingMode.AntiAlias;
                g.Clear(Color.White);
                using var ring = new Pen(Color.FromArgb(0xFF, 0x3B, 0x30), 4);
                using var badge = new SolidBrush(Color.FromArgb(0xFF, 0x3B, 0x30));
                using var font = new Font(FontFamily.GenericSansSerif, 14, FontStyle.Bold, GraphicsUnit.Pixel);
                var top = Gap;
                for (var i = 0; i < _steps.Count; i++)
                {
                    var (image, click) = _steps[i];
                    g.DrawImage(image, Gap, top, image.Width, image.Height);
                    var cx = Gap + click.X;
                    var cy = top + click.Y;
                    g.DrawEllipse(ring, cx - 18, cy - 18, 36, 36);
                    // The step number sits in a badge above and left of the ring.
                    g.FillEllipse(badge, cx - 34, cy - 34, 24, 24);
                    var label = (i + 1).ToString();
                    var size = g.MeasureString(label, font);
                    g.DrawString(label, font, Brushes.White, cx - 22 - size.Width / 2, cy - 22 - size.Height / 2);
                    top += image.Height + Gap;
                }
            }
            return (CaptureService.ToPng(sheet), width, height);
        }
    }

    private void StopThreads()
    {
        if (_hookThread is not null)
        {
            PostThreadMessage(_hookThreadId, WM_QUIT, 0, 0);
            _hookThread.Join(TimeSpan.FromSeconds(2));
            _hookThread = null;
        }
        if (_captureThread is not null)
        {
            _clicks.CompleteAdding();
            _captureThread.Join(TimeSpan.FromSeconds(5));
            _captureThread = null;
        }
    }

    public void Dispose()
    {
        StopThreads();
        lock (_stepsLock)
        {
            foreach (var (image, _) in _steps) image.Dispose();
            _steps.Clear();
        }
    }

    private delegate nint HookProc(int nCode, nint wParam, nint lParam);

    [StructLayout(LayoutKind.Sequential)]
    private struct POINT { public int X, Y; }

    [StructLayout(LayoutKind.Sequential)]
    private struct MSLLHOOKSTRUCT { public POINT pt; public uint mouseData, flags, time; public nint dwExtraInfo; }

    [StructLayout(LayoutKind.Sequential)]
    private struct MSG { public nint hwnd; public uint message; public nint wParam, lParam; public uint time; public POINT pt; }

    [DllImport("user32.dll", SetLastError = true)] private static extern nint SetWindowsHookEx(int idHook, HookProc lpfn, nint hMod, uint dwThreadId);
    [DllImport("user32.dll")] private static extern bool UnhookWindowsHookEx(nint hhk);
    [DllImport("user32.dll")] private static extern nint CallNextHookEx(nint hhk, int nCode, nint wParam, nint lParam);
    [DllImport("user32.dll")] private static extern int GetMessage(out MSG lpMsg, nint hWnd, uint wMsgFilterMin, uint wMsgFilterMax);
    [DllImport("user32.dll")] private static extern bool PostThreadMessage(uint idThread, uint msg, nint wParam, nint lParam);
    [DllImport("user32.dll")] private static extern nint WindowFromPoint(POINT point);
    [DllImport("user32.dll")] private static extern uint GetWindowThreadProcessId(nint hWnd, out int lpdwProcessId);
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)] private static extern nint GetModuleHandle(string? lpModuleName);
    [DllImport("kernel32.dll")] private static extern uint GetCurrentThreadId();
}
