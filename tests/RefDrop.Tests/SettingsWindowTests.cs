using System.Net.Http.Json;
using System.Text.Json;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.LogicalTree;
using Avalonia.VisualTree;
using RefDrop.Models;
using RefDrop.Services;
using RefDrop.ViewModels;
using RefDrop.Views;

namespace RefDrop.Tests;

public class SettingsWindowTests : RestoresSettingsFile
{
    /// <summary>
    /// A temp folder per test instance keeps exported files apart.
    /// </summary>
    private readonly string _dir = Directory.CreateTempSubdirectory("refdrop-settings").FullName;

    [Fact]
    public void Export_then_import_restores_the_settings_and_rebuilds_the_hotkey_rows()
    {
        var service = new SettingsService();
        // Setting view-model properties writes through to the service, as the later check on
        // service.Current shows.
        var vm = new SettingsViewModel(service) { SaveFormat = "jpg", UpdateMode = "notify" };
        vm.SetHotkey("capture.ocr", "Ctrl+Alt+O");
        var file = Path.Combine(_dir, SettingsViewModel.SuggestedExportFileName());
        vm.ExportTo(file);

        vm.SaveFormat = "png";
        // Changing both values before import shows that import restores the format and the
        // hotkeys.
        vm.SetHotkey("capture.ocr", "");
        Assert.True(vm.ImportFrom(file));

        Assert.Equal("jpg", service.Current.Save.Format);
        Assert.Equal("jpg", vm.SaveFormat);
        // A fresh service reading it shows the import was saved to disk.
        Assert.Equal("notify", new SettingsService().Current.General.UpdateMode);
        // The hotkey rows must be rebuilt from the imported bindings.
        Assert.Equal("Ctrl+Alt+O", vm.Hotkeys.Single(h => h.ActionId == "capture.ocr").Accelerator);
    }

    [Fact]
    public void Import_backfills_missing_sections_and_refuses_a_file_that_is_not_settings()
    {
        var service = new SettingsService();
        var vm = new SettingsViewModel(service) { SavePattern = "mine-{timestamp}" };

        var notSettings = Path.Combine(_dir, "notes.json");
        File.WriteAllText(notSettings, "these are my notes");
        // Plain text and a JSON null are both refused and leave the current settings as they were.
        Assert.False(vm.ImportFrom(notSettings));
        File.WriteAllText(notSettings, "null");
        Assert.False(vm.ImportFrom(notSettings));
        Assert.Equal("mine-{timestamp}", service.Current.Save.Pattern);

        var partial = Path.Combine(_dir, "partial.json");
        File.WriteAllText(partial, """{ "General": { "Language": "ko" }, "Editor": null }""");
        // Missing or null sections take their defaults, not the values in force before the import.
        Assert.True(vm.ImportFrom(partial));
        Assert.Equal("ko", vm.Language);
        Assert.Equal(new EditorSettings(), service.Current.Editor);
        Assert.Equal(new SaveSettings().Pattern, vm.SavePattern);
        Assert.Equal(HotkeySettings.Defaults().Count, vm.Hotkeys.Count);
    }

    [Fact]
    public void A_chord_owned_by_another_action_is_a_conflict_whatever_its_case()
    {
        var vm = new SettingsViewModel(new SettingsService());
        vm.SetHotkey("capture.region", "Ctrl+Shift+K");

        Assert.Equal(vm.Hotkeys.Single(h => h.ActionId == "capture.region").Label,
                     vm.FindConflictingLabel("ctrl+shift+k", "capture.fullscreen"));
        // An action's own chord is no conflict with itself.
        Assert.Null(vm.FindConflictingLabel("Ctrl+Shift+K", "capture.region"));
        // An empty chord never conflicts.
        Assert.Null(vm.FindConflictingLabel("", "capture.fullscreen"));
        // The reordered modifiers find no owner, so the match depends on modifier order.
        Assert.Null(vm.FindConflictingLabel("Shift+Ctrl+K", "capture.fullscreen"));
    }

    [AvaloniaFact]
    public async Task Search_hides_rows_and_tabs_without_a_match_and_clearing_restores_the_picked_tab()
    {
        var window = new SettingsWindow(new SettingsService());
        window.Show();
        var tabs = new[] { "General", "Hotkeys", "Capture", "Save", "Editor", "Outputs", "Advanced", "About" }
            .ToDictionary(t => t, t => window.FindControl<Button>("Tab" + t)!);
        tabs["Save"].RaiseEvent(new Avalonia.Interactivity.RoutedEventArgs(Button.ClickEvent));
        var search = window.FindControl<TextBox>("SearchBox")!;

        search.Text = "THEME";
        await RunningApp.Until(() => !tabs["Save"].IsVisible, 2000);
        Assert.Equal(new[] { "General" }, tabs.Where(t => t.Value.IsVisible).Select(t => t.Key));
        Assert.True(window.FindControl<StackPanel>("PaneGeneral")!.IsVisible);
        var generalRows = window.FindControl<StackPanel>("PaneGeneral")!.GetLogicalDescendants()
            .OfType<Border>().Where(b => b.Tag is string t && t.Contains('|')).ToList();
        // Exactly one General row matches "THEME".
        Assert.Single(generalRows, r => r.IsVisible);
        Assert.False(window.FindControl<TextBlock>("SectionOutput")!.IsVisible);

        search.Text = "";
        await RunningApp.Until(() => tabs["Save"].IsVisible, 2000);
        Assert.All(tabs.Values, t => Assert.True(t.IsVisible));
        Assert.All(generalRows, r => Assert.True(r.IsVisible));
        Assert.True(window.FindControl<StackPanel>("PaneSave")!.IsVisible);
        // Clearing the search returns to the Save tab picked before searching.
        Assert.False(window.FindControl<StackPanel>("PaneGeneral")!.IsVisible);
        window.Close();
    }

