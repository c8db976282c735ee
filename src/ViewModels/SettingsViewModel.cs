using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Text.Json;
using Avalonia;
using CommunityToolkit.Mvvm.ComponentModel;
using RefDrop.Models;
using RefDrop.Services;

namespace RefDrop.ViewModels;

/// <summary>
/// Settings window data model. Holds the navigation tabs the user
/// sees (General, Hotkeys, Capture, Save, Editor, Outputs, Advanced,
/// About) and one property per editable setting.
///
/// Setting a property also writes the corresponding
/// <see cref="Settings"/> section through
/// <see cref="SettingsService.Update"/>.
/// </summary>
public sealed partial class SettingsViewModel : ObservableObject
{
    private readonly SettingsService _service;
    private bool _hydrating;                                                     // suppress writes during Hydrate

    [ObservableProperty] private string _selectedTab;                            // active navigation tab
    [ObservableProperty] private bool _autostart;                                // mirrors General.Autostart (OS-level)
    [ObservableProperty] private bool _openEditor;                               // mirrors Capture.OpenEditor (after capture)
    [ObservableProperty] private bool _pureRefAutoLaunch;                        // mirrors Outputs.PureRefAutoLaunch
    [ObservableProperty] private bool _pureRefAutoArrange;                       // mirrors Outputs.PureRefAutoArrange

    public SettingsViewModel() : this(new SettingsService()) { }

    public SettingsViewModel(SettingsService service)
    {
        _service = service;
        _selectedTab = "General";                                                // sync default tab
        Hydrate(_service.Current);                                               // mirror persisted settings into VM properties
        Tabs = new ObservableCollection<TabItem>
        {
            new("GENERAL", "General",   "general"),
            new("GENERAL", "Hotkeys",   "hotkeys"),
            new("GENERAL", "Capture",   "capture"),
            new("GENERAL", "Save",      "save"),
            new("OUTPUT",  "Editor",    "editor"),
            new("OUTPUT",  "Outputs",   "outputs"),
            new("MISC",    "Advanced",  "advanced"),
            new("MISC",    "About",     "about"),
        };
        // Assigning through the property after Hydrate raises OnSelectedTabChanged; no Push
        // handler exists for SelectedTab, so this only updates the bound nav selection, and
        // "general" matches the Id column rather than the Label set above.
        SelectedTab = "general";
        Hotkeys = new ObservableCollection<HotkeyRow>();
        RebuildHotkeyRows();
    }

    /// <summary>All tabs grouped by section; consumed by the
    /// SettingsWindow's left-nav binding.</summary>
    public ObservableCollection<TabItem> Tabs { get; }

    /// <summary>One row per (action id, current accelerator) pair
    /// from <c>HotkeySettings.Bindings</c> — drives the Hotkeys tab.</summary>
    public ObservableCollection<HotkeyRow> Hotkeys { get; }

    [ObservableProperty] private string _language = "en";                       // "en" | "ko"
    [ObservableProperty] private string _theme = "light";                        // "dark" | "light" | "system"
    [ObservableProperty] private string _updateMode = "auto";                    // "auto" | "notify" | "off"

    [ObservableProperty] private bool _autoClipboard = true;                     // mirrors Capture.AutoClipboard
    [ObservableProperty] private string _saveFolder = string.Empty;              // tokenized path
    [ObservableProperty] private string _savePattern = string.Empty;             // tokenized filename pattern
    [ObservableProperty] private string _saveFormat = "png";                     // "png" | "jpg"

    [ObservableProperty] private string _defaultTool = "select";                 // editor default tool
    [ObservableProperty] private string _defaultColor = "#5b8def";               // editor default stroke color

    [ObservableProperty] private int _pureRefGridCols = 5;                       // PureRef grid layout cells per row-ish
    [ObservableProperty] private int _pureRefNudgePx = 20;                       // arrow-key nudge distance inside PureRef

    [ObservableProperty] private int _serverPort = 39573;                        // local server port

    public string Version { get; } = "v" + AppShell.AppVersion;
    public IReadOnlyList<string> ThemeOptions { get; } = new[] { "dark", "light", "system" };
    public IReadOnlyList<string> UpdateModeOptions { get; } = new[] { "auto", "notify", "off" };

    /// <summary>Languages offered in the language picker.</summary>
    public IReadOnlyList<string> LanguageOptions { get; } = new[] { "en", "ko" };
    public IReadOnlyList<string> SaveFormatOptions { get; } = new[] { "png", "jpg" };
    public IReadOnlyList<string> EditorToolOptions { get; } = new[] { "select", "rect", "ellipse", "arrow", "pen", "text" };

