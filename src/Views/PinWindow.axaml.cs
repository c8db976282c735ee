using System;
using System.IO;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using Avalonia.Threading;

namespace RefDrop.Views;

/// <summary>
/// Floating reference window. Every state change is a Show/Close on itself.
/// </summary>
public partial class PinWindow : Window
{
    private readonly Image _img;

    public PinWindow()
    {
        InitializeComponent();
        _img = this.FindControl<Image>("Img")!;
        PointerPressed += OnPointerPressed;
    }

    /// <summary>
    /// Show the window flat and chrome-less, with the image capped at half of the
    /// primary display's working area.
    /// The window is sized to its own content (SizeToContent) and centered on the
    /// primary display's working area once layout has settled.
    /// </summary>
    public void ShowPinned(byte[] pngBytes)
    {
        try
        {
            using var ms = new MemoryStream(pngBytes);
            var bmp = new Bitmap(ms);
            _img.Source = bmp;

            if (Screens?.Primary is { } primary)
            {
                // Cap at 50% of the working area, which is in pixels; the image's size is in
                // device-independent units, so the cap is divided by the screen's scaling.
                var maxW = primary.WorkingArea.Width / 2 / primary.Scaling;
                var maxH = primary.WorkingArea.Height / 2 / primary.Scaling;
                // Only the dimension that is too large is set. Stretch="Uniform" keeps the aspect
                // ratio inside the box that results.
                if (bmp.PixelSize.Width > maxW) _img.Width = maxW;
                if (bmp.PixelSize.Height > maxH) _img.Height = maxH;
            }
        }
        catch (Exception ex)
        {
            // On a decode failure the window is still shown, with no image.
            Console.WriteLine("[pin] decode failed: " + ex.Message);
        }

        Show();

        var screen = Screens?.Primary;
        // With no primary screen the window keeps its default position.
        if (screen is null) return;

        // Native window is at natural image size. Center once that's applied.
        Dispatcher.UIThread.Post(() =>
        {
            var wa = screen.WorkingArea;
            // Bounds is in device-independent units but Position is in physical pixels, so the
            // size is scaled first. For example, 400 wide at scaling 1.5 gives 600 pixels.
            var scale = RenderScaling;
            var w = (int)Math.Ceiling(Bounds.Width * scale);
            var h = (int)Math.Ceiling(Bounds.Height * scale);
            // A 1920-wide working area and a 600-pixel window give an X of wa.X + 660.
            Position = new PixelPoint(
                wa.X + (wa.Width - w) / 2,
                wa.Y + (wa.Height - h) / 2);
        }, DispatcherPriority.Loaded);
    }

    /// <summary>
    /// Left-drag to move. Right-click to dismiss. (No title bar, so the close
    /// gesture has to live here.)
    /// </summary>
    private void OnPointerPressed(object? sender, PointerPressedEventArgs e)
    {
        var pt = e.GetCurrentPoint(this);
        if (pt.Properties.IsRightButtonPressed)
        {
            Close();
            // Return here so a close never falls through to starting a drag.
            return;
        }

        if (pt.Properties.IsLeftButtonPressed)
        {
            BeginMoveDrag(e);
        }
    }
}
