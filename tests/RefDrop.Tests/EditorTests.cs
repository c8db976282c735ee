using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.Threading;
using Avalonia.VisualTree;
using RefDrop.Editor;
using RefDrop.Models;
using RefDrop.Services;
using RefDrop.ViewModels;
using RefDrop.Views;
using SkiaSharp;

namespace RefDrop.Tests;

public class EditorTests
{
    private static Shape Rect() => new() { Type = ShapeType.Rect, Start = new Point(1, 1), End = new Point(9, 9) };

    [Fact]
    public void Undo_and_redo_walk_the_history_and_a_new_commit_drops_what_was_undone()
    {
        // No settings service, so built-in defaults apply.
        var vm = new EditorViewModel(null);
        var (a, b, c) = (Rect(), Rect(), Rect());
        vm.State.Commit(a);
        vm.State.Commit(b);
        // A fresh commit leaves nothing to redo.
        Assert.False(vm.State.CanRedo);

        vm.State.Undo();
        Assert.Equal(new[] { a }, vm.Shapes);
        Assert.True(vm.State.CanRedo);
        vm.State.Redo();
        Assert.Equal(new[] { a, b }, vm.Shapes);

        vm.State.Undo();
        // This commit drops b, so the Redo that follows does nothing.
        vm.State.Commit(c);
        Assert.False(vm.State.CanRedo);
        vm.State.Redo();
        Assert.Equal(new[] { a, c }, vm.Shapes);

        // The third Undo goes beyond the history and must be a no-op.
        vm.State.Undo(); vm.State.Undo(); vm.State.Undo();
        Assert.Empty(vm.Shapes);
    }

    [Fact]
    public void The_default_tool_and_colour_come_from_the_settings_by_name()
    {
        var settings = new SettingsService();
        var original = settings.Current;
        try
        {
            // Casting would turn "ellipse" (ShapeType 2) into ToolId.Rect.
            settings.Update(original with { Editor = new EditorSettings { DefaultTool = "ellipse", DefaultColor = "#112233" } });
            var vm = new EditorViewModel(settings);
            Assert.Equal(ToolId.Ellipse, vm.ActiveTool);
            Assert.Equal(Color.Parse("#112233"), vm.StrokeColor);
            // A drawing tool starts with its property panel shown.
            Assert.True(vm.HasPropertySelection);

            settings.Update(original with { Editor = new EditorSettings { DefaultTool = "pen" } });
            // "pen" is not taken as a default tool; the editor starts on Select.
            Assert.Equal(ToolId.Select, new EditorViewModel(settings).ActiveTool);
        }
        finally { settings.Update(original); }
    }

    [AvaloniaFact]
    public void Drawing_a_rectangle_with_the_pointer_saves_it_into_the_image()
    {
        var editor = new EditorWindow(TestImages.Png(120, 80, SKColors.White), null);
        editor.Show();
        // R picks the rectangle tool.
        editor.KeyPress(Key.R, RawInputModifiers.None, PhysicalKey.R, "r");
        var layer = editor.FindControl<Canvas>("ShapeLayer")!;
        // The pixel checks below assume the shape layer maps 1:1 onto the 120×80 image.
        Point At(double x, double y) => layer.TranslatePoint(new Point(x, y), editor)!.Value;

        // A 2 px drag is a click and adds nothing.
        editor.MouseDown(At(5, 5), MouseButton.Left);
        editor.MouseMove(At(6, 6));
        editor.MouseUp(At(6, 6), MouseButton.Left);
        // The rectangle spans (20,20)-(100,60); the intermediate move exercises live updating.
        editor.MouseDown(At(20, 20), MouseButton.Left);
        editor.MouseMove(At(60, 40));
        editor.MouseMove(At(100, 60));
        editor.MouseUp(At(100, 60), MouseButton.Left);

        var redo = editor.FindControl<Button>("BtnRedo")!;
        // Undo then redo, so the saved image holds the rectangle and redo ends up disabled.
        editor.KeyPress(Key.Z, RawInputModifiers.Control, PhysicalKey.Z, "z");
        Assert.True(redo.IsEnabled);
        editor.KeyPress(Key.Z, RawInputModifiers.Control | RawInputModifiers.Shift, PhysicalKey.Z, "Z");
        Assert.False(redo.IsEnabled);

        var saveFolder = OutputService.DefaultSaveFolder;
        // Listing files beforehand lets Single pick out the one new file, and fail if there is
        // none or more than one.
        var before = Directory.Exists(saveFolder) ? Directory.GetFiles(saveFolder) : Array.Empty<string>();
        var save = editor.GetVisualDescendants().OfType<Button>().Single(b => b.Classes.Contains("primary"));
        save.RaiseEvent(new Avalonia.Interactivity.RoutedEventArgs(Button.ClickEvent));
        var saved = Directory.GetFiles(saveFolder).Except(before).Single();
        editor.Close();

        using var image = SKBitmap.Decode(saved);
        Assert.Equal((120, 80), (image.Width, image.Height));
        // x = 20 and y = 40 lie on the left edge of the drag from (20,20) to (100,60).
        var stroke = image.GetPixel(20, 40);   // on the left edge
        Assert.True(stroke.Blue > 200 && stroke.Red < 150, $"edge pixel {stroke}");
        Assert.Equal(SKColors.White, image.GetPixel(60, 40));   // inside stays clear
        Assert.Equal(SKColors.White, image.GetPixel(6, 6));     // the click drew nothing
    }

    [AvaloniaFact]
    public void Escape_discards_the_text_being_typed()
    {
        var editor = new EditorWindow(TestImages.Png(120, 80, SKColors.White), null);
        editor.Show();
        editor.KeyPress(Key.T, RawInputModifiers.None, PhysicalKey.T, "t");
        var layer = editor.FindControl<Canvas>("ShapeLayer")!;
        var at = layer.TranslatePoint(new Point(20, 20), editor)!.Value;
        editor.MouseDown(at, MouseButton.Left);
        editor.MouseUp(at, MouseButton.Left);
        // Lets the text entry that the click opened appear before typing.
        Dispatcher.UIThread.RunJobs();
        editor.KeyTextInput("Hello");
        editor.KeyPress(Key.Escape, RawInputModifiers.None, PhysicalKey.Escape, null);

        // Both the model and the canvas must be empty after Escape.
        Assert.Empty(((EditorViewModel)editor.DataContext!).Shapes);
        Assert.Empty(layer.Children);
        editor.Close();
    }
}
