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
using Path = Avalonia.Controls.Shapes.Path;
using Brushes = Avalonia.Media.Brushes;

namespace RefDrop.Views;

/// <summary>
/// Full-screen overlay for region capture over a frozen screenshot. Drag to draw the selection;
/// once drawn (Ready) it can be moved, resized by its eight grips or redrawn, and committed to
/// one of the outputs, or to the default one with Enter. Esc cancels.
/// </summary>
[SupportedOSPlatform("windows6.1")]
public partial class OverlayWindow : Window
{
    private const double MinRect = 4;
    private const double GripSize = 8;

    private readonly Bitmap _capture;
    private readonly int _vsX, _vsY, _vsW, _vsH;

    private readonly Avalonia.Controls.Image _backdrop;
    private readonly Canvas _dimLayer;
    private readonly Border _outputBar;
    private readonly TextBlock _hintText;

    private CapturePhase _phase = CapturePhase.Drawing;
    private Interaction? _interaction;
    private Rect? _rect;
    private double _scale = 1;

    /// <summary>PNG of the crop, its rectangle on the virtual screen, and the output picked.</summary>
    public event Action<byte[], System.Drawing.Rectangle, CommitOutput>? Confirmed;
    public event Action? Cancelled;

    public OverlayWindow()
    {
        throw new NotSupportedException("Use OverlayWindow(SystemBitmap, int, int) — parameterless ctor exists for the XAML designer only.");
    }

    public OverlayWindow(Bitmap capture, int virtualX, int virtualY)
    {
        AvaloniaXamlLoader.Load(this);

        _capture = capture;
        _vsX = virtualX; _vsY = virtualY;
        _vsW = capture.Width; _vsH = capture.Height;

        _backdrop = this.FindControl<Avalonia.Controls.Image>("Backdrop")!;
        _dimLayer = this.FindControl<Canvas>("DimLayer")!;
        _outputBar = this.FindControl<Border>("OutputBar")!;
        _hintText = this.FindControl<TextBlock>("HintText")!;

        this.FindControl<Button>("ClipboardButton")!.Click += (_, _) => Commit(CommitOutput.Clipboard);
        this.FindControl<Button>("FileButton")!.Click += (_, _) => Commit(CommitOutput.File);
        this.FindControl<Button>("PureRefButton")!.Click += (_, _) => Commit(CommitOutput.PureRef);
        this.FindControl<Button>("EditButton")!.Click += (_, _) => Commit(CommitOutput.Edit);

        // Normal rather than the XAML FullScreen, so Position and Size can span the whole virtual
        // screen from its possibly negative origin.
        WindowState = WindowState.Normal;
        Position = new PixelPoint(_vsX, _vsY);
        Width = _vsW;
        Height = _vsH;

        _backdrop.Source = CaptureService.ToAvaloniaBitmap(capture);
        _backdrop.Width = _vsW;
        _backdrop.Height = _vsH;
        // The backdrop holds a full-screen native bitmap; it is released when the overlay closes.
        Closed += (_, _) => (_backdrop.Source as IDisposable)?.Dispose();

        Opened += (_, _) =>
        {
            // Same scale resolution as the other overlays: capture pixels per DIP.
            _scale = RenderScaling > 0
                ? RenderScaling
                : Screens?.ScreenFromPoint(new PixelPoint(_vsX, _vsY))?.Scaling ?? Screens?.Primary?.Scaling ?? 1.0;
            Width = _vsW / _scale;
            Height = _vsH / _scale;
            _backdrop.Width = Width;
            _backdrop.Height = Height;
            Cursor = new Cursor(StandardCursorType.Cross);
            Activate();
            Focus();
            UpdateOverlay();
        };

        KeyDown += OnKeyDown;
    }

    private void OnPointerPressed(object? sender, PointerPressedEventArgs e)
    {
        if (!e.GetCurrentPoint(_dimLayer).Properties.IsLeftButtonPressed) return;
        var p = e.GetPosition(_dimLayer);

        if (_phase == CapturePhase.Ready && _rect is { } r)
        {
            if (HitHandle(r, p, GripSize) is { } handle)
            {
                _interaction = new ResizingInteraction(handle, p, r);
                return;
            }
            if (r.Contains(p))
            {
                _interaction = new MovingInteraction(p, r);
                return;
            }
        }

        // Outside the selection (or nothing drawn yet): start a new one.
        _phase = CapturePhase.Drawing;
        _interaction = new DrawingInteraction(p);
        _rect = new Rect(p, p);
        UpdateOverlay();
    }

