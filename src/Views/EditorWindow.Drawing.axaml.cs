using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using RefDrop.Editor;
using Shape = RefDrop.Editor.Shape;

namespace RefDrop.Views;

public partial class EditorWindow : Window
{
    /// <summary>Curated stroke palette; Red is the default. Kept here rather than in
    /// the ViewModel so it's a view concern; the ViewModel just holds the chosen color.</summary>
    private static readonly Color[] PaletteColors =
    {
        Color.FromRgb(0xFF, 0x3B, 0x30), // 0xFFFF3B30 — Red (default action)
        Color.FromRgb(0xFA, 0xCC, 0x15), // 0xFFFACC15 — Yellow
        Color.FromRgb(0x4A, 0xDE, 0x80), // 0xFF4ADE80 — Green
        Color.FromRgb(0x5B, 0x8D, 0xEF), // 0xFF5B8DEF — Blue
        Color.FromRgb(0xF1, 0xF1, 0xF3), // 0xFFF1F1F3 — White (high contrast on dark captures)
    };

    /// <summary>Open an on-canvas, caret-only TextBox where the user clicked with the
    /// Text tool, themed by the current Color(stroke)/Size(strokeWidth), and focus it
    /// so typing goes straight in. Committed Enter/click-away=keep / Esc=discard,
    /// handled by <see cref="CommitTextEditor"/> / <see cref="CancelTextEditor"/>.</summary>
    private void BeginTextEditor(Point at)
    {
        // The TextBox is positioned at the click, mirroring where the committed text
        // will be drawn.
        double fontSize = Math.Max(8, _vm.StrokeWidth >= 8 ? _vm.StrokeWidth * 3 : 24);

        var tb = new TextBox
        {
            Background       = Brushes.Transparent,
            BorderBrush      = new SolidColorBrush(_vm.StrokeColor) { Opacity = 1.0 },
            BorderThickness  = new Thickness(1),
            Foreground       = new SolidColorBrush(_vm.StrokeColor) { Opacity = 1.0 },
            FontSize         = fontSize,
            Padding          = new Thickness(2, 0, 2, 0),
            MinWidth         = 40,
            CaretBrush       = new SolidColorBrush(_vm.StrokeColor) { Opacity = 1.0 },
            AcceptsReturn    = false,
        };
        Canvas.SetLeft(tb, at.X);
        // The editing glyphs sit a few px below the intent text's baseline (which is drawn
        // ~0.15*fontSize above `at.Y`), so inset the TextBox by a similar amount so what
        // you see while typing matches the committed Text shape rather than a second line
        // pasted over it. Small; harmless when it differs slightly across fonts.
        Canvas.SetTop(tb, at.Y - fontSize * 0.15);
        _shapeLayer.Children.Add(tb);

        tb.KeyDown += OnTextEditorKeyDown;
        // LostFocus = "keep": committing on focus-loss is how click-away keeps the text.
        // Esc cancels and clears the editor first, so a later focus-loss commits nothing.
        tb.LostFocus += (_, _) => CommitTextEditor();

        _textEditor = tb;
        _textEditorOrigin = at;
        // Focus is posted rather than set directly because the new TextBox is not yet attached and
        // laid out; focusing it in the same pass may not take.
        Dispatcher.UIThread.Post(() => tb.Focus());
    }

    private void OnTextEditorKeyDown(object? sender, KeyEventArgs e)
    {
        // Let the input method finish composing before treating keys as commands.
        if (e.Key == Key.ImeProcessed) return;
        if (e.Key == Key.Escape)
        {
            // Esc cancels/discards; do not commit.
            CancelTextEditor();
            e.Handled = true;
        }
        else if (e.Key == Key.Enter)
        {
            CommitTextEditor();
            e.Handled = true;
        }
    }

