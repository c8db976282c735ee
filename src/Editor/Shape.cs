using Avalonia;
using Avalonia.Media;

namespace RefDrop.Editor;

/// <summary>
/// One annotation in image pixels. Mutable because the editor grows the in-flight shape while the
/// pointer drags; it is not changed after it is committed.
/// </summary>
public sealed class Shape
{
    public ShapeType Type { get; set; }
    public Point Start { get; set; }
    public Point End { get; set; }
    public Color Stroke { get; set; }
    public double StrokeWidth { get; set; }
    /// <summary>Glyph size of a Text shape.</summary>
    public double FontSize { get; set; }
    public string? Text { get; set; }
}
