using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using RefDrop.Services;
using RefDrop.ViewModels;

namespace RefDrop.Views;

/// <summary>
/// Multi-page settings dialog: left sidebar with the page list, main pane
/// shows the active page.
///
/// Each page is a <see cref="StackPanel"/> and each sidebar entry a
/// <see cref="Button"/>. Both are keyed by the same page id, so we can
/// toggle visibility and active-class state in plain code.
/// </summary>
public partial class SettingsWindow : Window
{
    private readonly SettingsViewModel _vm;
    private readonly SettingsService _settings;
    private Button? _capturingButton;
    private string? _capturingActionId;
    private TextBox? _searchBox;
    private Button? _searchClearBtn;
    private Border? _savedPip;
    private DispatcherTimer? _savedPipTimer;

    /// <summary>Remembered selection so clearing the search restores it.</summary>
    private string _userSelectedTab = "general";

    // Pages and sidebar buttons, keyed by page id.
    private readonly Dictionary<string, StackPanel> _panes = new();
    private readonly Dictionary<string, Button> _tabs = new();

    /// <summary>
    /// Parameterless constructor for the XAML loader and designer, which can't supply the service.
    /// </summary>
    public SettingsWindow() : this(GetServiceFromShell()) { }

    public SettingsWindow(SettingsService settings)
    {
        InitializeComponent();
        _settings = settings;
        _vm = new SettingsViewModel(settings);
        DataContext = _vm;

        // Wire up named panes / tabs after InitializeComponent has parsed
        // the AXAML.
        _panes["general"]  = this.FindControl<StackPanel>("PaneGeneral")!;
        _panes["hotkeys"]  = this.FindControl<StackPanel>("PaneHotkeys")!;
        _panes["capture"]  = this.FindControl<StackPanel>("PaneCapture")!;
        _panes["save"]     = this.FindControl<StackPanel>("PaneSave")!;
        _panes["editor"]   = this.FindControl<StackPanel>("PaneEditor")!;
        _panes["outputs"]  = this.FindControl<StackPanel>("PaneOutputs")!;
        _panes["advanced"] = this.FindControl<StackPanel>("PaneAdvanced")!;
        _panes["about"]    = this.FindControl<StackPanel>("PaneAbout")!;

        _tabs["general"]  = this.FindControl<Button>("TabGeneral")!;
        _tabs["hotkeys"]  = this.FindControl<Button>("TabHotkeys")!;
        _tabs["capture"]  = this.FindControl<Button>("TabCapture")!;
        _tabs["save"]     = this.FindControl<Button>("TabSave")!;
        _tabs["editor"]   = this.FindControl<Button>("TabEditor")!;
        _tabs["outputs"]  = this.FindControl<Button>("TabOutputs")!;
        _tabs["advanced"] = this.FindControl<Button>("TabAdvanced")!;
        _tabs["about"]    = this.FindControl<Button>("TabAbout")!;

        _searchBox     = this.FindControl<TextBox>("SearchBox");
        _searchClearBtn = this.FindControl<Button>("SearchClearBtn");
        _savedPip      = this.FindControl<Border>("SavedPip");

        _userSelectedTab = "general";
        SelectTab("general");

        // Ctrl+F focuses the search box; the same handler also records
        // hotkeys while a capture is in progress. Tunnel so we run
        // before TextBox grabs the keystroke.
        AddHandler(KeyDownEvent, OnGlobalKeyDown, RoutingStrategies.Tunnel, handledEventsToo: true);

        // Whenever Settings changes, flash the "Saved" pip in the open
        // window.
        _settings.Changed += OnSettingsChanged;
        // The service can outlive this window, so the handler is detached on close. Otherwise
        // every later settings change would still reach this closed window and keep it reachable
        // from the service.
        Closed += (_, _) => _settings.Changed -= OnSettingsChanged;
        // Hotkey row labels are resolved when the rows are built, so a language switch rebuilds them.
        LocalizationService.LanguageChanged += _vm.RebuildHotkeyRows;
        Closed += (_, _) => LocalizationService.LanguageChanged -= _vm.RebuildHotkeyRows;
    }

    private static SettingsService GetServiceFromShell()
    {
        // Best-effort: when constructed without DI we fall back to a
        // private instance so the designer can preview the window.
        if (Application.Current is App app && app.Shell?.Settings is { } s) return s;
        // This fallback instance isn't shared with the shell, so changes made through it aren't
        // seen by the rest of the app.
        return new SettingsService();
    }