    /// <summary>Keep the text: commit a <c>Text</c> shape at the origin, themed by the
    /// current Color/Size. No-op if not editing; an empty box is simply removed.</summary>
    private void CommitTextEditor()
    {
        if (_textEditor is null) return;

        var box = _textEditor;
        string text = box.Text ?? string.Empty;
        // Read the size from the box rather than recomputing it, so the committed Text shape
        // matches exactly what was typed even if the stroke width changed while editing.
        double fontSize = box.FontSize;
        var origin = _textEditorOrigin;
        var color = _vm.StrokeColor;
        // Clear the field before removing the box: removing a focused TextBox can raise LostFocus,
        // which calls back in here, and the null check at the top then makes that second call a
        // no-op instead of a duplicate commit.
        _textEditor = null;
        _shapeLayer.Children.Remove(box);

        // An empty box commits no shape, so the collection never changes and no redraw is
        // triggered by it; redraw by hand to leave the overlay matching the committed shapes.
        if (string.IsNullOrEmpty(text))
        {
            RedrawShapes();
            return;
        }

        // Committing changes the shape collection, whose change handler redraws the overlay, so no
        // explicit redraw is needed on this path.
        _vm.State.Commit(new Shape
        {
            Type = ShapeType.Text,
            Start = origin,     // canvas-space click point; RenderTargetBitmap honors it
            End = origin,       // unused for Text; not drag-defined
            Stroke = color,     // current Color
            StrokeWidth = _vm.StrokeWidth,
            FontSize = fontSize, // glyph size, size-tied (NOT StrokeWidth)
            Text = text,
        });
    }

    /// <summary>Discard in-progress text without committing anything.</summary>
    private void CancelTextEditor()
    {
        if (_textEditor is null) return;
        var box = _textEditor;
        // Cleared before removal so a LostFocus raised while the box leaves the tree finds no
        // editor and commits nothing.
        _textEditor = null;
        _shapeLayer.Children.Remove(box);
        RedrawShapes();
    }

    private void OnShapesChanged(object? sender, NotifyCollectionChangedEventArgs e) =>
        RedrawShapes();

    /// <summary>Rebuild the shape-overlay layer from the committed shapes and (if any)
    /// the in-flight shape. Called after every state change, so the overlay never
    /// drifts out of sync with the underlying arrays.</summary>
    private void RedrawShapes()
    {
        // The layer is rebuilt from scratch each time, so any control added to it outside this
        // method, including an open text editor, is dropped here.
        _shapeLayer.Children.Clear();
        foreach (var s in _vm.Shapes)
        {
            DrawShape(s);
        }
        // The in-flight shape is not yet committed, so the shapes list above doesn't
        // contain it; paint it separately so the user sees the shape taking shape as
        // they drag.
        if (_inFlight is not null)
        {
            // Drawn last so the shape being dragged paints above every committed shape.
            DrawShape(_inFlight);
        }
    }

    private void DrawShape(Shape shape)
    {
        switch (shape.Type)
        {
            case ShapeType.Arrow:
                DrawArrow(shape);
                break;
            case ShapeType.Rect:
                DrawRect(shape);
                break;
            case ShapeType.Ellipse:
                DrawEllipse(shape);
                break;
            case ShapeType.Text:
                DrawText(shape);
                break;
            case ShapeType.Blur:
                DrawBlur(shape);
                break;
        }
    }

    /// <summary>Draw a committed Text shape: a canvas-layer TextBlock at <c>Start</c>.
    /// It lives on the shape layer like the other shapes, so it is part of the export.</summary>
    private void DrawText(Shape shape)
    {
        if (string.IsNullOrEmpty(shape.Text)) return;

        var tb = new TextBlock
        {
            Text = shape.Text,
            Foreground = new SolidColorBrush(shape.Stroke),
            FontSize = shape.FontSize,
        };
        Canvas.SetLeft(tb, shape.Start.X);
        // TextBlock positions its top-left; nudge up a touch so the line's baseline
        // sits near Start rather than below it (matches the editing TextBox offset).
        Canvas.SetTop(tb, shape.Start.Y - (shape.FontSize * 0.15));
        _shapeLayer.Children.Add(tb);
    }

