using System.Collections.ObjectModel;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Media;
using CommunityToolkit.Mvvm.Input;
using RefDrop.Models;
using RefDrop.Services;
using RefDrop.ViewModels;

namespace RefDrop.Views;

/// <summary>
/// The dashboard: one launcher card per capture action, plus History, Settings and the captures
/// folder. Closing it only hides it (AppShell), so the cards live until the app quits.
/// </summary>
public partial class MainWindow : Window
{
    // Card order, the localisation key base and the icon of each capture action.
    private static readonly (string Action, string KeyBase, string Icon)[] CardSpecs =
    {
        ("capture.region",        "Main.Card.Region",       "IconCrop"),
        ("capture.fullscreen",    "Main.Card.Fullscreen",   "IconMonitor"),
        ("capture.active_window", "Main.Card.ActiveWindow", "IconAppWindow"),
        ("capture.window",        "Main.Card.Window",       "IconLayers"),
        ("capture.scroll",        "Main.Card.Scroll",       "IconArrowTool"),
        ("capture.delayed",       "Main.Card.Delayed",      "IconHistory"),
        ("capture.freeform",      "Main.Card.Freeform",     "IconEdit"),
        ("capture.fixed",         "Main.Card.Fixed",        "IconRect"),
        ("capture.step_recorder", "Main.Card.StepRecorder", "IconPointer"),
        ("capture.repeat_last",   "Main.Card.RepeatLast",   "IconRotateCw"),
        ("capture.ocr",           "Main.Card.Ocr",          "IconType"),
    };

    private Dictionary<string, string>? _shownBindings;
    private SettingsService? _settings;

    public ObservableCollection<LauncherCardViewModel> Cards { get; } = new();

    public MainWindow()
    {
        InitializeComponent();
        DataContext = this;
        // Opened runs on every Show, so cards are built against the shell's settings the first
        // time the dashboard appears (the shell does not exist yet when this window is made).
        Opened += (_, _) => AttachToShell();
        Closed += (_, _) =>
        {
            if (_settings is not null) _settings.Changed -= OnSettingsChanged;
            DisposeCards();
        };
    }

    private static AppShell? Shell => (Application.Current as App)?.Shell;

    private void AttachToShell()
    {
        if (_settings is null && Shell?.Settings is { } settings)
        {
            _settings = settings;
            _settings.Changed += OnSettingsChanged;
        }
        if (Cards.Count == 0) BuildCards();
    }

    // Only a hotkey edit changes what the cards show; their text follows the language by itself.
    private void OnSettingsChanged(Settings next)
    {
        if (_shownBindings is not null && !_shownBindings.SequenceEqual(next.Hotkeys.Bindings))
            BuildCards();
    }

    private void BuildCards()
    {
        var bindings = _settings?.Current.Hotkeys.Bindings ?? HotkeySettings.Defaults();
        _shownBindings = new Dictionary<string, string>(bindings);

        DisposeCards();
        foreach (var (action, keyBase, icon) in CardSpecs)
        {
            Cards.Add(new LauncherCardViewModel(
                action,
                keyBase,
                bindings.TryGetValue(action, out var hotkey) ? hotkey : string.Empty,
                icon,
                Application.Current?.FindResource(icon) as Geometry,
                new RelayCommand(() => Shell?.TriggerAction(action))));
        }
    }

    private void DisposeCards()
    {
        foreach (var card in Cards) card.Dispose();
        Cards.Clear();
    }

    private void OnHistoryClick(object? sender, RoutedEventArgs e) => Shell?.OpenHistory();
    private void OnSettingsClick(object? sender, RoutedEventArgs e) => Shell?.OpenSettings();
    private void OnFolderClick(object? sender, RoutedEventArgs e) => Shell?.OpenCapturesFolder();
}