    // ------------------------------------------------------------------
    // Tab switching
    // ------------------------------------------------------------------

    private void OnTabClick(object? sender, RoutedEventArgs e)
    {
        if (sender is not Button b || b.Tag is not string id) return;
        // The button's Tag must equal a page id key. Any other string hides every pane and
        // deactivates every tab.
        _userSelectedTab = id;
        SelectTab(id);
    }

    private void SelectTab(string id)
    {
        foreach (var (key, pane) in _panes)
            pane.IsVisible = key == id;
        foreach (var (key, tab) in _tabs)
        {
            if (key == id)
                tab.Classes.Add("active");
            else
                tab.Classes.Remove("active");
        }
        _vm.SelectedTab = id;
    }

    // ------------------------------------------------------------------
    // Search box
    //
    // Filters every Border inside the panes whose Tag is a search corpus
    // string (recognised by containing a '|'), matching case-insensitively.
    // ------------------------------------------------------------------

    private void OnSearchChanged(object? sender, TextChangedEventArgs e)
    {
        var q = _searchBox?.Text ?? string.Empty;
        if (_searchClearBtn is not null)
            _searchClearBtn.IsVisible = !string.IsNullOrEmpty(q);
        ApplySearchFilter(q);
    }

    private void OnSearchClear(object? sender, RoutedEventArgs e)
    {
        if (_searchBox is null) return;
        _searchBox.Text = string.Empty;
        _searchBox.Focus();
    }

    /// <summary>
    /// Hides rows whose Tag doesn't contain the query. Makes every row and
    /// tab visible again when the query is empty. When the query matches
    /// rows in a tab we leave that tab visible; tabs with no matches get
    /// hidden in the sidebar so the user isn't dropped onto an empty pane.
    /// </summary>
    private void ApplySearchFilter(string query)
    {
        // The query is trimmed, so a whitespace-only query takes the reset path below.
        var q = (query ?? string.Empty).Trim();
        if (string.IsNullOrEmpty(q))
        {
            // Reset every panel: rows visible, tabs visible, restore
            // the user's pre-search selection.
            foreach (var pane in _panes.Values)
                foreach (var row in EnumerateRows(pane))
                    row.IsVisible = true;
            foreach (var tab in _tabs.Values)
                tab.IsVisible = true;
            SetSectionHeadersVisible(general: true, output: true, misc: true);
            // _userSelectedTab is only changed by a sidebar click, never by search, so clearing
            // the query returns to the page picked before searching.
            if (_userSelectedTab is not null && _panes.ContainsKey(_userSelectedTab))
                SelectTab(_userSelectedTab);
            return;
        }

        // Both the query and the corpus are lower-cased with the invariant culture, making the
        // match a case-insensitive substring test. Because every corpus contains '|', a query of
        // "|" matches every row.
        var needle = q.ToLowerInvariant();
        var matchedTabs = new List<string>();
        foreach (var (page, pane) in _panes)
        {
            var hits = 0;
            foreach (var row in EnumerateRows(pane))
            {
                var match = RowMatches(row, needle);
                row.IsVisible = match;
                if (match) hits++;
            }
            if (hits > 0)
            {
                matchedTabs.Add(page);
                // This indexes _tabs with _panes' keys, so both dictionaries must hold exactly the
                // same page ids.
                _tabs[page].IsVisible = true;
            }
            else
            {
                _tabs[page].IsVisible = false;
            }
        }
        // Each sidebar heading stays visible only while at least one page in its group has a
        // match. The group lists must track the page ids registered in the constructor.
        SetSectionHeadersVisible(
            general: matchedTabs.Any(t => t is "general" or "hotkeys" or "capture" or "save"),
            output:  matchedTabs.Any(t => t is "editor" or "outputs"),
            misc:    matchedTabs.Any(t => t is "advanced" or "about"));

        // Keep the main pane in the same position rather than snapping the
        // user back to General on every keystroke. If that currently visible
        // tab has no match, fall back to the first match below.
        if (matchedTabs.Count == 1)
            SelectTab(matchedTabs[0]);
        else if (matchedTabs.Count > 0)
        {
            // During a search the selection follows _vm.SelectedTab, which SelectTab updates. With
            // no matches at all, no tab is selected, every tab is hidden, and the current pane
            // stays shown with its rows hidden.
            var activeTab = matchedTabs.Contains(_vm.SelectedTab)
                ? _vm.SelectedTab
                : matchedTabs[0];
            SelectTab(activeTab);
        }
    }

