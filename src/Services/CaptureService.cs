using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Threading;

namespace RefDrop.Services;

/// <summary>
/// Handles screen capture on Windows. On non-Windows hosts
/// <see cref="CaptureRegion"/> throws <see cref="PlatformNotSupportedException"/>.
/// </summary>
public static class CaptureService
{
    /// <summary>
    /// Hard cap on the number of stitched pages the scroll capture
    /// will accumulate. The overlap detector (FindNewContentRow) is
    /// the primary stop condition; this cap is the safety net.
    /// </summary>
    public const int ScrollMaxPages = 20;

    /// <summary>
    /// Height of the strip at the bottom of the previous frame that is
    /// searched for in the next frame.
    /// </summary>
    private const int OVERLAP_BAND = 50;

    /// <summary>Row step inside the overlap strip.</summary>
    private const int BAND_ROW_STEP = 5;

    /// <summary>Horizontal sampling step in pixels.</summary>
    private const int WIDTH_STEP = 8;

    /// <summary>
    /// Capture an arbitrary rectangle of the screen and return it as
    /// a System.Drawing.Bitmap. Coordinates are in physical pixels.
    /// </summary>
    [SupportedOSPlatform("windows6.1")]
    public static Bitmap CaptureRegion(int x, int y, int width, int height)
    {
        if (!OperatingSystem.IsWindows())
            throw new PlatformNotSupportedException("Non-Windows capture isn't implemented yet — use Windows for now.");
        // Rejected here rather than left to the Bitmap constructor.
        if (width <= 0 || height <= 0)
            throw new ArgumentException("region has zero or negative area");

        // The caller owns and must dispose the returned bitmap.
        var bmp = new Bitmap(width, height, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
        using var g = Graphics.FromImage(bmp);
        // Copies whatever is on screen at this moment, including any windows overlapping the
        // region.
        g.CopyFromScreen(x, y, 0, 0, new Size(width, height), CopyPixelOperation.SourceCopy);
        return bmp;
    }

    /// <summary>
    /// Capture the entire virtual screen — every monitor stitched
    /// into one region.
    /// </summary>
    [SupportedOSPlatform("windows6.1")]
    public static Bitmap CaptureFullscreen()
    {
        var (left, top, width, height) = WindowsScreenInfo.GetVirtualScreenBounds();
        return CaptureRegion(left, top, width, height);
    }

    /// <summary>
    /// Capture whichever window is currently in the foreground.
    /// Uses GetForegroundWindow + GetWindowRect under Win32. Returns
    /// null if there is no foreground window, its rect can't be read,
    /// or it has zero size.
    ///
    /// This is a screen-region capture of the window's rect, so the
    /// result is whatever is on top of the desktop at that position.
    /// </summary>
    [SupportedOSPlatform("windows6.1")]
    public static Bitmap? CaptureActiveWindow()
    {
        var hwnd = ForegroundWindow.GetForegroundWindow();
        if (hwnd == IntPtr.Zero) return null;

        if (!ForegroundWindow.GetWindowRect(hwnd, out var r)) return null;

        int w = r.Right - r.Left;
        int h = r.Bottom - r.Top;
        // An empty rect returns null instead of reaching CaptureRegion's ArgumentException.
        if (w <= 0 || h <= 0) return null;

        return CaptureRegion(r.Left, r.Top, w, h);
    }

    /// <summary>
    /// Convert a System.Drawing.Bitmap into PNG bytes.
    /// </summary>
    [SupportedOSPlatform("windows6.1")]
    public static byte[] ToPng(Bitmap bmp)
    {
        using var ms = new MemoryStream();
        bmp.Save(ms, ImageFormat.Png);
        // ToArray copies the buffer, so the bytes outlive the stream.
        return ms.ToArray();
    }

    /// <summary>
    /// Convert a System.Drawing.Bitmap into an Avalonia Bitmap via PNG
    /// round-trip.
    /// </summary>
    [SupportedOSPlatform("windows6.1")]
    public static Avalonia.Media.Imaging.Bitmap ToAvaloniaBitmap(Bitmap bmp)
    {
        using var ms = new MemoryStream();
        bmp.Save(ms, ImageFormat.Png);
        // Save leaves the stream at its end. Rewinding lets Avalonia read the PNG from the start.
        ms.Position = 0;
        return new Avalonia.Media.Imaging.Bitmap(ms);
    }

    /// <summary>
    /// Long-page capture via vertical stitch.
    ///
    /// Strategy (iterative viewport-scroll + grab):
    ///   1. Identify the target window (GetForegroundWindow). Get its
    ///      screen-space rect (GetWindowRect).
    ///   2. Remember the user's cursor position (GetCursorPos) so it
    ///      can be restored on exit.
    ///   3. Capture the current viewport (an "initial frame").
    ///   4. Loop up to <c>pages</c> iterations:
    ///      a. Park the cursor at the rect's centre and send wheel-down
    ///      notches
    ///      b. Sleep 300 ms so the app can re-render
    ///      c. Capture a fresh frame of the same rect
    ///      d. Look for the bottom strip of the stitched image inside
    ///      the new frame (<see cref="FindNewContentRow"/>); stop if
    ///      it isn't found or no new rows remain below it.
    ///      e. Otherwise append the rows below the match to the
    ///      stitched image.
    ///   5. Restore cursor position; return PNG bytes of the stitched
    ///      image and its rect anchored at the window's top-left.
    ///
    /// The page count is clamped to <see cref="ScrollMaxPages"/>.
    /// </summary>
    [SupportedOSPlatform("windows6.1")]
    public static (byte[] Png, Rectangle OriginalRect)? CaptureScroll(int pages)
    {
        if (pages <= 0) return null;
        // Values above ScrollMaxPages are clamped, not rejected. Zero or negative returns null
        // before the cursor is touched.
        if (pages > ScrollMaxPages) pages = ScrollMaxPages;

        var hwnd = ForegroundWindow.GetForegroundWindow();
        if (hwnd == IntPtr.Zero) { AppLog.Warn("scroll: no foreground window"); return null; }
        if (!ForegroundWindow.GetWindowRect(hwnd, out var r))
        {
            AppLog.Warn("scroll: GetWindowRect failed", $"hwnd=0x{hwnd.ToInt64():X}");
            return null;
        }

        int w = r.Right - r.Left, h = r.Bottom - r.Top;
        if (w <= 0 || h <= 0)
        {
            AppLog.Warn("scroll: foreground window has zero area", $"{w}x{h}");
            return null;
        }

        int centreX = (r.Left + r.Right) / 2, centreY = (r.Top + r.Bottom) / 2;
        AppLog.Info("scroll: start",
            $"hwnd=0x{hwnd.ToInt64():X} rect={r.Left},{r.Top} {w}x{h} maxPages={pages}");

        ScrollHelper.POINT originalCursor;
        // Saved before any SetCursorPos so the finally block can put the cursor back.
        ScrollHelper.GetCursorPos(out originalCursor);

        // current always holds the stitched image so far and is the bitmap the finally block
        // disposes. It starts as the unscrolled viewport.
        var current = CaptureRegion(r.Left, r.Top, w, h);
        int pagesStitched = 0;
        try
        {
            for (int page = 0; page < pages; page++)
            {
                // Parked on every page because wheel input goes to the window under the cursor.
                ScrollHelper.SetCursorPos(centreX, centreY);
                ScrollHelper.WheelDown();
                // WheelDown already spends about 90 ms. This extra wait gives the app time to
                // repaint before the next grab.
                Thread.Sleep(300);

                using var next = CaptureRegion(r.Left, r.Top, w, h);
                // Rows of a different width would not line up with the stitched image, so the loop
                // stops and keeps what it has.
                if (next.Width != current.Width) {
                    AppLog.Warn("scroll: width changed mid-capture, stopping",
                        $"page={page} stitched={current.Width} next={next.Width}");
                    break;
                }

                // Find the row in `next` just below where the bottom
                // OVERLAP_BAND rows of `current` reappear. Everything
                // from that row down is new content.
                int? matchedRow = FindNewContentRow(current, next);
                if (matchedRow == null) {
                    AppLog.Info("scroll: no overlap detected, stopping",
                        $"page={page} (likely hit end of scrollable area)");
                    break;
                }
                // If the page did not move, the band is found at its own position and the result
                // equals next.Height. Example: an unscrolled 800-row frame matches at y = 750 and
                // returns 800.
                if (matchedRow >= next.Height) {
                    AppLog.Info("scroll: no new pixels, stopping",
                        $"page={page} (reached bottom)");
                    break;
                }

                // Example: an 800-row frame scrolled by 300 px matches at y = 450 and returns 500,
                // so 300 rows are appended.
                int newRowsCount = next.Height - matchedRow.Value;
                AppLog.Info("scroll: stitched page",
                    $"page={page} newRow={matchedRow.Value} newRows={newRowsCount} totalH={current.Height + newRowsCount}");

                // grown is disposed if drawing fails, leaving only current for the finally block.
                var grown = new Bitmap(current.Width, current.Height + newRowsCount, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
                try
                {
                    using (var gg = Graphics.FromImage(grown))
                    {
                        // The stitched image is copied unchanged at the top, with the new rows of
                        // next directly below it.
                        gg.DrawImage(current, 0, 0);
                        var src = new Rectangle(0, matchedRow.Value, next.Width, newRowsCount);
                        gg.DrawImage(next, new Rectangle(0, current.Height, next.Width, newRowsCount), src, GraphicsUnit.Pixel);
                    }
                }
                catch
                {
                    grown.Dispose();
                    throw;
                }
                // Swapped only after drawing succeeded, so current always refers to a live bitmap.
                current.Dispose();
                current = grown;
                // Counts only pages that added rows; it is used for the log.
                pagesStitched = page + 1;
            }

            using var ms = new MemoryStream();
            current.Save(ms, ImageFormat.Png);
            AppLog.Info("scroll: complete", $"pages={pagesStitched} finalSize={current.Width}x{current.Height}");
            // The rect keeps the window's top-left but takes the stitched height, so it can reach
            // below the window and the screen.
            return (ms.ToArray(), new Rectangle(r.Left, r.Top, current.Width, current.Height));
        }
        finally
        {
            // Also disposes the final image, whose PNG bytes were already copied out.
            current.Dispose();
            // Restore the user's cursor even if the scroll capture
            // failed part-way.
            try { ScrollHelper.SetCursorPos(originalCursor.X, originalCursor.Y); } catch { }
        }
    }

    /// <summary>
    /// Find the row in <paramref name="next"/> where the bottom
    /// <see cref="OVERLAP_BAND"/> rows of <paramref name="prev"/>
    /// reappear, using a mean sum-of-absolute-differences over the
    /// strip, and return the first row below that match.
    /// Returns null if no overlap is found (end of scrollable area
    /// reached, or the content jumped too far per scroll step).
    ///
    /// The strip is sampled every <see cref="BAND_ROW_STEP"/> rows
    /// and every <see cref="WIDTH_STEP"/> px across the width; the
    /// summed R/G/B difference per sample must average below 8.
    /// </summary>
    [SupportedOSPlatform("windows6.1")]
    private static unsafe int? FindNewContentRow(Bitmap prev, Bitmap next)
    {
        // Both the stitched image and the new frame must be at least OVERLAP_BAND rows tall.
        if (prev.Height < OVERLAP_BAND || next.Height < OVERLAP_BAND) return null;
        if (prev.Width != next.Width) return null;

        int w = prev.Width;
        // prev is the whole stitched image, so the band is its last 50 rows, which is the bottom
        // of the latest frame.
        int prevBandStart = prev.Height - OVERLAP_BAND;

        // Both bitmaps are read as Format32bppArgb, so each pixel is 4 bytes whatever their own
        // format.
        var prevData = prev.LockBits(
            new Rectangle(0, 0, prev.Width, prev.Height),
            ImageLockMode.ReadOnly,
            System.Drawing.Imaging.PixelFormat.Format32bppArgb);
        BitmapData? nextData = null;
        try
        {
            // nextData starts null so the finally block only unlocks what was actually locked.
            nextData = next.LockBits(
                new Rectangle(0, 0, next.Width, next.Height),
                ImageLockMode.ReadOnly,
                System.Drawing.Imaging.PixelFormat.Format32bppArgb);

            byte* prevPtr = (byte*)prevData.Scan0;
            byte* nextPtr = (byte*)nextData.Scan0;
            int prevStride = prevData.Stride;
            // Stride is the byte length of a row and can exceed width * 4. Row addresses use it,
            // not the width.
            int nextStride = nextData.Stride;

            // Convergence threshold for the strip mean; absorbs small
            // rendering noise between otherwise identical captures.
            const int threshold = 8;

            // Scans top-down from y = 0, and the first y that passes wins. The bound keeps y + 45,
            // the last band row read, inside next.
            for (int y = 0; y <= next.Height - OVERLAP_BAND; y++)
            {
                long sumErr = 0;
                long samples = 0;

                // Band rows 0, 5, ..., 45: ten rows per candidate.
                for (int rowInBand = 0; rowInBand < OVERLAP_BAND; rowInBand += BAND_ROW_STEP)
                {
                    byte* prevRow = prevPtr + (prevBandStart + rowInBand) * prevStride;
                    byte* nextRow = nextPtr + (y + rowInBand) * nextStride;
                    // Example: width 1000 gives 125 columns per row and 1250 samples per candidate
                    // y.
                    for (int x = 0; x < w; x += WIDTH_STEP)
                    {
                        // In memory a Format32bppArgb pixel is B, G, R, A. Bytes 0 to 2 are
                        // compared and alpha never is; the sum is the same whichever channel each
                        // name holds.
                        int p = x * 4, n = x * 4;
                        int dr = prevRow[p]     - nextRow[n];
                        int dg = prevRow[p + 1] - nextRow[n + 1];
                        int db = prevRow[p + 2] - nextRow[n + 2];
                        sumErr += Math.Abs(dr) + Math.Abs(dg) + Math.Abs(db);
                        samples++;
                    }
                }

                // Integer division, so the mean is truncated. Example: sumErr 9999 over 1250
                // samples gives 7, which passes.
                if (samples > 0 && sumErr / samples < threshold)
                {
                    // The row just below the matched band; everything from there down is new
                    // content.
                    return y + OVERLAP_BAND;
                }
            }
            return null;
        }
        finally
        {
            prev.UnlockBits(prevData);
            if (nextData != null) next.UnlockBits(nextData);
        }
    }
}

/// <summary>
/// Win32 wrapper for the capture service's wheel-scroll loop:
/// cursor positioning and mouse-wheel input via SendInput.
/// </summary>
[SupportedOSPlatform("windows6.1")]
internal static class ScrollHelper
{
    [DllImport("user32.dll")] public static extern bool SetCursorPos(int X, int Y);
    [DllImport("user32.dll")] public static extern bool GetCursorPos(out POINT lpPoint);
    [DllImport("user32.dll", SetLastError = true)]
    private static extern uint SendInput(uint nInputs, [In] INPUT[] pInputs, int cbSize);

    /// <summary>
    /// Send three wheel-down notches (WHEEL_DELTA = -120 each) to
    /// the window under the cursor, with 30 ms between notches so
    /// each event is processed before the next one arrives.
    /// </summary>
    public static void WheelDown()
    {
        for (int n = 0; n < WHEEL_NOTCHES_PER_PAGE; n++)
        {
            // -120 is stored as its two's-complement uint. The system reads mouseData as signed,
            // so the negative delta scrolls down.
            var inp = new INPUT
            {
                type = INPUT_MOUSE,
                U = new InputUnion
                {
                    mi = new MOUSEINPUT { dx = 0, dy = 0, mouseData = unchecked((uint)WHEEL_DELTA_DOWN), dwFlags = MOUSEEVENTF_WHEEL, time = 0, dwExtraInfo = IntPtr.Zero },
                },
            };
            // cbSize must equal the native INPUT size or SendInput rejects the call.
            SendInput(1U, new[] { inp }, Marshal.SizeOf<INPUT>());
            Thread.Sleep(30);
        }
    }

    private const uint INPUT_MOUSE       = 0x0000;
    private const uint MOUSEEVENTF_WHEEL = 0x0800;
    private const int  WHEEL_DELTA_DOWN  = -120;
    private const int  WHEEL_NOTCHES_PER_PAGE = 3;

    [StructLayout(LayoutKind.Sequential)]
    public struct POINT { public int X, Y; }

    [StructLayout(LayoutKind.Sequential)]
    private struct INPUT { public uint type; public InputUnion U; }

    /// <summary>
    /// The keyboard and hardware variants give the union, and so Marshal.SizeOf&lt;INPUT&gt;(), the
    /// same size as the native INPUT struct.
    /// </summary>
    [StructLayout(LayoutKind.Explicit)]
    private struct InputUnion
    {
        [FieldOffset(0)] public MOUSEINPUT mi;
        [FieldOffset(0)] public KEYBDINPUT ki;
        [FieldOffset(0)] public HARDWAREINPUT hi;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct MOUSEINPUT
    {
        public int dx, dy; public uint mouseData, dwFlags, time; public IntPtr dwExtraInfo;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct KEYBDINPUT
    {
        public ushort wVk, wScan; public uint dwFlags, time; public IntPtr dwExtraInfo;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct HARDWAREINPUT
    {
        public uint uMsg; public ushort wParamL, wParamH;
    }
}