    private void OnPointerMoved(object? sender, PointerEventArgs e)
    {
        if (_interaction is null) return;
        var p = e.GetPosition(_dimLayer);
        _rect = _interaction switch
        {
            DrawingInteraction d => new Rect(
                new Avalonia.Point(Math.Min(d.Origin.X, p.X), Math.Min(d.Origin.Y, p.Y)),
                new Avalonia.Point(Math.Max(d.Origin.X, p.X), Math.Max(d.Origin.Y, p.Y))),
            MovingInteraction m => Move(m.Initial, p - m.Origin, new Avalonia.Size(Width, Height)),
            ResizingInteraction z => Resize(z.Which, z.Initial, p - z.Origin),
            _ => _rect,
        };
        UpdateOverlay();
    }

    private void OnPointerReleased(object? sender, PointerReleasedEventArgs e)
    {
        if (_interaction is null) return;
        _interaction = null;
        // A selection smaller than MinRect on either side counts as a click and is dropped.
        if (_rect is { Width: >= MinRect, Height: >= MinRect })
        {
            _phase = CapturePhase.Ready;
        }
        else
        {
            _rect = null;
            _phase = CapturePhase.Drawing;
        }
        UpdateOverlay();
    }

    private void OnKeyDown(object? sender, KeyEventArgs e)
    {
        if (e.Key == Key.Escape)
        {
            Cancelled?.Invoke();
            Close();
        }
        else if (e.Key == Key.Enter && _phase == CapturePhase.Ready)
        {
            Commit(CommitOutput.Default);
        }
    }

    /// <summary>
    /// The selection after dragging <paramref name="which"/> grip by <paramref name="delta"/>.
    /// Dragging a grip past the opposite edge flips the selection rather than inverting it.
    /// </summary>
    internal static Rect Resize(Handle which, Rect initial, Vector delta)
    {
        double l = initial.Left, t = initial.Top, r = initial.Right, b = initial.Bottom;
        if (which is Handle.TopLeft or Handle.Left or Handle.BottomLeft) l += delta.X;
        if (which is Handle.TopRight or Handle.Right or Handle.BottomRight) r += delta.X;
        if (which is Handle.TopLeft or Handle.Top or Handle.TopRight) t += delta.Y;
        if (which is Handle.BottomLeft or Handle.Bottom or Handle.BottomRight) b += delta.Y;
        return new Rect(new Avalonia.Point(Math.Min(l, r), Math.Min(t, b)), new Avalonia.Point(Math.Max(l, r), Math.Max(t, b)));
    }

    /// <summary>The selection moved by <paramref name="delta"/>, kept whole inside <paramref name="bounds"/>.</summary>
    internal static Rect Move(Rect initial, Vector delta, Avalonia.Size bounds)
    {
        var x = Math.Clamp(initial.X + delta.X, 0, Math.Max(0, bounds.Width - initial.Width));
        var y = Math.Clamp(initial.Y + delta.Y, 0, Math.Max(0, bounds.Height - initial.Height));
        return new Rect(x, y, initial.Width, initial.Height);
    }

    /// <summary>The grip within <paramref name="radius"/> of <paramref name="p"/>, corners first; null when none is.</summary>
    internal static Handle? HitHandle(Rect r, Avalonia.Point p, double radius)
    {
        foreach (var (handle, grip) in Grips(r))
        {
            if (Math.Abs(p.X - grip.X) <= radius && Math.Abs(p.Y - grip.Y) <= radius)
                return handle;
        }
        return null;
    }