    /// <summary>Draw a committed Blur shape as a blur of the underlying captured pixels
    /// plus a translucent dark overlay so it reads as a distinct blurred region. The
    /// blurred content is the captured backdrop bitmap, rendered with a
    /// <see cref="BlurEffect"/> and cropped to the blur's rect — so the export
    /// (RenderTargetBitmap of the whole canvas) captures the genuinely blurred pixels,
    /// not a flat placeholder. Degenerate rects (zero/negative size after
    /// normalization) are skipped so a stray click can't produce an empty region.</summary>
    private void DrawBlur(Shape shape)
    {
        var (x, y, w, h) = NormalizeRect(shape);
        // Sizes under half a pixel on either axis are treated as a click rather than a drag and
        // draw nothing; the same threshold applies to rectangles and ellipses.
        if (w < 0.5 || h < 0.5) return;

        // Null when the backdrop has no source or its source is not a Bitmap; then only the dark
        // overlay is drawn.
        var bitmap = _backdrop.Source as Bitmap;

        // Blur the captured pixels: a Border clipping a backdrop Image (over-sized to the
        // full canvas, offset so the blur region shows the right underlying pixels) with a
        // BlurEffect. The Border's ClipToBounds clips the (larger) Image to just the blur
        // rect, so only the blurred content shows; the bitmap and border both live in the
        // same shape-overlay layer so the effect baked in is what RenderTargetBitmap
        // captures on export. Skipped if the backdrop didn't load (no pixels to blur).
        if (bitmap is not null)
        {
            var backdrop = new Image
            {
                Source = bitmap,
                // Over-size to the bitmap so the offset places the right source pixels
                // under the clip; IsHitTestVisible=false so it never steals input.
                Width = bitmap.PixelSize.Width,
                Height = bitmap.PixelSize.Height,
                Stretch = Stretch.None,
                IsHitTestVisible = false,
                RenderTransform = new TranslateTransform(-x, -y),
                Effect = new BlurEffect { Radius = 14 },
            };
            var clip = new Border
            {
                Width = w,
                Height = h,
                ClipToBounds = true,
                Child = backdrop,
                IsHitTestVisible = false,
            };
            Canvas.SetLeft(clip, x);
            Canvas.SetTop(clip, y);
            _shapeLayer.Children.Add(clip);
        }

        // A translucent dark overlay is always drawn so the region reads as redacted
        // even if the blur pass is skipped.
        var border = new Rectangle
        {
            Width = w,
            Height = h,
            Fill = new SolidColorBrush(Color.FromArgb(0x38, 0, 0, 0)),
            IsHitTestVisible = false,
        };
        Canvas.SetLeft(border, x);
        Canvas.SetTop(border, y);
        _shapeLayer.Children.Add(border);
    }

    private void DrawRect(Shape shape)
    {
        var (x, y, w, h) = NormalizeRect(shape);
        if (w < 0.5 || h < 0.5) return;

        var brush = new SolidColorBrush(shape.Stroke);
        var rect = new Rectangle
        {
            Width = w,
            Height = h,
            Stroke = brush,
            StrokeThickness = shape.StrokeWidth,
            Fill = Brushes.Transparent, // hit-testable interior isn't needed; outline only
        };
        Canvas.SetLeft(rect, x);
        Canvas.SetTop(rect, y);
        _shapeLayer.Children.Add(rect);
    }

    private void DrawEllipse(Shape shape)
    {
        var (x, y, w, h) = NormalizeRect(shape);
        if (w < 0.5 || h < 0.5) return;

        var brush = new SolidColorBrush(shape.Stroke);
        var ellipse = new Avalonia.Controls.Shapes.Ellipse
        {
            Width = w,
            Height = h,
            Stroke = brush,
            StrokeThickness = shape.StrokeWidth,
            Fill = Brushes.Transparent,
        };
        Canvas.SetLeft(ellipse, x);
        Canvas.SetTop(ellipse, y);
        _shapeLayer.Children.Add(ellipse);
    }

    /// <summary>Normalize a shape's Start/End into a top-left + size rect, regardless
    /// of drag direction (dragging up/left gives a negative delta that Avalonia shapes
    /// don't accept directly).</summary>
    private static (double x, double y, double w, double h) NormalizeRect(Shape shape)
    {
        double x = Math.Min(shape.Start.X, shape.End.X);
        double y = Math.Min(shape.Start.Y, shape.End.Y);
        // Absolute deltas keep size non-negative whichever way the drag went; dragging from (50,
        // 80) to (10, 20) gives x 10, y 20, w 40, h 60.
        double w = Math.Abs(shape.End.X - shape.Start.X);
        double h = Math.Abs(shape.End.Y - shape.Start.Y);
        return (x, y, w, h);
    }