    private void Hydrate(Models.Settings s)
    {
        _hydrating = true;
        try
        {
            Language = s.General.Language;
            Theme = s.General.Theme;
            UpdateMode = s.General.UpdateMode;
            Autostart = s.General.Autostart;
            AutoClipboard = s.Capture.AutoClipboard;
            OpenEditor = s.Capture.OpenEditor;
            SaveFolder = s.Save.Folder;
            SavePattern = s.Save.Pattern;
            SaveFormat = s.Save.Format;
            DefaultTool = s.Editor.DefaultTool;
            DefaultColor = s.Editor.DefaultColor;
            PureRefAutoLaunch = s.Outputs.PureRefAutoLaunch;
            PureRefAutoArrange = s.Outputs.PureRefAutoArrange;
            PureRefGridCols = s.Outputs.PureRefGridCols;
            PureRefNudgePx = s.Outputs.PureRefNudgePx;
            ServerPort = s.Advanced.ServerPort;
        }
        finally { _hydrating = false; }
    }

    private void Push(Func<Models.Settings, Models.Settings> mutate)
    {
        // Hydrate assigns every mirrored property, and each assignment fires its On...Changed
        // handler; without this guard a load would write the settings back once per field, each
        // time from a half-updated snapshot.
        if (_hydrating) return;                                                  // ignore intermediate hydration steps
        _service.Update(mutate(_service.Current));
    }

    // ---- Hotkeys tab helpers ----
    /// <summary>Replace one binding's accelerator. Updates both the
    /// persisted record and the matching <see cref="HotkeyRow"/> in
    /// <see cref="Hotkeys"/>.</summary>
    public void SetHotkey(string actionId, string accelerator)
    {
        var s = _service.Current;
        // A fresh dictionary is built so the record handed to the service never shares its
        // Bindings instance with the previous snapshot; the indexer adds the action when it was
        // not bound before.
        var bindings = new Dictionary<string, string>(s.Hotkeys.Bindings) { [actionId] = accelerator };
        Push(x => x with { Hotkeys = x.Hotkeys with { Bindings = bindings } });
        // Only the first row with this id is updated; the persisted binding is written even when
        // no row matches.
        foreach (var row in Hotkeys)
            if (row.ActionId == actionId) { row.Accelerator = accelerator; break; }
    }

    /// <summary>Look for a binding whose accelerator text matches
    /// <paramref name="accelerator"/>, excluding the action behind
    /// <paramref name="excludingActionId"/>. Returns the other row's
    /// label, or null when the accelerator is free. Match is
    /// case-insensitive against the displayed label ("Ctrl+Shift+S").</summary>
    public string? FindConflictingLabel(string accelerator, string excludingActionId)
    {
        // An empty accelerator means unbind, so two unbound rows are never reported as clashing.
        if (string.IsNullOrEmpty(accelerator)) return null;                      // empty = unbind; nothing to conflict
        foreach (var h in Hotkeys)
        {
            if (h.ActionId == excludingActionId) continue;                       // skip the row we're rebinding
            // Compares the stored accelerator text, so "ctrl+shift+s" and "Ctrl+Shift+S" collide,
            // while differently ordered modifiers do not.
            if (string.Equals(h.Accelerator, accelerator, StringComparison.OrdinalIgnoreCase))
                return h.Label;
        }
        return null;
    }

    /// <summary>
    /// Called after any wholesale settings replacement; rows follow the dictionary's enumeration
    /// order, and SetHotkey alone keeps rows in sync for single edits.
    /// </summary>
    public void RebuildHotkeyRows()
    {
        Hotkeys.Clear();
        foreach (var (id, accel) in _service.Current.Hotkeys.Bindings)
            Hotkeys.Add(new HotkeyRow(id, PrettifyAction(id), accel));
    }

