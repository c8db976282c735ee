using System.Collections.ObjectModel;
using Avalonia.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using RefDrop.Editor;
using RefDrop.Models;
using RefDrop.Services;

namespace RefDrop.ViewModels;

/// <summary>
/// State behind the annotation editor: the active tool, the stroke for the next shape and the
/// committed shapes with their undo history.
/// </summary>
public sealed partial class EditorViewModel : ViewModelBase
{
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasPropertySelection))]
    private ToolId _activeTool;

    [ObservableProperty] private Color _strokeColor;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(PropertySliderValue))]
    private double _strokeWidth = 4;

    /// <summary>The committed shapes, bottom to top.</summary>
    public ObservableCollection<Shape> Shapes { get; } = new();

    public EditorState State { get; }

    /// <summary>Drawing tools show colour and stroke; Select shows a hint instead.</summary>
    public bool HasPropertySelection => ActiveTool != ToolId.Select;

    /// <summary>The stroke slider's value; text is sized from it too.</summary>
    public double PropertySliderValue
    {
        get => StrokeWidth;
        set => StrokeWidth = value;
    }

    public EditorViewModel(SettingsService? settings)
    {
        State = new EditorState(Shapes);
        var editor = settings?.Current.Editor ?? new EditorSettings();
        ActiveTool = ToolFromName(editor.DefaultTool);
        StrokeColor = Color.TryParse(editor.DefaultColor, out var c) ? c : Color.Parse(new EditorSettings().DefaultColor);
    }

    /// <summary>
    /// Maps a settings tool name to a tool. ToolId and ShapeType are offset by one, so names are
    /// matched, never numbers; a name without a tool here ("pen") means Select.
    /// </summary>
    private static ToolId ToolFromName(string? name) => name?.ToLowerInvariant() switch
    {
        "arrow" => ToolId.Arrow,
        "rect" => ToolId.Rect,
        "ellipse" => ToolId.Ellipse,
        "text" => ToolId.Text,
        "blur" => ToolId.Blur,
        _ => ToolId.Select,
    };
}

/// <summary>Commit, undo and redo over the editor's shape list.</summary>
public sealed partial class EditorState : ObservableObject
{
    private readonly ObservableCollection<Shape> _shapes;
    private readonly Stack<Shape> _redo = new();

    public EditorState(ObservableCollection<Shape> shapes) { _shapes = shapes; }

    public bool CanRedo => _redo.Count > 0;

    /// <summary>Adds a shape; anything undone before it can no longer be redone.</summary>
    public void Commit(Shape shape)
    {
        _shapes.Add(shape);
        _redo.Clear();
        Notify();
    }

    public void Undo()
    {
        if (_shapes.Count == 0) return;
        var last = _shapes[^1];
        _shapes.RemoveAt(_shapes.Count - 1);
        _redo.Push(last);
        Notify();
    }

    public void Redo()
    {
        if (_redo.Count == 0) return;
        _shapes.Add(_redo.Pop());
        Notify();
    }

    // The Redo button binds its IsEnabled to CanRedo.
    private void Notify() => OnPropertyChanged(nameof(CanRedo));
}