    private void DrawArrow(Shape shape)
    {
        if (shape.Type != ShapeType.Arrow)
        {
            return;
        }

        var brush = new SolidColorBrush(shape.Stroke);

        double ax = shape.Start.X, ay = shape.Start.Y;
        double bx = shape.End.X,   by = shape.End.Y;
        double vx = bx - ax, vy = by - ay;
        double len = Math.Sqrt(vx * vx + vy * vy);
        // A near-zero length would make the unit direction divide by almost nothing, so such
        // arrows are not drawn.
        if (len < 0.5)
        {
            return;
        }

        // The head scales with stroke width but never drops below 10 long and 7 wide; width 4
        // gives a head 14 long and 9.6 wide.
        double arrowLen = Math.Max(10, shape.StrokeWidth * 3.5);
        double arrowHalf = Math.Max(7, shape.StrokeWidth * 2.4);
        double ux = vx / len, uy = vy / len;

        // Shorten the line so its thick round end-cap doesn't poke past the arrowhead root.
        double shaftEndX = bx - ux * arrowLen * 0.85;
        double shaftEndY = by - uy * arrowLen * 0.85;

        _shapeLayer.Children.Add(new Line
        {
            StartPoint = new Point(ax, ay),
            EndPoint = new Point(shaftEndX, shaftEndY),
            Stroke = brush,
            StrokeThickness = shape.StrokeWidth,
            StrokeLineCap = PenLineCap.Round,
        });

        // Filled triangular head: the tip plus two base corners placed either side of
        // the shaft, a head-length back from the tip.
        double px = -uy, py = ux; // perpendicular (rotate direction 90°)
        double baseX = bx - ux * arrowLen, baseY = by - uy * arrowLen;
        // Each base corner is half of arrowHalf from the shaft line, so the full base width is
        // arrowHalf, not twice it.
        var b1 = new Point(baseX + px * arrowHalf * 0.5, baseY + py * arrowHalf * 0.5);
        var b2 = new Point(baseX - px * arrowHalf * 0.5, baseY - py * arrowHalf * 0.5);

        _shapeLayer.Children.Add(new Polygon
        {
            Points = new List<Point> { new Point(bx, by), b1, b2 },
            Fill = brush,
            Stroke = brush,
            StrokeThickness = 1,
            StrokeLineCap = PenLineCap.Round,
        });
    }

    /// <summary>Render the composited canvas (backdrop + shaped annotations) to PNG
    /// bytes using RenderTargetBitmap. Reports user-facing errors via the shared
    /// <see cref="RefDrop.Services.Toaster"/> and returns null on failure.</summary>
    private byte[]? ExportPng()
    {
        // The export size comes from the host's explicit Width and Height truncated to whole
        // pixels; an unset size is NaN, which the check below must reject along with zero.
        int w = (int)_canvasHost.Width;
        int h = (int)_canvasHost.Height;
        if (w <= 0 || h <= 0)
        {
            RefDrop.Services.Toaster.Error(
                RefDrop.Services.LocalizationService.Get("Editor.Toast.NothingToExport.Title"),
                RefDrop.Services.LocalizationService.Get("Editor.Toast.NothingToExport.Body"));
            return null;
        }

        try
        {
            // Measuring and arranging at the export size first makes the layout match the bitmap
            // size before rendering.
            _canvasHost.Measure(new Size(w, h));
            _canvasHost.Arrange(new Rect(0, 0, w, h));

            // Rendering at 96 DPI maps one device-independent unit to one pixel, so the PNG is w
            // by h pixels.
            using var rtb = new RenderTargetBitmap(new PixelSize(w, h), new Vector(96, 96));
            rtb.Render(_canvasHost);

            using var ms = new MemoryStream();
            rtb.Save(ms);
            return ms.ToArray();
        }
        catch (Exception ex)
        {
            RefDrop.Services.Toaster.Error(
                RefDrop.Services.LocalizationService.Get("Editor.Toast.ExportFailed.Title"), ex.Message);
            return null;
        }
    }
}
