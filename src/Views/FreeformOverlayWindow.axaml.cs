/*
 * Shows a full-screen capture in a window placed at the virtual-screen origin, so the user can
 * click polygon vertices over a dimmed layer. The capture is then cut to that polygon. Clicks add
 * points in window units, and the pointer trails as a provisional last vertex. Backspace removes
 * the newest point and Escape cancels. Enter or a double-tap with at least three points runs
 * Commit, which scales the points by the factor fixed when the window opened. Commit crops the
 * capture to the polygon's bounds, draws only inside the polygon, and raises Confirmed with PNG
 * bytes and the screen rectangle.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.Platform;
using Avalonia.Collections;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using Avalonia.Styling;
using Avalonia.Markup.Xaml;
using System.Linq;
using BitmapD = System.Drawing.Bitmap;
using PointD = System.Drawing.Point;
using SizeD = System.Drawing.Size;
using RectD = System.Drawing.Rectangle;
using GraphicsD = System.Drawing.Graphics;
using SmoothingModeD = System.Drawing.Drawing2D.SmoothingMode;
using GraphicsPathD = System.Drawing.Drawing2D.GraphicsPath;
using RefDrop.Services;

namespace RefDrop.Views;

[System.Runtime.Versioning.SupportedOSPlatform("windows6.1")]
public partial class FreeformOverlayWindow : Window
{
    /// <summary>
    /// Raised with the PNG of the polygon crop and its rectangle in virtual-screen pixels, just
    /// before the window closes.
    /// </summary>
    public event Action<byte[], System.Drawing.Rectangle>? Confirmed;
    /// <summary>
    /// Raised on Escape, and also when the polygon's bounds fall entirely outside the capture.
    /// </summary>
    public event Action? Cancelled;

    private readonly System.Drawing.Bitmap _capture;
    /// <summary>
    /// Virtual-screen origin of the capture in physical pixels; width and height are taken from the
    /// bitmap itself.
    /// </summary>
    private readonly int _vsX, _vsY, _vsW, _vsH;
    /// <summary>
    /// Vertices relative to the dim layer, in window units; Commit multiplies them by _scale to
    /// reach capture pixels.
    /// </summary>
    private readonly List<Avalonia.Point> _points = new();
    /// <summary>
    /// Device pixels per window unit; it stays 1.0 until Opened runs.
    /// </summary>
    private double _scale = 1.0;
    private Avalonia.Controls.Image? _backdrop;
    private Avalonia.Controls.Canvas? _dimLayer;
    /// <summary>
    /// Latest pointer position, drawn as a trailing vertex but never committed.
    /// </summary>
    private Avalonia.Point _cursor;

    public FreeformOverlayWindow()
    {
        throw new NotSupportedException(
            "Use FreeformOverlayWindow(capture, x, y) — parameterless ctor exists for the XAML designer only.");
    }

    public FreeformOverlayWindow(System.Drawing.Bitmap capture, int virtualX, int virtualY)
    {
        AvaloniaXamlLoader.Load(this);
        _capture = capture;
        _vsX = virtualX;
        _vsY = virtualY;
        _vsW = capture.Width;
        _vsH = capture.Height;

        _backdrop = this.FindControl<Avalonia.Controls.Image>("Backdrop");
        _dimLayer = this.FindControl<Avalonia.Controls.Canvas>("DimLayer");

        WindowState = Avalonia.Controls.WindowState.Normal;
        // Position is in pixels, so the top-left lands on the virtual-screen origin, which can be
        // negative on multi-monitor layouts.
        Position = new Avalonia.PixelPoint(_vsX, _vsY);
        Width = _vsW;
        Height = _vsH;

        _backdrop!.Source = Services.CaptureService.ToAvaloniaBitmap(capture);
        _backdrop.Width = _vsW;
        _backdrop.Height = _vsH;
        // The backdrop holds a full-screen native bitmap; it is released when the overlay closes.
        Closed += (_, _) => (_backdrop?.Source as IDisposable)?.Dispose();

        Opened += (_, _) =>
        {
            var screenScaling = Screens?.ScreenFromPoint(new Avalonia.PixelPoint(_vsX, _vsY))?.Scaling;
            // Uses the window's own RenderScaling first, then the screen at the origin, then the
            // primary screen, then 1.0. For example, a 3840x2160 capture at scaling 1.5 gives a
            // 2560x1440-unit window.
            _scale = RenderScaling > 0 ? RenderScaling
                     : screenScaling ?? Screens?.Primary?.Scaling ?? 1.0;
            Width = _vsW / _scale;
            Height = _vsH / _scale;
            _backdrop.Width = Width;
            _backdrop.Height = Height;

            Activate();
            Focus();
            UpdateOverlay();
        };
        KeyDown += OnKeyDown;
    }

    private void OnPointerPressed(object? sender, PointerPressedEventArgs e)
    {
        // Only the left button adds a vertex.
        if (!e.GetCurrentPoint(_dimLayer).Properties.IsLeftButtonPressed) return;
        _points.Add(e.GetPosition(_dimLayer));
        UpdateOverlay();
    }

    private void OnPointerMoved(object? sender, PointerEventArgs e)
    {
        _cursor = e.GetPosition(_dimLayer);
        // With no vertices there is no outline to follow the pointer, so no redraw is needed.
        if (_points.Count > 0) UpdateOverlay();
    }

    private void OnDoubleTapped(object? sender, TappedEventArgs e)
    {
        // Fewer than three points enclose no area, so the gesture is ignored.
        if (_points.Count >= 3) Commit();
    }

    private void OnKeyDown(object? sender, KeyEventArgs e)
    {
        switch (e.Key)
        {
            case Key.Back:
                if (_points.Count > 0) { _points.RemoveAt(_points.Count - 1); UpdateOverlay(); }
                break;
            case Key.Enter:
                if (_points.Count >= 3) Commit();
                break;
            case Key.Escape:
                Cancelled?.Invoke();
                Close();
                break;
        }
    }

    private void UpdateOverlay()
    {
        // Every change rebuilds all overlay shapes from scratch.
        _dimLayer!.Children.Clear();

        var txPoints = new Avalonia.Collections.AvaloniaList<Avalonia.Point>(_points);
        // The pointer is appended so the outline and hole track the mouse live.
        if (_points.Count > 0)
            txPoints.Add(_cursor);

        Avalonia.Media.Geometry fillGeo = new Avalonia.Media.RectangleGeometry(
            new Avalonia.Rect(0, 0, Width, Height));

        if (_points.Count >= 1)
        {
            var polyGeo = new Avalonia.Media.PolylineGeometry(txPoints, true);
            // With EvenOdd, area covered by both the rectangle and the polygon becomes a hole that
            // stays undimmed, while everything else is darkened at 0.62 opacity.
            var group = new Avalonia.Media.GeometryGroup { FillRule = Avalonia.Media.FillRule.EvenOdd };
            group.Children.Add(fillGeo);
            group.Children.Add(polyGeo);
            fillGeo = group;
        }

        var fillPath = new Avalonia.Controls.Shapes.Path
        {
            Data = fillGeo,
            Fill = new Avalonia.Media.SolidColorBrush(Avalonia.Media.Colors.Black, 0.62),
            IsHitTestVisible = false,
        };
        _dimLayer.Children.Add(fillPath);

        // Without vertices only the full dim is shown.
        if (_points.Count == 0)
            return;

        var poly = new Avalonia.Controls.Shapes.Polyline
        {
            Points = txPoints,
            Stroke = new Avalonia.Media.SolidColorBrush(Avalonia.Media.Color.FromRgb(255, 59, 48)),
            StrokeThickness = 2,
            IsHitTestVisible = false,
        };
        _dimLayer.Children.Add(poly);

        // Markers are drawn for committed vertices only, not for the pointer.
        foreach (var p in _points)
        {
            var dot = new Avalonia.Controls.Shapes.Ellipse
            {
                Width = 8,
                Height = 8,
                Fill = Avalonia.Media.Brushes.White,
                Stroke = new Avalonia.Media.SolidColorBrush(Avalonia.Media.Color.FromRgb(255, 59, 48)),
                StrokeThickness = 1.5,
                IsHitTestVisible = false,
            };
            // Offsets by half the 8-unit size so the dot is centred on the vertex.
            Avalonia.Controls.Canvas.SetLeft(dot, p.X - 4);
            Avalonia.Controls.Canvas.SetTop(dot, p.Y - 4);
            _dimLayer.Children.Add(dot);
        }
    }

    private void Commit()
    {
        if (_points.Count < 3) return;

        // Converts to capture pixels and drops the trailing pointer vertex. At scale 1.5, (100.4,
        // 50) becomes (150.6, 75).
        var txPoints = _points.Select(p => new Avalonia.Point(p.X * _scale, p.Y * _scale)).ToArray();
        // Floor on the minimum and ceiling on the maximum let the box cover every fractional
        // vertex. For example, 150.6 to 300.2 gives columns 150 to 301.
        int minX = (int)Math.Floor(txPoints.Min(p => p.X));
        int minY = (int)Math.Floor(txPoints.Min(p => p.Y));
        int maxX = (int)Math.Ceiling(txPoints.Max(p => p.X));
        int maxY = (int)Math.Ceiling(txPoints.Max(p => p.Y));
        var clipped = new System.Drawing.Rectangle(minX, minY, maxX - minX, maxY - minY);
        // Trims the box to the capture bounds before any pixels are read.
        clipped.Intersect(new System.Drawing.Rectangle(0, 0, _capture.Width, _capture.Height));
        if (clipped.Width <= 0 || clipped.Height <= 0)
        {
            Cancelled?.Invoke();
            Close();
            return;
        }

        // Shifts the vertices into crop-local coordinates so the polygon lines up with the new
        // bitmap's origin.
        var points = txPoints.Select(p => new PointF((float)(p.X - clipped.X), (float)(p.Y - clipped.Y))).ToArray();

        // An ARGB bitmap, so pixels outside the polygon clip are never drawn and carry alpha into
        // the PNG.
        using var bmp = new BitmapD(clipped.Width, clipped.Height,
            System.Drawing.Imaging.PixelFormat.Format32bppArgb);
        using (var g = System.Drawing.Graphics.FromImage(bmp))
        {
            g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
            using var path = new System.Drawing.Drawing2D.GraphicsPath();
            path.AddPolygon(points);
            g.SetClip(path);
            // Copies the clipped source rectangle to (0,0), limited to the polygon clip.
            g.DrawImage(_capture, 0, 0, clipped, System.Drawing.GraphicsUnit.Pixel);
        }

        using var ms = new MemoryStream();
        bmp.Save(ms, ImageFormat.Png);
        var png = ms.ToArray();

        // Adds the origin back to turn capture-relative pixels into virtual-screen coordinates.
        var screenRect = new System.Drawing.Rectangle(clipped.X + _vsX, clipped.Y + _vsY, clipped.Width, clipped.Height);
        Confirmed?.Invoke(png, screenRect);
        Close();
    }
}