    private void SetSectionHeadersVisible(bool general, bool output, bool misc)
    {
        // Lines in the sidebar are hard-coded to match the AXAML in this
        // project. If you add a new section, give its TextBlock a Name and
        // wire it into this method so it tracks page visibility.
        var generalHeader = this.FindControl<TextBlock>("SectionGeneral");
        var outputHeader = this.FindControl<TextBlock>("SectionOutput");
        var miscHeader = this.FindControl<TextBlock>("SectionMisc");
        if (generalHeader is not null) generalHeader.IsVisible = general;
        if (outputHeader is not null) outputHeader.IsVisible = output;
        if (miscHeader is not null) miscHeader.IsVisible = misc;
    }

    /// <summary>Walks the logical tree under <paramref name="pane"/> yielding every Border whose Tag carries a search corpus.</summary>
    private static IEnumerable<Border> EnumerateRows(StackPanel pane)
    {
        var stack = new Stack<Avalonia.LogicalTree.ILogical>();
        stack.Push(pane);
        while (stack.Count > 0)
        {
            var node = stack.Pop();
            // Traversal continues below a matching Border, so a tagged row nested inside another
            // tagged row is also yielded and filtered on its own.
            if (node is Border b && b.Tag is string corpus && corpus.Contains('|'))
                yield return b;
            foreach (var child in node.LogicalChildren)
                stack.Push(child);
        }
    }

    private static bool RowMatches(Border row, string qLower)
    {
        if (row.Tag is not string corpus) return false;
        return corpus.ToLowerInvariant().Contains(qLower);
    }

    /// <summary>
    /// Shows the top-right "Saved" pip every time the service notifies that something changed.
    /// </summary>
    private void OnSettingsChanged(Models.Settings _)
    {
        // Changed may be raised off the UI thread, and the pip can only be touched from the UI
        // thread, so off-thread calls are posted instead of run directly.
        if (Dispatcher.UIThread.CheckAccess()) ShowSavedPip();
        else Dispatcher.UIThread.Post(ShowSavedPip);
    }