    private static string PrettifyAction(string id)
    {
        // Localized name first — each known action has its own
        // Settings.Hotkeys.Action.* key. A missing translation
        // falls back to the prettified id so it still shows
        // something readable instead of the raw key.
        var knownKey = id switch
        {
            "capture.region"          => "Settings.Hotkeys.Action.Region",
            "capture.window"          => "Settings.Hotkeys.Action.Window",
            "capture.fullscreen"      => "Settings.Hotkeys.Action.Fullscreen",
            "capture.delayed"         => "Settings.Hotkeys.Action.Delayed",
            "capture.freeform"        => "Settings.Hotkeys.Action.Freeform",
            "capture.scroll"          => "Settings.Hotkeys.Action.Scroll",
            "capture.fixed"           => "Settings.Hotkeys.Action.Fixed",
            "capture.active_window"   => "Settings.Hotkeys.Action.ActiveWindow",
            "capture.repeat_last"     => "Settings.Hotkeys.Action.RepeatLast",
            "capture.step_recorder"   => "Settings.Hotkeys.Action.StepRecorder",
            "capture.ocr"             => "Settings.Hotkeys.Action.Ocr",
            _ => "",
        };
        // Unknown ids map to an empty key and skip the lookup entirely.
        if (!string.IsNullOrEmpty(knownKey))
        {
            var localized = LocalizationService.Get(knownKey);
            // LocalizationService.Get returns the key itself when no translation exists, which is
            // treated here as a miss.
            if (localized != knownKey) return localized;
        }

        // Action ids look like "capture.region" — show the tail
        // capitalized so unknown actions at least read sensibly.
        var parts = id.Split('.');
        // Only the last segment is kept, e.g. "capture.active_window" becomes "active window",
        // then "Active window".
        var tail = (parts.Length > 1 ? parts[^1] : id).Replace('_', ' ');
        // Throws on an empty id or an id ending in '.', because tail[0] has no character to read.
        return char.ToUpperInvariant(tail[0]) + tail[1..];
    }

    // Export / Import settings to a single JSON file. The file dialog
    // itself lives in the View; this layer just reads / writes the
    // path it's handed.

    private static readonly JsonSerializerOptions ExportJson = new()
    {
        WriteIndented = true,
        IgnoreReadOnlyProperties = true,
        PropertyNameCaseInsensitive = true,
    };

    /// <summary>Default suggested filename for the export save dialog.
    /// Date suffix so repeated exports don't overwrite each other
    /// (and the user can keep multiple snapshots).</summary>
    public static string SuggestedExportFileName()
        => $"refdrop-settings-{DateTime.Now:yyyyMMdd}.json";

    /// <summary>Serialise the current settings to <paramref name="path"/>.
    /// Caller owns the path (file-save dialog); we don't ask twice.</summary>
    public void ExportTo(string path)
    {
        // Serialise the live record verbatim — no projection.
        var json = System.Text.Json.JsonSerializer.Serialize(_service.Current, ExportJson);
        // Overwrites any existing file at path; I/O exceptions propagate to the caller.
        System.IO.File.WriteAllText(path, json);
    }

    /// <summary>Replace settings with the contents of a previously-
    /// exported file. Returns false (without modifying anything) when
    /// the file is unreadable or fails deserialisation entirely.
    /// Missing sections fall back to the type defaults so a file from
    /// an older build still applies cleanly.</summary>
    public bool ImportFrom(string path)
    {
        try
        {
            // Any read, parse or type-mismatch exception falls to the catch, which returns false
            // before the service is touched.
            var json = System.IO.File.ReadAllText(path);
            var loaded = System.Text.Json.JsonSerializer.Deserialize<Models.Settings>(json, ExportJson);
            // JSON "null" deserialises to null rather than throwing, so it is rejected here.
            if (loaded == null) return false;
            // Backfill any missing sub-records to defaults before
            // handing the snapshot to the service.
            loaded = loaded with
            {
                General    = loaded.General    ?? new Models.GeneralSettings(),
                Capture    = loaded.Capture    ?? new Models.CaptureSettings(),
                Save       = loaded.Save       ?? new Models.SaveSettings(),
                Hotkeys    = loaded.Hotkeys    ?? new Models.HotkeySettings(),
                Outputs    = loaded.Outputs    ?? new Models.OutputSettings(),
                Editor     = loaded.Editor     ?? new Models.EditorSettings(),
                Advanced   = loaded.Advanced   ?? new Models.AdvancedSettings()
            };
            // The imported record replaces current settings in one Update rather than one write
            // per field.
            _service.Update(loaded);
            // Re-reads Current so the view model mirrors what the service stored; the _hydrating
            // guard keeps this from writing the values back.
            Hydrate(_service.Current);
            // Hotkey rows are not covered by Hydrate, so they are rebuilt from the new bindings.
            RebuildHotkeyRows();
            return true;
        }
        catch (Exception ex)
        {
            // Only the message is logged; the caller learns of failure from the false return.
            Console.WriteLine($"[settings] import failed: {ex.Message}");
            return false;
        }
    }

    partial void OnLanguageChanged(string value)
        => Push(s => s with { General = s.General with { Language = value } });

