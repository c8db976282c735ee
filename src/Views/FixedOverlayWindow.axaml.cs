using System;
using System.Runtime.Versioning;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Input;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using RefDrop.Services;
using Path = Avalonia.Controls.Shapes.Path;

namespace RefDrop.Views
{
    [SupportedOSPlatform("windows6.1")]
    public partial class FixedOverlayWindow : Window
    {
        private readonly System.Drawing.Bitmap _capture;
        private readonly int _vsX, _vsY;       // virtual-screen pixel origin
        private readonly int _vsW, _vsH;       // virtual-screen pixel size
        private readonly int _rectW, _rectH;   // physical capture dimensions

        // Cursor position in Avalonia points (window coords, DIP space)
        private double _cursorX = -1, _cursorY = -1;

        // Scale factor: Avalonia points ↔ capture pixels (1.0 at 100 %, 1.25 at 125 %, etc.)
        private double _scale = 1.0;

        // UI elements - looked up by name in the constructor
        private Image _backdrop;
        private Canvas _dimLayer;
        private TextBlock _hintText;

        public event Action<byte[], System.Drawing.Rectangle>? Confirmed;
        public event Action? Cancelled;

        // Required by Avalonia's XAML loader (matched up via Class="RefDrop.Views.FixedOverlayWindow").
        public FixedOverlayWindow()
        {
            // Only the parameterised constructor sets the capture fields; calling this one fails
            // on purpose.
            throw new NotSupportedException(
                "Use FixedOverlayWindow(capture, x, y, w, h) — parameterless ctor exists for the XAML designer only.");
        }

        public FixedOverlayWindow(System.Drawing.Bitmap capture, int virtualX, int virtualY, int rectW, int rectH)
        {
            AvaloniaXamlLoader.Load(this);

            _capture = capture;
            _vsX = virtualX;
            _vsY = virtualY;
            _vsW = capture.Width;
            _vsH = capture.Height;
            // The box is clamped to the capture size so CurrentRect's maxX/maxY stay meaningful
            // and the crop never asks for more than the bitmap holds.
            _rectW = Math.Min(rectW, _vsW);
            _rectH = Math.Min(rectH, _vsH);

            // Find UI elements by name
            _backdrop = this.FindControl<Image>("Backdrop");
            _dimLayer = this.FindControl<Canvas>("DimLayer");
            _hintText = this.FindControl<TextBlock>("HintText");

            // Fullscreen from the XAML is switched off so the explicit Position and Size below
            // decide the window's geometry.
            WindowState = WindowState.Normal;   // Position + Size drive geometry, not state.
            // Size + Position drive the geometry without 'WindowState.FullScreen' fighting
            // with transient metadata from Screen.Scaling. We re-fit in Opened once we know
            // which screen we landed on.
            Position = new PixelPoint(_vsX, _vsY);
            Width = _vsW;
            Height = _vsH;

            // Backdrop = screenshot; drawn at logical size so it stays 1:1 with the dim holes.
            _backdrop.Source = CaptureService.ToAvaloniaBitmap(capture);
            _backdrop.Width = _vsW;
            _backdrop.Height = _vsH;
            // The backdrop holds a full-screen native bitmap; it is released when the overlay closes.
            Closed += (_, _) => (_backdrop.Source as IDisposable)?.Dispose();

            // Hint label
            _hintText.Text = $"{_rectW}×{_rectH} fixed · click to capture · Esc to cancel";

            // Now that we own a stable HWND, re-fit to the screen we actually landed on.
            Opened += (_, _) =>
            {
                var screenScaling = Screens?.ScreenFromPoint(new PixelPoint(_vsX, _vsY))?.Scaling;
                // RenderScaling is preferred because it is the factor this window renders with;
                // the screen and primary scalings are used only when it is not positive.
                _scale = RenderScaling > 0
                    ? RenderScaling
                    : screenScaling ?? Screens?.Primary?.Scaling ?? 1.0;
                // Width/Height are in DIP, so the pixel size of the capture is divided by the
                // scale to cover it exactly; e.g. 2560 px at 1.25 gives 2048 DIP.
                Width  = _vsW / _scale;
                Height = _vsH / _scale;
                _backdrop.Width  = Width;
                _backdrop.Height = Height;
                Activate();
                Focus();
                UpdateOverlay();
            };

            KeyDown += OnKeyDown;
        }

        private void OnPointerMoved(object? sender, PointerEventArgs e)
        {
            var pos = e.GetPosition(_dimLayer);
            _cursorX = pos.X;
            _cursorY = pos.Y;
            UpdateOverlay();
        }

        private void OnPointerPressed(object? sender, PointerPressedEventArgs e)
        {
            // Only the left button commits; other buttons are ignored.
            if (!e.GetCurrentPoint(_dimLayer).Properties.IsLeftButtonPressed) return;
            Commit();
        }