    private static IEnumerable<(Handle, Avalonia.Point)> Grips(Rect r)
    {
        yield return (Handle.TopLeft, r.TopLeft);
        yield return (Handle.TopRight, r.TopRight);
        yield return (Handle.BottomRight, r.BottomRight);
        yield return (Handle.BottomLeft, r.BottomLeft);
        yield return (Handle.Top, new Avalonia.Point(r.Center.X, r.Top));
        yield return (Handle.Right, new Avalonia.Point(r.Right, r.Center.Y));
        yield return (Handle.Bottom, new Avalonia.Point(r.Center.X, r.Bottom));
        yield return (Handle.Left, new Avalonia.Point(r.Left, r.Center.Y));
    }

    private void UpdateOverlay()
    {
        _dimLayer.Children.Clear();

        var full = new RectangleGeometry(new Rect(0, 0, Width, Height));
        Geometry geo = full;
        if (_rect is { } hole)
        {
            var group = new GeometryGroup { FillRule = FillRule.EvenOdd };
            group.Children.Add(full);
            group.Children.Add(new RectangleGeometry(hole));
            geo = group;
        }
        _dimLayer.Children.Add(new Path
        {
            Data = geo,
            Fill = new SolidColorBrush(Colors.Black, 0.62),
            IsHitTestVisible = false,
        });

        var ready = _phase == CapturePhase.Ready && _interaction is null;
        _outputBar.IsVisible = ready;
        _hintText.Text = LocalizationService.Get(ready ? "Overlay.Hint.Ready" : "Overlay.Hint.Drawing");

        if (_rect is not { } r) return;
        var red = new SolidColorBrush(Avalonia.Media.Color.FromRgb(0xFF, 0x3B, 0x30));
        var border = new Avalonia.Controls.Shapes.Rectangle
        {
            Width = r.Width, Height = r.Height,
            Stroke = red, StrokeThickness = 2,
            Fill = Brushes.Transparent, IsHitTestVisible = false,
        };
        Canvas.SetLeft(border, r.X);
        Canvas.SetTop(border, r.Y);
        _dimLayer.Children.Add(border);

        // Size label above the selection, in capture pixels.
        var size = new TextBlock
        {
            Text = $"{(int)Math.Round(r.Width * _scale)}×{(int)Math.Round(r.Height * _scale)}",
            Foreground = Brushes.White, FontSize = 11, IsHitTestVisible = false,
        };
        Canvas.SetLeft(size, r.X);
        Canvas.SetTop(size, Math.Max(0, r.Y - 18));
        _dimLayer.Children.Add(size);

        if (_phase != CapturePhase.Ready) return;
        foreach (var (_, grip) in Grips(r))
        {
            var g = new Avalonia.Controls.Shapes.Rectangle
            {
                Width = GripSize, Height = GripSize,
                Fill = Brushes.White, Stroke = red, StrokeThickness = 1, IsHitTestVisible = false,
            };
            Canvas.SetLeft(g, grip.X - GripSize / 2);
            Canvas.SetTop(g, grip.Y - GripSize / 2);
            _dimLayer.Children.Add(g);
        }

        // The bar sits under the selection, or inside its bottom edge when there is no room below.
        var barTop = r.Bottom + 8 + 40 <= Height ? r.Bottom + 8 : Math.Max(0, r.Bottom - 48);
        _outputBar.Margin = new Thickness(Math.Max(0, r.X), barTop, 0, 0);
    }

    private void Commit(CommitOutput output)
    {
        if (_rect is not { } r) return;
        // DIP selection to capture pixels, clipped to the bitmap.
        var crop = new System.Drawing.Rectangle(
            (int)Math.Round(r.X * _scale),
            (int)Math.Round(r.Y * _scale),
            (int)Math.Round(r.Width * _scale),
            (int)Math.Round(r.Height * _scale));
        crop.Intersect(new System.Drawing.Rectangle(0, 0, _capture.Width, _capture.Height));
        if (crop.Width <= 0 || crop.Height <= 0)
        {
            Cancelled?.Invoke();
            Close();
            return;
        }

        using var cropped = _capture.Clone(crop, _capture.PixelFormat);
        using var ms = new MemoryStream();
        cropped.Save(ms, ImageFormat.Png);
        var screenRect = new System.Drawing.Rectangle(crop.X + _vsX, crop.Y + _vsY, crop.Width, crop.Height);
        Confirmed?.Invoke(ms.ToArray(), screenRect, output);
        Close();
    }
}
