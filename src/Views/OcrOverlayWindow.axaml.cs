/*
 * Shows a captured screen image as a full-window backdrop, lets the user drag a rectangle with the
 * left mouse button, and returns the selected pixels as PNG bytes. The constructor first places
 * and sizes the window in physical pixels at the capture's origin. Once the window opens, it
 * divides those sizes by the render scaling so the window and backdrop cover the capture in
 * device-independent units. Pointer handlers track the selection in those units and redraw the dim
 * veil through UpdateOverlay. CommitOcr multiplies back by the scale to crop the capture, then
 * raises Confirmed or Cancelled before closing.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Runtime.Versioning;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Input;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using RefDrop.Services;

namespace RefDrop.Views;

/// <summary>
/// Full-screen overlay for region OCR. Draws a dim-with-cutout over the captured
/// screen and surfaces the cropped region as PNG bytes on confirm.
/// </summary>
[SupportedOSPlatform("windows6.1")]
public partial class OcrOverlayWindow : Window
{
    /// <summary>
    /// Minimum selection width and height in DIPs; smaller drags are discarded on release, and
    /// Enter ignores them.
    /// </summary>
    private const double MinRect = 4;

    private readonly Bitmap _capture;
    /// <summary>
    /// Virtual-screen origin as passed in, plus the capture size in physical pixels taken from the
    /// bitmap itself.
    /// </summary>
    private readonly int _vsX, _vsY, _vsW, _vsH;

    private Avalonia.Controls.Image _backdrop = null!;
    private Avalonia.Controls.Canvas _dimLayer = null!;

    /// <summary>
    /// Current selection in DIPs relative to the dim layer; null means no selection, so the veil is
    /// drawn without a hole.
    /// </summary>
    private Rect? _rect;
    private bool _drawing;
    private Avalonia.Point _origin;

    public event Action<byte[]>? Confirmed;   // PNG bytes of the cropped region
    public event Action? Cancelled;

    /// <summary>
    /// Physical pixels per DIP, set when the window opens; until then it stays 1.
    /// </summary>
    private double _scale = 1;

    public OcrOverlayWindow()
    {
        throw new NotSupportedException("Use OcrOverlayWindow(SystemBitmap, int, int) — parameterless ctor exists for the XAML designer only.");
    }

    public OcrOverlayWindow(Bitmap capture, int virtualX, int virtualY)
    {
        AvaloniaXamlLoader.Load(this);

        _capture = capture;
        _vsX = virtualX; _vsY = virtualY;
        _vsW = capture.Width; _vsH = capture.Height;

        _backdrop = this.FindControl<Avalonia.Controls.Image>("Backdrop")!;
        _dimLayer = this.FindControl<Avalonia.Controls.Canvas>("DimLayer")!;

        WindowState = WindowState.Normal;
        Position    = new PixelPoint(_vsX, _vsY);
        Width       = _vsW;
        Height      = _vsH;

        _backdrop.Source = CaptureService.ToAvaloniaBitmap(capture);
        _backdrop.Width  = _vsW;
        _backdrop.Height = _vsH;
        // The backdrop holds a full-screen native bitmap; it is released when the overlay closes.
        Closed += (_, _) => (_backdrop.Source as IDisposable)?.Dispose();

        Opened += (_, _) =>
        {
            double r = RenderScaling;
            // Falls back to the screen at the origin, then the primary screen, then 1.0 when
            // RenderScaling is not positive. For example, at 150% scaling a 3840x2160 capture
            // gives a scale of 1.5 and a 2560x1440 window.
            _scale = r > 0
                ? r
                : (Screens?.ScreenFromPoint(new PixelPoint(_vsX, _vsY))?.Scaling
                   ?? Screens?.Primary?.Scaling
                   ?? 1.0);
            Width  = _vsW / _scale;
            Height = _vsH / _scale;
            _backdrop.Width  = Width;
            _backdrop.Height = Height;
            Cursor = new Cursor(StandardCursorType.Cross);
            Activate(); Focus();
            // Redraws after Width and Height are converted to DIPs, so the veil spans the resized
            // window.
            UpdateOverlay();
        };

        KeyDown += OnKeyDown;
    }

    private void OnPointerPressed(object? sender, PointerPressedEventArgs e)
    {
        // Only a left-button press starts a selection; other buttons leave the state unchanged.
        if (!e.GetCurrentPoint(_dimLayer).Properties.IsLeftButtonPressed)
            return;
        _drawing = true;
        _origin  = e.GetPosition(_dimLayer);
        _rect    = new Rect(_origin.X, _origin.Y, 0, 0);
        UpdateOverlay();
    }

    private void OnPointerMoved(object? sender, PointerEventArgs e)
    {
        if (!_drawing) return;
        var pos = e.GetPosition(_dimLayer);
        // Min and Abs keep the size non-negative whatever the drag direction; dragging from
        // (100,80) to (40,120) gives (40,80,60,40).
        double x = Math.Min(_origin.X, pos.X), y = Math.Min(_origin.Y, pos.Y);
        double w = Math.Abs(pos.X - _origin.X), h = Math.Abs(pos.Y - _origin.Y);
        _rect = new Rect(x, y, w, h);
        UpdateOverlay();
    }

    private void OnPointerReleased(object? sender, PointerReleasedEventArgs e)
    {
        if (!_drawing) return;
        _drawing = false;
        // A click without movement leaves a zero-size rect, which falls to the else branch and
        // clears the selection.
        if (_rect is { Width: >= MinRect, Height: >= MinRect })
            CommitOcr();
        else
        {
            _rect = null;
            UpdateOverlay();
        }
    }

    private void OnKeyDown(object? sender, KeyEventArgs e)
    {
        if (e.Key == Key.Escape)
        {
            Cancelled?.Invoke();
            Close();
        }
        else if (e.Key == Key.Return && _rect is { Width: >= MinRect, Height: >= MinRect })
        {
            CommitOcr();
        }
    }

    // ── Dim + cutout rendering ───────────────────────────────────────────────

    private void UpdateOverlay()
    {
        // Each call rebuilds the layer from scratch, replacing all earlier shapes.
        _dimLayer.Children.Clear();

        // Dark veil + punched hole: full-window rect with the selection rect via
        // FillRule=EvenOdd.
        var full = new Avalonia.Media.RectangleGeometry(new Rect(0, 0, Width, Height));
        Geometry geo = full;
        if (_rect is { } r)
        {
            // With EvenOdd, the area covered by both rectangles stays unfilled, so the selection
            // shows the capture undimmed.
            var group = new GeometryGroup { FillRule = FillRule.EvenOdd };
            group.Children.Add(full);
            group.Children.Add(new Avalonia.Media.RectangleGeometry(r));
            geo = group;
        }

        _dimLayer.Children.Add(new Avalonia.Controls.Shapes.Path
        {
            Data               = geo,
            Fill               = new SolidColorBrush(Colors.Black, 0.62),
            IsHitTestVisible   = false,
        });

        // The "live" selection rect — thin red border around the hole.
        if (_rect is not { } rr) return;
        var rect = new Avalonia.Controls.Shapes.Rectangle
        {
            Width              = rr.Width,
            Height             = rr.Height,
            Stroke             = new SolidColorBrush(Avalonia.Media.Color.FromRgb(0xFF, 0x3B, 0x30), 1.0),
            StrokeThickness    = 2,
            Fill               = Avalonia.Media.Brushes.Transparent,
            IsHitTestVisible   = false,
        };
        Canvas.SetLeft(rect, rr.X);
        Canvas.SetTop(rect, rr.Y);
        _dimLayer.Children.Add(rect);
    }

    // ── Commit ────────────────────────────────────────────────────────────────

    private void CommitOcr()
    {
        if (_rect is not { } r) return;
        // Converts the DIP selection back to capture pixels; at scale 1.5, (10,20,100,50) becomes
        // (15,30,150,75).
        var crop = new System.Drawing.Rectangle(
            (int)Math.Round(r.X * _scale),
            (int)Math.Round(r.Y * _scale),
            (int)Math.Round(r.Width * _scale),
            (int)Math.Round(r.Height * _scale));
        // Clamps the crop to the capture bounds; a selection fully outside them becomes empty, and
        // the overlay cancels.
        crop.Intersect(new System.Drawing.Rectangle(0, 0, _capture.Width, _capture.Height));
        if (crop.Width <= 0 || crop.Height <= 0)
        {
            Cancelled?.Invoke();
            Close();
            return;
        }

        // Copies only the crop area in the capture's pixel format. The clone and the stream are
        // disposed at method exit, but the byte array outlives them.
        using var cropped = _capture.Clone(crop, _capture.PixelFormat);
        using var ms = new MemoryStream();
        cropped.Save(ms, ImageFormat.Png);
        var bytes = ms.ToArray();

        // Subscribers receive the bytes before Close runs, so the Closed handlers fire after them.
        Confirmed?.Invoke(bytes);
        Close();
    }
}
