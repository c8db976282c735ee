using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.VisualTree;
using RefDrop.Services;
using RefDrop.ViewModels;
using RefDrop.Views;

namespace RefDrop.Tests;

public class OutputAndHistoryTests
{
    [Fact]
    public void SaveToFile_expands_the_timestamp_never_overwrites_and_reencodes_jpg()
    {
        // The "new" subfolder does not exist yet, so SaveToFile must create it.
        var folder = Path.Combine(Directory.CreateTempSubdirectory("refdrop-save").FullName, "new");
        var png = TestImages.Png(8, 6);

        var first = OutputService.SaveToFile(png, folder, "shot-{timestamp}", "png");
        // No placeholder in the pattern, so "shot" is used as is; the repeat must get "-2" instead
        // of overwriting.
        var second = OutputService.SaveToFile(png, folder, "shot", "png");
        var third = OutputService.SaveToFile(png, folder, "shot", "png");
        var jpg = OutputService.SaveToFile(png, folder, "shot", "jpg");

        Assert.Matches(@"^shot-\d{8}-\d{6}\.png$", Path.GetFileName(first));
        // A PNG request writes the given bytes unchanged.
        Assert.Equal(png, File.ReadAllBytes(first));
        Assert.Equal(new[] { "shot.png", "shot-2.png" }, new[] { second, third }.Select(Path.GetFileName));
        // The jpg does not collide with shot.png, since only the same name and extension counts as
        // taken.
        Assert.Equal("shot.jpg", Path.GetFileName(jpg));
        // JPEG data starts with FF D8, so the PNG input was re-encoded, not copied.
        Assert.Equal(new byte[] { 0xFF, 0xD8 }, File.ReadAllBytes(jpg)[..2]);
    }

    private static CaptureEntry Entry(string name, string source, string? meta = null, bool starred = false)
        => new() { PngPath = $"/captures/{name}.png", Width = 40, Height = 30, SourceType = source, SourceMeta = meta, Starred = starred };

    [Fact]
    public void HistoryStore_inserts_counts_stars_deletes_and_clears()
    {
        // HistoryStore.Instance is shared by every test, so each test clears it first.
        var store = HistoryStore.Instance;
        store.Clear();
        var a = Entry("a", "region");
        // Quotes and an apostrophe in the path and JSON meta check that stored values come back
        // unchanged.
        var b = Entry("it's \"quoted\"", "browser", """{"url":"https://example.org"}""");
        store.Insert(a);
        store.Insert(b);
        Assert.Equal(2, store.Count());

        store.SetStarred(b.Id, true);
        var listed = store.List().Single(e => e.Id == b.Id);
        Assert.True(listed.Starred);
        Assert.Equal(b.PngPath, listed.PngPath);
        Assert.Equal(b.SourceMeta, listed.SourceMeta);

        store.Delete(a.Id);
        Assert.Equal(new[] { b.Id }, store.List().Select(e => e.Id));
        store.Clear();
        Assert.Equal(0, store.Count());
    }

    [Fact]
    public void History_view_model_searches_filters_and_tells_empty_from_no_matches()
    {
        HistoryStore.Instance.Clear();
        var vm = new HistoryViewModel();
        vm.Reload();
        Assert.True(vm.IsEmpty);
        Assert.False(vm.HasNoMatches);

        HistoryStore.Instance.Insert(Entry("sunset", "region"));
        HistoryStore.Instance.Insert(Entry("forest", "browser", """{"url":"https://trees.example"}"""));
        HistoryStore.Instance.Insert(Entry("mockup", "window", starred: true));
        vm.Reload();
        // "all" and "starred" come first, then the source types present, here in alphabetical
        // order.
        Assert.Equal(new[] { "all", "starred", "browser", "region", "window" }, vm.Chips.Select(c => c.Id));

        // The search ignores case and also matches the source URL in SourceMeta, not only the
        // title.
        vm.Search = "TREES";
        Assert.Equal(new[] { "forest" }, vm.Rows.Select(r => r.DisplayTitle));
        vm.Search = "";
        vm.Chips.Single(c => c.Id == "starred").Select.Execute(null);
        Assert.Equal(new[] { "mockup" }, vm.Rows.Select(r => r.DisplayTitle));
        Assert.True(vm.Chips.Single(c => c.Id == "starred").IsActive);

        vm.Search = "sunset";
        // A filter that hides every row counts as no matches, not as an empty history.
        Assert.Equal(0, vm.VisibleCount);
        Assert.True(vm.HasNoMatches);
        Assert.False(vm.IsEmpty);
        vm.ClearFilters.Execute(null);
        Assert.Equal(3, vm.VisibleCount);
        // ClearFilters resets both the search (all 3 rows visible again) and the filter.
        Assert.Equal("all", vm.Filter);
        HistoryStore.Instance.Clear();
    }