    [AvaloniaFact]
    public void A_hotkey_row_records_a_chord_refuses_bare_keys_and_taken_chords_and_Backspace_clears_it()
    {
        var service = new SettingsService();
        var window = new SettingsWindow(service);
        window.Show();
        void Click(Button b) => b.RaiseEvent(new Avalonia.Interactivity.RoutedEventArgs(Button.ClickEvent));
        Click(window.FindControl<Button>("TabHotkeys")!);
        // Layout runs first, so the hotkey row buttons exist in the visual tree.
        window.UpdateLayout();
        Button Row(string action) => window.GetVisualDescendants().OfType<Button>().Single(b => b.Tag as string == action);
        const RawInputModifiers CtrlShift = RawInputModifiers.Control | RawInputModifiers.Shift;

        Click(Row("capture.region"));
        window.KeyPress(Key.K, CtrlShift, PhysicalKey.K, "k");
        Assert.Equal("Ctrl+Shift+K", service.Current.Hotkeys.Bindings["capture.region"]);
        Assert.Equal("Ctrl+Shift+K", Row("capture.region").Content);

        Click(Row("capture.fullscreen"));
        // A chord owned by another action and a key with no modifier are both refused, leaving the
        // binding empty.
        window.KeyPress(Key.K, CtrlShift, PhysicalKey.K, "k");   // owned by region
        window.KeyPress(Key.J, RawInputModifiers.None, PhysicalKey.J, "j");   // no modifier
        Assert.Equal("", service.Current.Hotkeys.Bindings["capture.fullscreen"]);
        // A function key with one modifier is accepted; the key text is null for keys with no
        // character.
        window.KeyPress(Key.F5, RawInputModifiers.Alt, PhysicalKey.F5, null);
        Assert.Equal("Alt+F5", service.Current.Hotkeys.Bindings["capture.fullscreen"]);

        Click(Row("capture.region"));
        // Backspace clears the binding instead of recording it.
        window.KeyPress(Key.Back, RawInputModifiers.None, PhysicalKey.Backspace, null);
        Assert.Equal("", service.Current.Hotkeys.Bindings["capture.region"]);
        window.Close();
    }

    [AvaloniaFact]
    public async Task Changing_the_port_restarts_the_extension_server_there()
    {
        // The shell's own settings service, so the port change reaches the running server.
        var shell = RunningApp.Start().Shell!;
        var vm = new SettingsViewModel(shell.Settings);
        var http = new HttpClient();
        try
        {
            vm.ServerPort = TestEnvironment.ServerPort + 1;
            Assert.True(await RunningApp.Until(() => Ping(http, TestEnvironment.ServerPort + 1) == TestEnvironment.ServerPort + 1));
            // The old port must no longer answer.
            Assert.Null(Ping(http, TestEnvironment.ServerPort));

            // A change made while the previous restart is still stopping the old server restarts too.
            vm.ServerPort = TestEnvironment.ServerPort + 2;
            // The second change lands while the first restart may still be running; the server
            // must end on the last port.
            vm.ServerPort = TestEnvironment.ServerPort + 3;
            Assert.True(await RunningApp.Until(() => Ping(http, TestEnvironment.ServerPort + 3) == TestEnvironment.ServerPort + 3));
        }
        finally
        {
            // Back to the start-up port so later tests still reach the server.
            vm.ServerPort = TestEnvironment.ServerPort;
            Assert.True(await RunningApp.Until(() => Ping(http, TestEnvironment.ServerPort) is not null));
        }
    }

    /// <summary>The port a ping on <paramref name="port"/> reports, or null when nothing answers.</summary>
    private static int? Ping(HttpClient http, int port)
    {
        try
        {
            var task = Task.Run(() => http.GetFromJsonAsync<JsonElement>($"http://127.0.0.1:{port}/api/v1/ping"));
            // The wait is capped at 2 s; a timeout, or a failure seen as AggregateException,
            // counts as no answer.
            return task.Wait(2000) ? task.Result.GetProperty("port").GetInt32() : null;
        }
        catch (AggregateException) { return null; }
    }
}