    private void ShowSavedPip()
    {
        if (_savedPip is null) return;
        _savedPip.IsVisible = true;
        // A fresh timer replaces any running one, so a burst of changes keeps the pip up until
        // 1000 ms after the last change rather than after the first.
        _savedPipTimer?.Stop();
        _savedPipTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(1000) };
        _savedPipTimer.Tick += (_, _) =>
        {
            // Stopping inside Tick makes the timer fire once; without it the pip would be hidden
            // again every second.
            _savedPipTimer?.Stop();
            if (_savedPip is not null) _savedPip.IsVisible = false;
        };
        _savedPipTimer.Start();
    }

    // ------------------------------------------------------------------
    // Hotkey capture
    //
    // UX: clicking a hotkey button puts the row into a "listening"
    // state. The next keydown that has at least one modifier and a real
    // non-modifier key becomes the new accelerator. Escape cancels,
    // Backspace/Delete clears the binding. The accelerator is checked for
    // conflicts through the view model and then re-registered through the
    // app shell.
    //
    // We capture on the window rather than on each button so the user
    // doesn't need to know where the focus currently lives.
    // ------------------------------------------------------------------

    private void OnHotkeyClick(object? sender, RoutedEventArgs e)
    {
        if (sender is not Button b || b.Tag is not string id) return;

        // Only one button may be in the listening state; the previous one is cancelled, which
        // puts back its binding text and drops its "binding" class, when another row is clicked.
        if (_capturingButton is not null && _capturingButton != b)
            CancelCapture();

        _capturingButton = b;
        _capturingActionId = id;
        b.Classes.Add("binding");
        b.Content = LocalizationService.Get("Settings.HotkeyCapture.Prompt");
        b.Focus();
    }

    private void OnGlobalKeyDown(object? sender, KeyEventArgs e)
    {
        // Ctrl+F focuses the search box (matches Chrome/VS Code muscle
        // memory). Skip when we're in the middle of capturing a hotkey,
        // since the user might legitimately want to record Ctrl+F.
        if (_capturingButton is null
            && e.Key == Key.F
            && e.KeyModifiers.HasFlag(KeyModifiers.Control))
        {
            _searchBox?.Focus();
            _searchBox?.SelectAll();
            e.Handled = true;
            return;
        }

        // Everything below applies only while a capture is active; otherwise keys pass through
        // untouched.
        if (_capturingButton is null || _capturingActionId is null) return;

        if (e.Key == Key.Escape)
        {
            CancelCapture();
            e.Handled = true;
            return;
        }
        if (e.Key == Key.Delete || e.Key == Key.Back)
        {
            // An empty accelerator means the action is unbound; Delete and Backspace both clear it
            // without needing a modifier.
            _vm.SetHotkey(_capturingActionId, string.Empty);
            ApplyToHotkeyService();
            FinishCapture(string.Empty);
            e.Handled = true;
            return;
        }

        // Ignore modifier-only presses (user still building up the chord).
        if (IsModifierOnly(e.Key)) return;

        var mods = e.KeyModifiers;
        // A bare key such as "A" is refused with a warning, but capture stays active so the user
        // can try again.
        if (mods == KeyModifiers.None)
        {
            Toaster.Warning(LocalizationService.Get("Toast.Hotkey.NeedModifier.Title"),
                            LocalizationService.Get("Toast.Hotkey.NeedModifier.Body"));
            e.Handled = true;
            return;
        }

        var accelerator = BuildAccelerator(mods, e.Key);
        // Keys outside letters, digits, numpad digits and F1–F24 give null. The event is left
        // unhandled and capture keeps listening.
        if (accelerator is null) return;

        // Reject if another action already owns this accelerator. We only
        // tell the user when the conflict is real — capturing the same
        // chord for its current action is a no-op.
        var conflict = _vm.FindConflictingLabel(accelerator, _capturingActionId);
        if (conflict is not null)
        {
            Toaster.Warning(
                LocalizationService.Get("Toast.Hotkey.AlreadyUsed.Title"),
                string.Format(LocalizationService.Get("Toast.Hotkey.AlreadyUsed.Body"), accelerator, conflict));
            e.Handled = true;
            return;
        }

        // The view model is updated before the shell re-registers hotkeys, because re-registration
        // reads the new binding. The button text is reset last.
        _vm.SetHotkey(_capturingActionId, accelerator);
        ApplyToHotkeyService();
        FinishCapture(accelerator);
        e.Handled = true;
    }

    private static bool IsModifierOnly(Key k) =>
        k == Key.LeftCtrl  || k == Key.RightCtrl  ||
        k == Key.LeftShift || k == Key.RightShift ||
        k == Key.LeftAlt   || k == Key.RightAlt   ||
        k == Key.LWin      || k == Key.RWin       ||
        k == Key.System;

    private static string? BuildAccelerator(KeyModifiers mods, Key key)
    {
        var parts = new List<string>();
        if (mods.HasFlag(KeyModifiers.Control)) parts.Add("Ctrl");
        if (mods.HasFlag(KeyModifiers.Shift))   parts.Add("Shift");
        if (mods.HasFlag(KeyModifiers.Alt))     parts.Add("Alt");
        if (mods.HasFlag(KeyModifiers.Meta))    parts.Add("Win");

        // Letters and F-keys keep their Avalonia key name; top-row and
        // numpad digits become the bare digit. Anything else is rejected.
        string keyText;
        // Modifiers always come out in the order Ctrl, Shift, Alt, Win. For example, Shift+Ctrl+D5
        // gives "Ctrl+Shift+5", and Ctrl+NumPad5 also gives "Ctrl+5", so the top-row and numpad
        // digits produce the same accelerator.
        if (key >= Key.A && key <= Key.Z) keyText = key.ToString();
        else if (key >= Key.D0 && key <= Key.D9) keyText = ((int)(key - Key.D0)).ToString();
        else if (key >= Key.NumPad0 && key <= Key.NumPad9) keyText = ((int)(key - Key.NumPad0)).ToString();
        else if (key >= Key.F1 && key <= Key.F24) keyText = key.ToString();
        else return null;

        parts.Add(keyText);
        return string.Join("+", parts);
    }

    private void CancelCapture()
    {
        if (_capturingButton is null) return;
        // The previous text comes from the row bound to the button. If the DataContext isn't a
        // HotkeyRow, the prompt text stays on the button.
        if (_capturingButton.DataContext is SettingsViewModel.HotkeyRow row)
            _capturingButton.Content = row.DisplayAccelerator;
        _capturingButton.Classes.Remove("binding");
        _capturingButton = null;
        _capturingActionId = null;
    }

    private void FinishCapture(string newAccel)
    {
        if (_capturingButton is null) return;
        // An empty accelerator is shown as the localized "not set" label instead of a blank
        // button.
        _capturingButton.Content = string.IsNullOrEmpty(newAccel)
            ? LocalizationService.Get("Settings.Hotkeys.NotSet")
            : newAccel;
        _capturingButton.Classes.Remove("binding");
        _capturingButton = null;
        _capturingActionId = null;
    }

    private void ApplyToHotkeyService()
    {
        if (Application.Current is App app && app.Shell is { } shell)
            shell.ReregisterHotkeys();
    }

    // ------------------------------------------------------------------
    // Misc OS-integration handlers
    // ------------------------------------------------------------------

    private async void OnBrowseFolder(object? sender, RoutedEventArgs e)
    {
        // The handler is async void, so any exception escaping it would go unobserved or crash the
        // app; everything is caught here.
        try
        {
            var picker = StorageProvider;
            if (picker is null) return;

            // Reseed the dialog at the user's current save folder when
            // there is one, so the picker pops *there* rather than the
            // OS-default location. When the saved path doesn't resolve
            // (deleted, on an unplugged drive, etc.) fall back to the
            // platform default by passing null.
            var startUri = !string.IsNullOrWhiteSpace(_vm.SaveFolder) && Directory.Exists(_vm.SaveFolder)
                ? new Uri(_vm.SaveFolder)
                : null;
            // A save folder that no longer exists gives a null start location, and the picker then
            // opens at the platform default.
            var startFolder = startUri is null
                ? null
                : await picker.TryGetFolderFromPathAsync(startUri);

            var results = await picker.OpenFolderPickerAsync(new FolderPickerOpenOptions
            {
                Title = LocalizationService.Get("Settings.Save.BrowseDialogTitle"),
                AllowMultiple = false,
                SuggestedStartLocation = startFolder,
            });
            if (results.Count > 0)
            {
                var path = results[0].TryGetLocalPath();
                // TryGetLocalPath returns null for non-file storage; in that case the save folder
                // is left unchanged.
                if (!string.IsNullOrWhiteSpace(path)) _vm.SaveFolder = path;
            }
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[settings] folder picker failed: {ex.Message}");
        }
    }

    private async void OnExportSettings(object? sender, RoutedEventArgs e)
    {
        try
        {
            var picker = StorageProvider;
            if (picker is null) return;
            var file = await picker.SaveFilePickerAsync(new FilePickerSaveOptions
            {
                Title = LocalizationService.Get("Settings.Advanced.ExportDialogTitle"),
                SuggestedFileName = SettingsViewModel.SuggestedExportFileName(),
                DefaultExtension = "json",
                FileTypeChoices = new[]
                {
                    new FilePickerFileType("JSON") { Patterns = new[] { "*.json" } },
                },
            });
            if (file is null) return;
            var path = file.TryGetLocalPath();
            // A target without a local path is skipped with no message.
            if (string.IsNullOrWhiteSpace(path)) return;

            _vm.ExportTo(path);
            // The success toast is shown only after ExportTo returns. A throw goes to the error
            // toast below instead.
            Toaster.Success(LocalizationService.Get("Toast.Settings.Exported.Title"), path);
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[settings] export failed: {ex.Message}");
            Toaster.Error(LocalizationService.Get("Toast.Settings.ExportFailed.Title"), ex.Message);
        }
    }
    private async void OnImportSettings(object? sender, RoutedEventArgs e)
    {
        try
        {
            var picker = StorageProvider;
            if (picker is null) return;
            var files = await picker.OpenFilePickerAsync(new FilePickerOpenOptions
            {
                Title = LocalizationService.Get("Settings.Advanced.ImportDialogTitle"),
                AllowMultiple = false,
                FileTypeFilter = new[]
                {
                    new FilePickerFileType("JSON") { Patterns = new[] { "*.json" } },
                },
            });
            if (files.Count == 0) return;
            var path = files[0].TryGetLocalPath();
            if (string.IsNullOrWhiteSpace(path)) return;

            // ImportFrom leaves the settings untouched when the file is not a settings export.
            if (_vm.ImportFrom(path))
            {
                ApplyToHotkeyService();
                Toaster.Success(LocalizationService.Get("Toast.Settings.Imported.Title"), path);
            }
            else
            {
                Toaster.Error(LocalizationService.Get("Toast.Settings.ImportFailed.Title"), path);
            }
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[settings] import failed: {ex.Message}");
            Toaster.Error(LocalizationService.Get("Toast.Settings.ImportFailed.Title"), ex.Message);
        }
    }
}