    [AvaloniaFact]
    public async Task A_history_card_opens_its_image_in_the_editor()
    {
        var path = OutputService.SaveToFile(TestImages.Png(30, 20), TestEnvironment.Root, "card", "png");
        var row = new HistoryRowViewModel(new CaptureEntry { PngPath = path, Width = 30, Height = 20 });
        row.OpenInViewer();
        Assert.True(await RunningApp.Until(() => RunningApp.Lifetime.Windows.OfType<EditorWindow>().Any()));
        var editor = RunningApp.Lifetime.Windows.OfType<EditorWindow>().Last();
        // The editor canvas takes the image's pixel width.
        Assert.Equal(30, editor.FindControl<Grid>("CanvasHost")!.Width);
        editor.Close();
    }

    [AvaloniaFact]
    public async Task Hovering_a_history_card_shows_its_chips()
    {
        HistoryStore.Instance.Clear();
        HistoryStore.Instance.Insert(Entry("hover", "region"));
        var window = new HistoryWindow();
        window.Show();
        Border? Chips() => window.GetVisualDescendants().OfType<Border>().FirstOrDefault(b => b.Classes.Contains("chips"));
        Assert.True(await RunningApp.Until(() => Chips() is not null));
        // Chips stay hidden until the card is hovered.
        Assert.Equal(0, Chips()!.Opacity);
        var card = Chips()!.GetVisualAncestors().OfType<Border>().First(b => b.Classes.Contains("card"));
        // A point 5,5 inside the card, turned into window coordinates for the pointer move.
        window.MouseMove(card.TranslatePoint(new Avalonia.Point(5, 5), window)!.Value);
        Assert.True(await RunningApp.Until(() => Chips()!.Opacity == 1));
        window.Close();
        HistoryStore.Instance.Clear();
    }

    [AvaloniaFact]
    public async Task The_capture_floater_pins_closes_on_X_and_closes_itself_after_5_seconds()
    {
        CaptureFloaterWindow Newest() => RunningApp.Lifetime.Windows.OfType<CaptureFloaterWindow>().Last();
        void Click(Window w, string name) => w.FindControl<Button>(name)!.RaiseEvent(new Avalonia.Interactivity.RoutedEventArgs(Button.ClickEvent));
        var png = TestImages.Png(50, 40);

        Toaster.ShowCapture(png, null);
        Click(Newest(), "PinBtn");
        var pin = RunningApp.Lifetime.Windows.OfType<PinWindow>().Single();
        Assert.Equal(50, ((Avalonia.Media.Imaging.Bitmap)pin.FindControl<Image>("Img")!.Source!).PixelSize.Width);
        pin.Close();

        Toaster.ShowCapture(png, null);
        var dismissed = Newest();
        Click(dismissed, "CloseBtn");
        Assert.True(await RunningApp.Until(() => !RunningApp.Lifetime.Windows.Contains(dismissed)));

        Toaster.ShowCapture(png, null);
        var waiting = Newest();
        // Still open after 4 s, then gone within 3 s more: this brackets the 5-second close.
        await Task.Delay(4000);
        Assert.Contains(waiting, RunningApp.Lifetime.Windows);
        Assert.True(await RunningApp.Until(() => !RunningApp.Lifetime.Windows.Contains(waiting), 3000));
    }
}