    partial void OnThemeChanged(string value)
    {
        // Settings are persisted before the theme is applied, so the stored value changes even
        // when no Application is running.
        Push(s => s with { General = s.General with { Theme = value } });
        // Apply to the running Application immediately so picking
        // "Dark" / "Light" takes effect without a restart. "system"
        // maps to Default which tracks the OS theme.
        var app = Application.Current;
        // Application.Current is null outside a running Avalonia app, for example in design or
        // test hosts; persisting still happens.
        if (app is not null)
            app.RequestedThemeVariant =
                value.ToLowerInvariant() switch
                {
                    "dark"   => Avalonia.Styling.ThemeVariant.Dark,
                    "system" => Avalonia.Styling.ThemeVariant.Default,
                    _        => Avalonia.Styling.ThemeVariant.Light,
                };
    }
    partial void OnUpdateModeChanged(string value)
        => Push(s => s with { General = s.General with { UpdateMode = value } });

    /// <summary>
    /// During Hydrate, Push is skipped but AutostartService.Apply still runs, so loading settings
    /// re-applies the OS entry from the stored flag.
    /// </summary>
    partial void OnAutostartChanged(bool value)
    {
        Push(s => s with { General = s.General with { Autostart = value } });
        // Apply the OS autostart entry as well (Windows only).
        if (OperatingSystem.IsWindows())
            RefDrop.Services.AutostartService.Apply(value);
    }
    partial void OnAutoClipboardChanged(bool value)
        => Push(s => s with { Capture = s.Capture with { AutoClipboard = value } });

    partial void OnOpenEditorChanged(bool value)
        => Push(s => s with { Capture = s.Capture with { OpenEditor = value } });

    partial void OnSaveFolderChanged(string value)
        => Push(s => s with { Save = s.Save with { Folder = value } });

    partial void OnSavePatternChanged(string value)
        => Push(s => s with { Save = s.Save with { Pattern = value } });

    partial void OnSaveFormatChanged(string value)
        => Push(s => s with { Save = s.Save with { Format = value } });

    partial void OnDefaultToolChanged(string value)
        => Push(s => s with { Editor = s.Editor with { DefaultTool = value } });

    partial void OnDefaultColorChanged(string value)
        => Push(s => s with { Editor = s.Editor with { DefaultColor = value } });

    partial void OnPureRefAutoLaunchChanged(bool value)
        => Push(s => s with { Outputs = s.Outputs with { PureRefAutoLaunch = value } });

    partial void OnPureRefAutoArrangeChanged(bool value)
        => Push(s => s with { Outputs = s.Outputs with { PureRefAutoArrange = value } });

    partial void OnPureRefGridColsChanged(int value)
        => Push(s => s with { Outputs = s.Outputs with { PureRefGridCols = value } });

    partial void OnPureRefNudgePxChanged(int value)
        => Push(s => s with { Outputs = s.Outputs with { PureRefNudgePx = value } });

    partial void OnServerPortChanged(int value)
        => Push(s => s with { Advanced = s.Advanced with { ServerPort = value } });

    /// <summary>One tab in the settings navigation.</summary>
    public sealed record TabItem(string Section, string Label, string Id);

    /// <summary>One row in the Hotkeys tab. ActionId is the canonical
    /// id (e.g. "capture.region"); Label is the human display string;
    /// Accelerator is the current binding text ("Ctrl+Shift+S" or
    /// empty when unbound).</summary>
    public sealed partial class HotkeyRow : ObservableObject
    {
        public string ActionId { get; }
        public string Label { get; }
        /// <summary>Exposed for client-side filtering over the Hotkeys
        /// list. Combined label + id + a plain-language tag so a search
        /// for "hotkey" / "shortcut" / "binding" matches rows without
        /// the user typing the exact label.</summary>
        public string SearchTag => $"{Label}|{ActionId} hotkey shortcut binding";
        [ObservableProperty] private string _accelerator;

        /// <summary>Display-friendly accelerator. Empty (unbound) rows
        /// show the localized "Not set" placeholder.</summary>
        public string DisplayAccelerator
            => string.IsNullOrEmpty(Accelerator) ? RefDrop.Services.LocalizationService.Get("Settings.Hotkeys.NotSet") : Accelerator;

        /// <summary>
        /// DisplayAccelerator is computed, so the view needs an explicit change notification
        /// whenever Accelerator changes.
        /// </summary>
        partial void OnAcceleratorChanged(string value) => OnPropertyChanged(nameof(DisplayAccelerator));

        public HotkeyRow(string actionId, string label, string accel)
        {
            ActionId = actionId;
            Label = label;
            // Assigned to the field directly so construction does not raise change notifications.
            _accelerator = accel;
        }
    }
}