        private void OnKeyDown(object? sender, KeyEventArgs e)
        {
            if (e.Key == Key.Escape) { Cancelled?.Invoke(); Close(); }
            else if (e.Key == Key.Enter) { Commit(); }
        }

        // ── Helpers ──────────────────────────────────────────────────────────

        /// <summary>Compute the rect (in Avalonia point coords) under the cursor, clamped to the window.</summary>
        private Rect? CurrentRect()
        {
            // _cursorX starts at -1 and becomes non-negative only after a pointer move, so no box
            // is shown and Commit does nothing until the cursor has entered.
            if (_cursorX < 0) return null;   // cursor outside window — nothing to show yet

            // At 125 % a 400×300 capture box is 320×240 DIP on screen, so the drawn box and the
            // cropped pixels cover the same area.
            double pw = _rectW / _scale;    // capture-px → DIP
            double ph = _rectH / _scale;

            // Clamp so the rect never overflows the overlay edges; "snap" if already flush.
            double maxX = Math.Max(0, Width - pw);
            double maxY = Math.Max(0, Height - ph);
            double x = Math.Clamp(_cursorX - pw / 2.0, 0, maxX);
            double y = Math.Clamp(_cursorY - ph / 2.0, 0, maxY);
            return new Rect(x, y, pw, ph);
        }

        /// <summary>Rebuild the dim overlay + re-stroke the selection rect.</summary>
        private void UpdateOverlay()
        {
            // The layer is rebuilt from scratch on each move; without clearing, old dims and
            // outlines would stack up.
            _dimLayer.Children.Clear();
            var rect = CurrentRect();

            // Dim everything outside `rect` using an even-odd geometry layer:
            // path = full overlay - rect, so the hole(s) are left alone.
            var fullGeo = new RectangleGeometry(new Rect(0, 0, Width, Height));
            var geom = rect.HasValue
                ? (Geometry)new GeometryGroup
                {
                    // EvenOdd makes the inner rectangle a hole in the full-window fill, so only
                    // the area outside the box is dimmed.
                    FillRule = FillRule.EvenOdd,
                    Children =
                    {
                        fullGeo,
                        new RectangleGeometry(rect.Value),
                    }
                }
                : fullGeo;

            // Shapes are not hit-testable so pointer events keep reaching DimLayer, whose
            // transparent background is what makes it receive them.
            _dimLayer.Children.Add(new Path
            {
                Data = geom,
                Fill = new SolidColorBrush(Colors.Black, 0.62),
                IsHitTestVisible = false,
            });

            if (rect is not { } r) return;

            // Stroke border (red ring around the rect)
            _dimLayer.Children.Add(new Avalonia.Controls.Shapes.Rectangle
            {
                Width = r.Width,
                Height = r.Height,
                Stroke = new SolidColorBrush(Color.FromRgb(0xFF, 0x3B, 0x30), 1.0),
                StrokeThickness = 2.0,
                Fill = Brushes.Transparent,
                IsHitTestVisible = false,
                [Canvas.LeftProperty] = r.X,
                [Canvas.TopProperty] = r.Y,
            });
        }

        // ── Screenshot commit ────────────────────────────────────────────────

        private void Commit()
        {
            var r = CurrentRect();
            if (r is not { } rect) return;

            // DIP position times _scale gives capture pixels, e.g. rect.X 100 at 1.25 becomes 125.
            // Width and height use _rectW/_rectH directly so rounding never changes the output
            // size.
            var cap = new System.Drawing.Rectangle(
                x: (int)Math.Round(rect.X * _scale),
                y: (int)Math.Round(rect.Y * _scale),
                width: _rectW,
                height: _rectH);
            // Intersect with a zero-origin bounds rect (both operands in capture pixels).
            cap.Intersect(new System.Drawing.Rectangle(0, 0, _capture.Width, _capture.Height));

            // Defensive guard — only prevents a theoretical negative/zero clone path.
            if (cap.Width <= 0 || cap.Height <= 0) { Cancelled?.Invoke(); Close(); return; }

            // Clone takes capture-pixel coordinates, so cap must already be intersected with the
            // bitmap bounds; a rect reaching past the edge would make the crop fail.
            using var clone = _capture.Clone(cap, _capture.PixelFormat);
            using var ms = new System.IO.MemoryStream();
            clone.Save(ms, System.Drawing.Imaging.ImageFormat.Png);

            // Final placement = overlay origin + offset-in-capture (virtual-screen space).
            // 'cap' is already surface-relative (capture.Clone → surface-relative crop), so adding
            // _vsX/_vsY converts it to the virtual-screen physical coords the editor expects.
            var finalRect = new System.Drawing.Rectangle(cap.X + _vsX, cap.Y + _vsY, cap.Width, cap.Height);
            // The PNG bytes are copied out before the stream is disposed at the end of the method.
            Confirmed?.Invoke(ms.ToArray(), finalRect);
            Close();
        }
    }
}
