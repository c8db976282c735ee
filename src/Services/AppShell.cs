using System.Drawing;
using System.Drawing.Imaging;
using System.Text.Json;
using Avalonia.Threading;
using RefDrop.Models;
using RefDrop.Views;

namespace RefDrop.Services;

/// <summary>
/// Owns app lifetime concerns: tray icon, global hotkeys, dashboard window.
/// Started after Avalonia is fully booted.
/// </summary>
public sealed class AppShell
{
    public const string AppVersion = "0.3.5";
    private readonly App _app;
    private readonly Avalonia.Controls.ApplicationLifetimes.IClassicDesktopStyleApplicationLifetime _lifetime;
    private readonly MainWindow _mainWindow;
    private TrayIconHost? _tray;
    private Win32HotkeyService? _hotkeys;
    private ExtensionServer? _extServer;
    private int _extServerPort;              // the port the server was last asked for, even if it failed
    private SettingsWindow? _settingsWindow;
    private string? _lastAction;             // for RepeatLast
    private bool _quitting;

    private readonly List<Avalonia.Controls.Window> _hiddenForCapture = new();
    public SettingsService Settings { get; private set; } = null!;

    public AppShell(App app,
                    Avalonia.Controls.ApplicationLifetimes.IClassicDesktopStyleApplicationLifetime lifetime,
                    MainWindow mainWindow)
    {
        _app = app;
        _lifetime = lifetime;
        _mainWindow = mainWindow;
    }

    public void Start()
    {
        Settings = new SettingsService();
        // Apply theme (light / dark / system) from settings, before any UI is shown.
        ApplyThemeFromSettings(Settings.Current.General.Theme);
        Settings.Changed += next => ApplyThemeFromSettings(next.General.Theme);
        // Apply language (en / ko) from settings, before any UI is shown.
        LocalizationService.ApplyLanguage(Settings.Current.General.Language);
        Settings.Changed += next =>
        {
            LocalizationService.ApplyLanguage(next.General.Language);
            // Tray menu items are built once at Install() and don't observe LocalizationService,
            // so language changes need to explicitly request a rebuild.
            _tray?.Refresh();
        };

        // Intercept the close-button on the MainWindow → hide to tray, keep process alive.
        // Without this, the user's red X kills the whole app and the global hotkeys with it.
        _mainWindow.Closing += (_, e) =>
        {
            // Hide instead of closing only while the app runs under explicit shutdown and Quit has
            // not started. Quit sets _quitting first so the final close can go through.
            if (_lifetime.ShutdownMode == Avalonia.Controls.ShutdownMode.OnExplicitShutdown && !_quitting)
            {
                e.Cancel = true;
                _mainWindow.Hide();
            }
        };

        _tray = new TrayIconHost(this);
        _tray.Install();

        if (OperatingSystem.IsWindows())
        {
            // Always register the RegisterHotKey-based backend.
            _hotkeys = new Win32HotkeyService(TriggerAction);
            _hotkeys.Reregister(Settings.Current.Hotkeys.Bindings);
            _hotkeys.RegistrationsChanged += failedActions =>
                Dispatcher.UIThread.Post(() => NotifyHotkeyCollisions(failedActions));
            _hotkeys.Start();
        }

        // Bind named-pipe IPC: a second launch (e.g. user clicks the Start menu
        // shortcut while we're already in the tray) sends "show" and we surface
        // the dashboard the user was trying to reach.
        if (OperatingSystem.IsWindows())
        {
            App.PrimarySingleton?.StartServer(cmd =>
            {
                if (string.Equals(cmd, "show", StringComparison.OrdinalIgnoreCase))
                    Dispatcher.UIThread.Post(() => _app.ShowDashboard());
            });
        }

        StartExtensionServer(Settings.Current.Advanced.ServerPort);
        // Restart the extension server in-place if the user changes the port in Settings.
        Settings.Changed += next =>
        {
            // Settings.Changed fires on every settings update, so restart only when the port
            // actually differs from the one the server was last asked for. That port is kept when
            // the server failed to start or a restart is still under way, so those restart too.
            if (_extServerPort != next.Advanced.ServerPort)
            {
                AppLog.Info("server port changed, restarting", $"{_extServerPort} → {next.Advanced.ServerPort}");
                _ = RestartExtensionServerAsync(next.Advanced.ServerPort);
            }
        };

        // Sync the autostart registry entry with the saved setting. Cheap and idempotent.
        if (OperatingSystem.IsWindows())
        {
            try { AutostartService.Apply(Settings.Current.General.Autostart); }
            catch (Exception ex) { AppLog.Warn("autostart sync failed", ex.Message); }
        }

        // Decide whether to show the dashboard. When we're launched via
        // --autostart, we stay in the tray.
        var args = Environment.GetCommandLineArgs();
        // Skip(1) drops the executable path, which is always the first entry. The flag is matched
        // case-insensitively anywhere among the remaining args.
        var fromAutostart = args.Skip(1).Any(a => string.Equals(a, "--autostart", StringComparison.OrdinalIgnoreCase));
        if (!fromAutostart && !Settings.Current.General.WelcomeShown)
        {
            try
            {
                var welcome = new WelcomeWindow(Settings.Current.Save.Folder);
                welcome.Closed += (_, _) =>
                {
                    Settings.Update(Settings.Current with
                    {
                        General = Settings.Current.General with { WelcomeShown = true },
                    });
                };
                welcome.Show();
            }
            catch (Exception ex) { AppLog.Warn("welcome window failed", ex.Message); }
        }
        if (!fromAutostart)
        {
            _app.ShowDashboard();
        }
        else
        {
            AppLog.Info("started via --autostart, staying in tray");
        }

        // Background update check — delay so it doesn't compete with first paint.
        DispatcherTimer.RunOnce(() =>
        {
            // This runs off the UI thread. Every toast and tray refresh below is posted back
            // through Dispatcher.UIThread.
            _ = Task.Run(async () =>
            {
                // The mode is read when the timer fires, not at startup, so a change made in the
                // first 5 seconds still applies.
                var mode = Settings.Current.General.UpdateMode;
                if (string.Equals(mode, "off", StringComparison.OrdinalIgnoreCase)) return;

                var info = await UpdateChecker.CheckAsync(AppVersion);
                if (info is null) return;
                // A leading v is ignored on both sides, so "v0.3.5" and "0.3.5" count as the same
                // version. Versions that parse are compared, so a release that is not newer goes
                // no further; other strings stop here only when they are equal.
                var latest = info.Version.TrimStart('v', 'V');
                var running = AppVersion.TrimStart('v', 'V');
                if (Version.TryParse(latest, out var latestVersion) && Version.TryParse(running, out var runningVersion)
                        ? latestVersion <= runningVersion
                        : string.Equals(latest, running, StringComparison.OrdinalIgnoreCase)) return;

                if (string.Equals(mode, "notify", StringComparison.OrdinalIgnoreCase))
                {
                    Dispatcher.UIThread.Post(() =>
                    {
                        Toaster.Info(string.Format(LocalizationService.Get("Toast.Update.AvailableTitle"), info.Version), info.Url);
                        AppLog.Info("update available (notify mode)", $"{info.Version} {info.Url}");
                    });
                    return;
                }

                // auto: download + register for install on exit (Windows only — Linux/macOS notify only)
                if (string.IsNullOrEmpty(info.DownloadUrl))
                {
                    Dispatcher.UIThread.Post(() =>
                    {
                        Toaster.Info(string.Format(LocalizationService.Get("Toast.Update.AvailableTitle"), info.Version), info.Url);
                        AppLog.Info("update available (no exe asset)", $"{info.Version} {info.Url}");
                    });
                    return;
                }

                try
                {
                    AppLog.Info("update download starting", $"{info.Version} {info.DownloadUrl}");
                    // Download first, then register the file for install on exit. If the download
                    // throws, nothing is registered and the catch falls back to the plain
                    // "available" toast.
                    var newExe = await UpdateChecker.DownloadAsync(info);
                    AppLog.Info("update download complete", newExe);
                    if (OperatingSystem.IsWindows())
                    {
                        SelfUpdater.RegisterDownloadedUpdate(info, newExe);
                    }
                    Dispatcher.UIThread.Post(() =>
                    {
                        Toaster.Info(string.Format(LocalizationService.Get("Toast.Update.ReadyTitle"), info.Version), info.Url);
                        _tray?.Refresh();
                    });
                }
                catch (Exception ex)
                {
                    AppLog.Warn("update download failed", ex.Message);
                    // fallback to notify so the user still knows there's an update.
                    Dispatcher.UIThread.Post(() =>
                    {
                        Toaster.Info(string.Format(LocalizationService.Get("Toast.Update.AvailableTitle"), info.Version), info.Url);
                    });
                }
            });
        }, TimeSpan.FromSeconds(5));
    }

    private static void ApplyThemeFromSettings(string? theme)
    {
        // Nothing happens if no Avalonia application exists yet.
        if (Avalonia.Application.Current is not { } app) return;
        // A null theme means light, and so does any value other than "dark" or "system". The
        // lookup ignores case.
        app.RequestedThemeVariant = (theme ?? "light").ToLowerInvariant() switch
        {
            "dark" => Avalonia.Styling.ThemeVariant.Dark,
            "system" => Avalonia.Styling.ThemeVariant.Default,
            _ => Avalonia.Styling.ThemeVariant.Light,
        };
    }

    private void NotifyHotkeyCollisions(IReadOnlyList<string> failedActions)
    {
        if (failedActions.Count == 0) return;

        // Build a human-readable list of accelerators that failed to register.
        var bindings = Settings.Current.Hotkeys.Bindings;
        // Each failed action id is mapped to its bound accelerator for display. When an action has
        // no binding, the raw id is shown instead.
        var failedKeys = failedActions.Select(a => bindings.TryGetValue(a, out var key) ? key : a).ToList();
        var keysList = string.Join(", ", failedKeys);
        var title = LocalizationService.Get("Toast.Hotkey.Collision.Title");

        // Try to suggest a free combo based on the first failed key's modifiers.
        string? suggestion = null;
        if (OperatingSystem.IsWindows() && failedKeys.Count > 0)
        {
            var mods = Win32HotkeyService.ModifiersFromAccelerator(failedKeys[0]);
            // A free combo is only suggested when the first failed accelerator has at least one
            // modifier. It is built from the same modifiers.
            if (mods != 0)
            {
                try { suggestion = Win32HotkeyService.SuggestFreeCombo(mods); }
                catch (Exception ex) { AppLog.Warn("hotkey suggest threw", ex.Message); }
            }
        }

        string body;
        if (!string.IsNullOrEmpty(suggestion))
        {
            var bodyTemplate = LocalizationService.Get("Toast.Hotkey.Collision.BodyWithSuggestion");
            var bodyText = SafeFormat(bodyTemplate, failedKeys[0], suggestion);
            // The failed list always comes first. For example, "Ctrl+Shift+A, Ctrl+Shift+S — " is
            // followed by the localized text.
            body = keysList + " — " + bodyText;
        }
        else
        {
            var fallback = LocalizationService.Get("Toast.Hotkey.Collision.Body");
            body = keysList + " — " + fallback;
        }

        Toaster.Warning(title, body);
        AppLog.Warn("hotkey collision", suggestion is null ? keysList : $"{keysList} (suggest {suggestion})");
    }

    /// <summary>Format a possibly-user-supplied template defensively; falls back to the raw template on FormatException.</summary>
    private static string SafeFormat(string template, params object?[] args)
    {
        // Localized templates may not match the argument count or may contain stray braces. A bad
        // template is shown raw instead of throwing into the toast path.
        try { return string.Format(template, args); }
        catch (FormatException) { return template; }
    }

    public void ShowDashboard() => _app.ShowDashboard();

    public void OpenCapturesFolder()
    {
        try
        {
            var folder = OutputService.DefaultSaveFolder;
            Directory.CreateDirectory(folder);
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
            {
                FileName = folder, UseShellExecute = true,
            });
        }
        catch (Exception ex) { AppLog.Warn("open captures folder failed", ex.Message); }
    }

    private HistoryWindow? _historyWindow;
    private StepRecorderService? _stepRecorder;
    private StepRecorderHud? _stepHud;

    public void OpenHistory()
    {
        if (_historyWindow is null)
        {
            _historyWindow = new HistoryWindow();
            // Clearing the field on Closed makes the next OpenHistory build a fresh window rather
            // than touch a closed one.
            _historyWindow.Closed += (_, _) => _historyWindow = null;
            _historyWindow.Show();
        }
        else
        {
            _historyWindow.WindowState = Avalonia.Controls.WindowState.Normal;
            _historyWindow.Activate();
            // Reload on re-focus so captures made while the window was open show up.
            _historyWindow.ViewModel.Reload();
        }
    }

    /// <summary>Opens the built-in capture editor for the supplied PNG bytes.</summary>
    public void OpenEditor(byte[] pngBytes) => EditorLauncher.Open(pngBytes);

    public void OpenSettings()
    {
        // Re-opening should focus the existing window rather than stack duplicates.
        if (_settingsWindow is not null)
        {
            try
            {
                _settingsWindow.Show();
                _settingsWindow.WindowState = Avalonia.Controls.WindowState.Normal;
                _settingsWindow.Activate();
                return;
            }
            catch { _settingsWindow = null; }
        }
        _settingsWindow = new SettingsWindow(Settings);
        // Same rule as history: a closed window is never reused.
        _settingsWindow.Closed += (_, _) => _settingsWindow = null;
        _settingsWindow.Show();
    }

    public void ReregisterHotkeys()
    {
        try
        {
            if (OperatingSystem.IsWindows())
                _hotkeys?.Reregister(Settings.Current.Hotkeys.Bindings);
        }
        catch (Exception ex) { AppLog.Error("hotkey reregister failed", ex); }
    }

    public async void Quit()
    {
        // Set this before any teardown. The Closing handler then lets the main window close, and
        // extension ingests that arrive during shutdown return early instead of touching disposed
        // services.
        _quitting = true;
        // Flush settings to disk before tearing down the services.
        try { Settings?.Flush(); } catch { }
        _hotkeys?.Dispose();
        if (_extServer is { } server)
        {
            // Bound the graceful shut-down: if Kestrel's StopAsync hangs on a
            // long-poll keep-alive we still want the process to exit.
            try
            {
                // WaitAsync caps the wait at 2 seconds. On timeout it throws TimeoutException,
                // which is swallowed below, so Quit moves on while the dispose keeps running in
                // the background.
                await server.DisposeAsync().AsTask()
                    .WaitAsync(TimeSpan.FromSeconds(2));
            }
            catch { }
        }
        _tray?.Uninstall();
        // If the background updater has downloaded a new build, apply it now.
        // Only Windows has a self-update path; Linux/macOS users get the notify-only flow.
        if (OperatingSystem.IsWindows())
        {
            try { SelfUpdater.ApplyOnExit(); }
            catch (Exception ex) { AppLog.Error("self-updater apply failed", ex); }
        }
        _app.Quit();
    }

    // ---- Browser extension companion server (loopback) ----

    private void StartExtensionServer(int port)
    {
        _extServerPort = port;
        try
        {
            _extServer = new ExtensionServer(
                port,
                AppVersion,
                onIngest: OnExtensionIngest,
                saveFolderProvider: () => Settings.Current.Save.Folder,
                openFolderHandler: () => Dispatcher.UIThread.Post(() => OpenCapturesFolder()));
            _extServer.Start();
        }
        catch (Exception ex)
        {
            AppLog.Error("extension server failed to start", ex);
            _extServer = null;
        }
    }

    /// <summary>Bounce the loopback server in-place when the user changes the port in Settings.
    /// Dispose old, start new. Called from Settings.Changed.</summary>
    private async Task RestartExtensionServerAsync(int port)
    {
        var oldServer = _extServer;
        // Clear the field before awaiting the dispose. Until the new server starts, a second
        // restart and Quit see no server and will not dispose the old one a second time. The port
        // is recorded first, so a change made during the wait restarts again.
        _extServerPort = port;
        _extServer = null;
        if (oldServer is not null)
        {
            try { await oldServer.DisposeAsync(); }
            catch { }
        }
        // A change made during the wait has already started its own server on the newer port.
        if (_extServerPort != port) return;
        StartExtensionServer(port);
    }

    /// <summary>
    /// Main entry for the extension's grab / command path. Always serialized through
    /// the Avalonia UI thread so that ExtensionServer's Task workers (which call this
    /// as a callback) never have to worry about thread affinity of Avalonia/Clipboard.
    /// Per-mode output: extension passes its own "mode" → we map it to RefDrop's CommitOutput.
    /// </summary>
    private ExtensionServer.IngestResult OnExtensionIngest(ExtensionServer.IngestArgs args)
    {
        var (output, modeStr) = ExtensionServer.MapMode(args.Mode);

        // Source-URL + referrer + arrange flag persisted in SourceMeta so the History
        // window can surface the origin to the user.
        string? meta = null;
        if (!string.IsNullOrEmpty(args.SourceUrl) ||
            !string.IsNullOrEmpty(args.Referrer) ||
            args.Arrange)
        {
            // Meta stays null unless at least one of URL, referrer or arrange is set. History then
            // stores no JSON for plain grabs.
            meta = System.Text.Json.JsonSerializer.Serialize(new
            {
                url = args.SourceUrl,
                referer = args.Referrer,
                arrange = args.Arrange,
            });
        }

        // Checked before marshalling to the UI thread so ingests arriving during shutdown get an
        // empty result straight away.
        if (_quitting)
            return new ExtensionServer.IngestResult(null, false, modeStr);

        // Invoke blocks the server worker until routing finishes, so the saved path can go back in
        // the same HTTP response.
        var result = Dispatcher.UIThread.Invoke<RouteResult>(() =>
        {
            try
            {
                // We don't know the browser's natural screen coordinates over the wire;
                // record 0,0. The image dims fill the status line so the user still
                // sees what was grabbed.
                int w = 0, h = 0;
                try
                {
                    // Decoding only reads the size for the status line. Bytes that fail to decode
                    // still go on to routing with a 0×0 rect.
                    using var ms = new MemoryStream(args.PngBytes);
                    using var img = Image.FromStream(ms);
                    w = img.Width; h = img.Height;
                }
                catch { /* fall through with 0x0 */ }
                // Routing needs Windows 7 (6.1) or later. On any other OS this returns no path and
                // sends nothing to the reference board.
                if (!OperatingSystem.IsWindowsVersionAtLeast(6, 1))
                {
                    Toaster.Warning(LocalizationService.Get("Toast.Capture.UnsupportedOs.Title"), LocalizationService.Get("Toast.Capture.UnsupportedOs.Body"));
                    return new RouteResult(null, false);
                }
                return RouteOutput(args.PngBytes, output, new Rectangle(0, 0, w, h), "browser", meta);
            }
            catch (Exception ex)
            {
                Toaster.Error(LocalizationService.Get("Toast.Capture.Browser.Failed"), ex.Message);
                AppLog.Warn("extension ingest failed", ex.Message);
                return new RouteResult(null, false);
            }
        });

        return new ExtensionServer.IngestResult(result.SavedPath, result.PureRefSent, modeStr);
    }

    /// <summary>
    /// Central dispatch for tray menu + global hotkey events. Hides our own UI surfaces
    /// when a capture is about to start so the overlay sees what's really on screen.
    /// </summary>
    public void TriggerAction(string actionId)
    {
        Dispatcher.UIThread.Post(() =>
        {
            try
            {
                switch (actionId)
                {
                    case "capture.region":
                        _lastAction = actionId;
                        StartRegionCapture();
                        break;
                    case "capture.fullscreen":
                        _lastAction = actionId;
                        DoFullscreen();
                        break;
                    case "capture.active_window":
                        _lastAction = actionId;
                        DoActiveWindow();
                        break;
                    case "capture.delayed":
                        _lastAction = actionId;
                        DoDelayedFullscreen();
                        break;
                    case "capture.window":
                        _lastAction = actionId;
                        DoWindowPicker();
                        break;
                    case "capture.freeform":
                        _lastAction = actionId;
                        DoFreeform();
                        break;
                    case "capture.fixed":
                        _lastAction = actionId;
                        DoFixed();
                        break;
                    case "capture.repeat_last":
                        // Repeat does not overwrite _lastAction, so pressing it again repeats the
                        // same original capture.
                        DoRepeatLast();  // record under the original action, not "repeat_last"
                        break;
                    case "capture.scroll":
                        _lastAction = actionId;
                        DoScroll();
                        break;
                    case "capture.ocr":
                        _lastAction = actionId;
                        DoOcr();
                        break;
                    case "capture.step_recorder":
                        _lastAction = actionId;
                        DoStepRecorder();
                        break;
                    default:
                        Toaster.Warning(LocalizationService.Get("Toast.Capture.NotImplemented.Title"), actionId);
                        break;
                }
            }
            catch (Exception ex)
            {
                Toaster.Error(LocalizationService.Get("Toast.Capture.ActionFailed.Title"), $"{actionId}: {ex.Message}");
                AppLog.Error($"action {actionId} failed", ex);
            }
        });
    }

    [System.Runtime.Versioning.SupportedOSPlatform("windows6.1")]
    private void DoDelayedFullscreen()
    {
        // 5-second countdown with on-screen ticks, then a fullscreen capture.
        // The hotkey path doesn't show the dashboard, so we run the timer in-place.
        StartCountdown(5, () => DoFullscreen());
    }

    private void StartCountdown(int seconds, Action onZero)
    {
        // A countdown from 5 toasts 5, 4, 3, 2, 1 one second apart and fires onZero on the sixth
        // tick, about 5 seconds after the first toast. Zero or less fires at once.
        if (seconds <= 0) { onZero(); return; }
        // Each toast lasts 900 ms, shorter than the 1-second tick, so the toasts do not pile up.
        Toaster.Push(LocalizationService.Get("Toast.Capture.Countdown.Title"), string.Format(LocalizationService.Get("Toast.Capture.CountdownIn"), seconds), ToastKind.Info, TimeSpan.FromMilliseconds(900));
        DispatcherTimer.RunOnce(() => StartCountdown(seconds - 1, onZero), TimeSpan.FromSeconds(1));
    }

    private void DoRepeatLast()
    {
        if (_lastAction is null)
        {
            Toaster.Warning(LocalizationService.Get("Toast.Capture.NothingToRepeat.Title"), LocalizationService.Get("Toast.Capture.NothingToRepeat.Body"));
            return;
        }
        switch (_lastAction)
        {
            case "capture.region":         StartRegionCapture(); break;
            case "capture.fullscreen":     DoFullscreen(); break;
            case "capture.active_window":  DoActiveWindow(); break;
            case "capture.delayed":        DoDelayedFullscreen(); break;
            case "capture.window":         DoWindowPicker(); break;
            case "capture.freeform":       DoFreeform(); break;
            case "capture.fixed":          DoFixed(); break;
            case "capture.scroll":         DoScroll(); break;
            case "capture.ocr":            DoOcr(); break;
            case "capture.step_recorder":  DoStepRecorder(); break;
            default:
                Toaster.Warning(LocalizationService.Get("Toast.Capture.NotRepeatable.Title"), _lastAction);
                break;
        }
    }

    [System.Runtime.Versioning.SupportedOSPlatform("windows6.1")]
    private void DoScroll()
    {
        // Hide our own surfaces; the scroll-stitch worker walks the user's foreground window.
        HideThenCapture(() => StartScrollCapture());
    }

    [System.Runtime.Versioning.SupportedOSPlatform("windows6.1")]
    private void StartScrollCapture()
    {
        _ = Task.Run(() =>
        {
            try
            {
                var result = CaptureService.CaptureScroll(Settings.Current.Capture.ScrollMaxPages);
                // A null result means there was no foreground window to scroll.
                if (result is null)
                {
                    Dispatcher.UIThread.Post(() => Toaster.Warning(LocalizationService.Get("Toast.Capture.Scroll.NoForeground.Title"), LocalizationService.Get("Toast.Capture.Scroll.NoForeground.Body")));
                    return;
                }
                var (png, rect) = result.Value;
                Dispatcher.UIThread.Post(() =>
                {
                    // Scroll results always use the default output, whatever the last region
                    // choice was.
                    try { RouteOutput(png, CommitOutput.Default, rect, "scroll"); }
                    catch (Exception ex) { Toaster.Error(LocalizationService.Get("Toast.Capture.Scroll.Failed"), ex.Message); }
                });
            }
            catch (Exception ex)
            {
                Dispatcher.UIThread.Post(() => Toaster.Error(LocalizationService.Get("Toast.Capture.Scroll.Failed"), ex.Message));
            }
            finally
            {
                // Windows are restored whatever the outcome, and always on the UI thread because
                // this runs on a worker.
                Dispatcher.UIThread.Post(() => RestoreOwnWindowsAfterCapture());
            }
        });
    }

    [System.Runtime.Versioning.SupportedOSPlatform("windows6.1")]
    private void DoOcr()
    {
        HideThenCapture(() => StartOcrCapture());
    }

    [System.Runtime.Versioning.SupportedOSPlatform("windows6.1")]
    private void StartOcrCapture()
    {
        // The whole virtual screen is captured before the overlay opens, so the overlay selects
        // from a frozen image.
        var (x, y, w, h) = WindowsScreenInfo.GetVirtualScreenBounds();
        var capture = CaptureService.CaptureRegion(x, y, w, h);
        // Overlay hands back a PNG of the selection; OCR runs off the UI thread and the
        // results window opens from Dispatcher.UIThread when OCR succeeds.
        var overlay = new OcrOverlayWindow(capture, x, y);
        overlay.Closed += (_, _) =>
        {
            // The overlay borrows the full-screen bitmap until it closes. Dispose it only here,
            // and restore hidden windows here too.
            capture.Dispose();
            RestoreOwnWindowsAfterCapture();
        };
        overlay.Confirmed += pngBytes =>
        {
            _ = Task.Run(() =>
            {
                try
                {
                    // Recognition always uses "en-US", whatever the UI language is.
                    var recognized = OcrService.Recognize(pngBytes, "en-US");
                    Dispatcher.UIThread.Post(() =>
                    {
                        new OcrResultWindow(recognized).Show();
                    });
                }
                catch (Exception ex)
                {
                    Dispatcher.UIThread.Post(() => Toaster.Error(LocalizationService.Get("Toast.OCR.Failed.Title"), ex.Message));
                }
            });
        };
        overlay.Show();
    }

    [System.Runtime.Versioning.SupportedOSPlatform("windows6.1")]
    private void DoStepRecorder()
    {
        if (_stepRecorder is not null)
        {
            Toaster.Warning(LocalizationService.Get("Toast.StepRecorder.Title"), LocalizationService.Get("Toast.StepRecorder.AlreadyRecording.Body"));
            return;
        }
        _stepRecorder = new StepRecorderService();
        _stepHud = new StepRecorderHud();
        // Set the HUD to step 0 before it is shown so it never appears without a count.
        _stepHud.SetStep(0);   // start the floater at "0 steps" so the user sees it right away

        // The null-conditional guards against step events arriving after Done has cleared the HUD.
        _stepRecorder.StepCaptured += n => _stepHud?.SetStep(n);
        _stepHud.DoneClicked += () =>
        {
            // Take local copies and clear the fields before closing. A second Done click, or a new
            // recording started during Finish, then sees no active recorder.
            var recorder = _stepRecorder;
            var hud = _stepHud;
            _stepRecorder = null;
            _stepHud = null;
            try { hud?.Close(); } catch { }
            try
            {
                var result = recorder?.Finish();
                // A null result means no clicks were recorded, so nothing is routed or saved.
                if (result is null)
                {
                    Toaster.Warning(LocalizationService.Get("Toast.StepRecorder.Title"), LocalizationService.Get("Toast.StepRecorder.NoClicks.Body"));
                    return;
                }
                var (png, w, h) = result.Value;
                var rect = new Rectangle(0, 0, w, h);
                RouteOutput(png, CommitOutput.Default, rect, "steps");
            }
            catch (Exception ex)
            {
                Toaster.Error(LocalizationService.Get("Toast.StepRecorder.Failed.Title"), ex.Message);
            }
            finally
            {
                // The recorder is disposed even when Finish or routing throws.
                recorder?.Dispose();
            }
        };
        try
        {
            _stepRecorder.Start();
            _stepHud.Show();
            Toaster.Info(LocalizationService.Get("Toast.StepRecorder.Active.Title"), LocalizationService.Get("Toast.StepRecorder.Active.Body"));
        }
        catch (Exception ex)
        {
            // When startup fails, undo both objects and clear the fields so the next attempt is
            // not refused as "already recording".
            try { _stepHud?.Close(); } catch { }
            try { _stepRecorder?.Dispose(); } catch { }
            _stepRecorder = null;
            _stepHud = null;
            Toaster.Error(LocalizationService.Get("Toast.StepRecorder.StartFailed.Title"), ex.Message);
        }
    }

    private void HideOwnWindowsForCapture()
    {
        // The list is not cleared here: windows still listed by an earlier capture whose overlay
        // is open are already hidden, so they would not be listed again and never come back.
        // First, sweep RefDrop's own floating surfaces (MainWindow + satellites).
        HideSurface(_mainWindow);
        HideSurface(_settingsWindow);
        HideSurface(_historyWindow);
        // Then any auxiliary windows we opened ourselves: editor windows, the toast pile,
        // capture floaters, the welcome splash. We snapshot before mutating so the list is stable.
        foreach (var w in _lifetime.Windows.ToList())
        {
            if (w is EditorWindow editor)
            {
                if (editor.IsVisible)
                {
                    editor.Hide();
                    _hiddenForCapture.Add(editor);
                }
            }
            else if (w is ToastWindow toast)
            {
                // Toasts are transient — close instead of hide so they don't reappear.
                if (toast.IsVisible) toast.Close();
            }
            else if (w is CaptureFloaterWindow floater)
            {
                // Capture floaters are closed too and are never restored.
                if (floater.IsVisible) floater.Close();
            }
            else if (w is WelcomeWindow welcome && welcome.IsVisible)
            {
                welcome.Hide();
                _hiddenForCapture.Add(welcome);
            }
        }
    }

    /// <summary>Show the windows we hid for capture; only restores what we hid so
    /// we never resurrect a toast or tray window the user had dismissed.</summary>
    private void RestoreOwnWindowsAfterCapture()
    {
        // Only windows listed by HideOwnWindowsForCapture are shown again.
        foreach (var w in _hiddenForCapture)
        {
            try
            {
                w.Show();
                // A hidden window can come back minimized, so force it to Normal before Activate.
                if (w.WindowState == Avalonia.Controls.WindowState.Minimized)
                    w.WindowState = Avalonia.Controls.WindowState.Normal;
                w.Activate();
            }
            catch (Exception ex) { AppLog.Warn("restore window after capture failed", ex.Message); }
        }
        _hiddenForCapture.Clear();
    }

    private void HideThenCapture(Action capture)
    {
        // Hide first, then capture after the delay. With no wait, our own windows can still show
        // in the grabbed pixels.
        HideOwnWindowsForCapture();
        // Tiny delay so the window is fully gone from the screen pixel buffer before we capture.
        DispatcherTimer.RunOnce(() =>
        {
            try { capture(); }
            catch (Exception ex)
            {
                AppLog.Warn("capture action failed", ex.Message);
                // On failure, show the hidden windows again here, because no overlay Closed
                // handler will run to do it.
                RestoreOwnWindowsAfterCapture();
            }
        }, TimeSpan.FromMilliseconds(150));
    }

    [System.Runtime.Versioning.SupportedOSPlatform("windows6.1")]
    private void DoFullscreen()
    {
        HideThenCapture(() =>
        {
            using var bmp = CaptureService.CaptureFullscreen();
            // Restore as soon as the pixels are grabbed, before PNG encoding and routing, so the
            // windows come back quickly.
            RestoreOwnWindowsAfterCapture();
            var png = CaptureService.ToPng(bmp);
            var rect = new Rectangle(0, 0, bmp.Width, bmp.Height);
            RouteOutput(png, CommitOutput.Default, rect, "fullscreen");
        });
    }

    [System.Runtime.Versioning.SupportedOSPlatform("windows6.1")]
    private void DoFreeform()
    {
        HideThenCapture(() =>
        {
            var (x, y, w, h) = WindowsScreenInfo.GetVirtualScreenBounds();
            // Freeform and fixed modes follow the region pattern: freeze the virtual screen, then
            // select on an overlay that owns the bitmap until it closes.
            var capture = CaptureService.CaptureRegion(x, y, w, h);
            var overlay = new FreeformOverlayWindow(capture, x, y);
            overlay.Closed += (_, _) =>
            {
                capture.Dispose();
                RestoreOwnWindowsAfterCapture();
            };
            overlay.Confirmed += (pngBytes, screenRect) =>
            {
                try { RouteOutput(pngBytes, CommitOutput.Default, screenRect, "freeform"); }
                catch (Exception ex) { Toaster.Error(LocalizationService.Get("Toast.Capture.Freeform.Failed"), ex.Message); }
            };
            overlay.Show();
        });
    }

    [System.Runtime.Versioning.SupportedOSPlatform("windows6.1")]
    private void DoFixed()
    {
        HideThenCapture(() =>
        {
            var (x, y, w, h) = WindowsScreenInfo.GetVirtualScreenBounds();
            var capture = CaptureService.CaptureRegion(x, y, w, h);
            var width = Settings.Current.Capture.FixedWidth;
            var height = Settings.Current.Capture.FixedHeight;
            // Zero or negative saved sizes fall back to 800×600.
            if (width <= 0) width = 800;
            if (height <= 0) height = 600;
            var overlay = new FixedOverlayWindow(capture, x, y, width, height);
            overlay.Closed += (_, _) =>
            {
                capture.Dispose();
                RestoreOwnWindowsAfterCapture();
            };
            overlay.Confirmed += (pngBytes, screenRect) =>
            {
                try { RouteOutput(pngBytes, CommitOutput.Default, screenRect, "fixed"); }
                catch (Exception ex) { Toaster.Error(LocalizationService.Get("Toast.Capture.Fixed.Failed"), ex.Message); }
            };
            overlay.Show();
        });
    }

    [System.Runtime.Versioning.SupportedOSPlatform("windows6.1")]
    private void DoWindowPicker()
    {
        // Once a window is picked, our windows are hidden (and the picker closes) before the grab.
        // Capture uses the picked window's bounds in screen coordinates.
        var picker = new PickerWindow();
        picker.Picked += win => HideThenCapture(() =>
        {
            try
            {
                var r = win.Bounds;
                using var bmp = CaptureService.CaptureRegion(r.X, r.Y, r.Width, r.Height);
                RestoreOwnWindowsAfterCapture();
                var png = CaptureService.ToPng(bmp);
                RouteOutput(png, CommitOutput.Default, new Rectangle(r.X, r.Y, r.Width, r.Height), "window");
            }
            catch (Exception ex) { RestoreOwnWindowsAfterCapture(); Toaster.Error(LocalizationService.Get("Toast.Capture.Window.Failed"), ex.Message); }
        });
        picker.Show();
    }

    [System.Runtime.Versioning.SupportedOSPlatform("windows6.1")]
    private void DoActiveWindow()
    {
        HideThenCapture(() =>
        {
            // Null means no foreground window. The bitmap is not in a using block, so it is
            // disposed in the finally below.
            var bmp = CaptureService.CaptureActiveWindow();
            RestoreOwnWindowsAfterCapture();
            if (bmp is null)
            {
                AppLog.Info("active window capture: no foreground window");
                return;
            }
            try
            {
                var png = CaptureService.ToPng(bmp);
                var rect = new Rectangle(0, 0, bmp.Width, bmp.Height);
                RouteOutput(png, CommitOutput.Default, rect, "window");
            }
            finally
            {
                bmp.Dispose();
            }
        });
    }

    [System.Runtime.Versioning.SupportedOSPlatform("windows6.1")]
    private void StartRegionCapture()
    {
        HideThenCapture(() =>
        {
            var (x, y, w, h) = WindowsScreenInfo.GetVirtualScreenBounds();
            var capture = CaptureService.CaptureRegion(x, y, w, h);
            var overlay = new OverlayWindow(capture, x, y);
            overlay.Closed += (_, _) =>
            {
                capture.Dispose();
                RestoreOwnWindowsAfterCapture();
            };
            // The overlay's chosen output is passed through. This is the only mode that does not
            // force the default output.
            overlay.Confirmed += (pngBytes, screenRect, output) =>
            {
                try { RouteOutput(pngBytes, output, screenRect, "region"); }
                catch (Exception ex) { AppLog.Warn("region output failed", ex.Message); }
            };
            overlay.Cancelled += () => AppLog.Info("capture cancelled");
            overlay.Show();
        });
    }

    /// <summary>
    /// Route the captured PNG to whatever 'Output' the user requested. Returns what
    /// actually happened so the extension ingest path can echo the paths into its
    /// HTTP response. Toasts are skipped when the source was the browser extension —
    /// the extension's own toast handles notification.
    /// </summary>
    [System.Runtime.Versioning.SupportedOSPlatform("windows6.1")]
    private RouteResult RouteOutput(byte[] pngBytes, CommitOutput output, Rectangle rect, string sourceType = "region", string? sourceMeta = null)
    {
        var s = Settings.Current;
        var save = s.Save;
        var dims = $"{rect.Width}×{rect.Height}";
        // Browser ingests suppress success toasts. Failure warnings from the reference-board
        // fallback still show.
        var quietSuccess = sourceType == "browser";
        string? savedPath = null;
        bool pureRefSent = false;

        switch (output)
        {
            case CommitOutput.Clipboard:
                OutputService.CopyToClipboard(pngBytes);
                // Clipboard mode also saves a file, so history gets an entry.
                savedPath = SaveCapture();
                if (!quietSuccess)
                    Toaster.Success(LocalizationService.Get("Toast.Capture.CopiedClipboard.Title"), dims);
                break;

            case CommitOutput.File:
                savedPath = SaveCapture();
                if (!quietSuccess)
                    Toaster.Success(LocalizationService.Get("Toast.Capture.Saved.Title"), Path.GetFileName(savedPath));
                break;

            case CommitOutput.PureRef:
                savedPath = SaveCapture();
                // Launch the reference board only when auto-launch is on and it is not running.
                // The 800 ms wait applies only when this call actually launched it.
                if (s.Outputs.PureRefAutoLaunch && !PureRefService.IsRunning() && PureRefService.TryLaunch())
                {
                    // PureRef just spawned — wait for its window to appear before paste.
                    _ = Task.Run(async () =>
                    {
                        await Task.Delay(800).ConfigureAwait(false);
                        Dispatcher.UIThread.Post(() => SendToPureRefOrFallback(pngBytes, dims, announce: !quietSuccess));
                    });
                    // This flag means a send was queued, not that the paste succeeded. The result
                    // is reported later by a toast, not in the return value.
                    pureRefSent = true;
                }
                else
                {
                    _ = Task.Run(() => SendToPureRefOrFallback(pngBytes, dims, announce: !quietSuccess));
                    pureRefSent = true;
                }
                break;

            case CommitOutput.Edit:
                // Edit mode saves nothing, so savedPath stays null and no history entry is
                // written.
                EditorLauncher.Open(pngBytes);
                break;

            default:
                // Backwards-compat generic: PureRef (if running) + clipboard mirror + editor.
                var pureRefRunning = PureRefService.IsRunning();
                if (pureRefRunning) pureRefSent = true;
                savedPath = SaveCapture();

                // In the default output, the clipboard is only filled here when the reference
                // board is not running. If a paste fails later, the clipboard is filled on the
                // fallback path.
                if (!pureRefSent && s.Capture.AutoClipboard)
                    OutputService.CopyToClipboard(pngBytes);
                if (s.Capture.OpenEditor)
                    EditorLauncher.Open(pngBytes);

                if (pureRefRunning)
                {
                    _ = Task.Run(() =>
                    {
                        // The task is discarded, so a failed paste or clipboard copy is reported
                        // here rather than lost.
                        try
                        {
                            var ok = OutputService.TryPasteToPureRef(pngBytes);
                            // Quiet browser ingests skip both the success toast and the fallback
                            // below.
                            if (quietSuccess) return;
                            if (ok)
                                Toaster.Success(LocalizationService.Get("Toast.Capture.SentToPureRefSaved.Title"), $"{dims} · {Path.GetFileName(savedPath)}");
                            else
                            {
                                if (s.Capture.AutoClipboard)
                                    OutputService.CopyToClipboard(pngBytes);
                                Toaster.ShowCapture(pngBytes, savedPath);
                            }
                        }
                        catch (Exception ex) { Toaster.Error(LocalizationService.Get("Toast.Floater.PureRef.Failed"), ex.Message); }
                    });
                }
                else if (!quietSuccess)
                {
                    Toaster.ShowCapture(pngBytes, savedPath);
                }
                break;
        }

        // History and the tray refresh only happen when a file was actually saved. A failed insert
        // is logged but does not fail the capture.
        if (savedPath is not null)
        {
            // Persist to capture history so the in-app history window + tray
            // quick-access submenu can surface what was just grabbed.
            try
            {
                HistoryStore.Instance.Insert(new CaptureEntry
                {
                    PngPath = savedPath,
                    Width = rect.Width,
                    Height = rect.Height,
                    SourceType = sourceType,
                    SourceMeta = sourceMeta,
                });
                _tray?.Refresh();
            }
            catch (Exception ex)
            {
                AppLog.Error("history insert failed", ex);
            }
        }
        return new RouteResult(savedPath, pureRefSent);

        // local helper — closes over `save` and `pngBytes`
        string SaveCapture() => OutputService.SaveToFile(pngBytes, save.Folder, save.Pattern, save.Format);
    }

    /// <summary>The post-capture state of one <see cref="RouteOutput"/> call — both
    /// fields are surfaced to the extension's HTTP response so the popup / options
    /// page immediately knows where the file landed.</summary>
    public sealed record RouteResult(string? SavedPath, bool PureRefSent);

    [System.Runtime.Versioning.SupportedOSPlatform("windows6.1")]
    private static bool SendToPureRefOrFallback(byte[] pngBytes, string dims, bool announce = true)
    {
        // Callers run this from a discarded task or a posted callback, so a clipboard failure is
        // reported here as a toast instead of being lost.
        try
        {
            if (OutputService.TryPasteToPureRef(pngBytes))
            {
                if (announce)
                    Toaster.Success(LocalizationService.Get("Toast.Capture.SentToPureRef.Title"), dims);
                return true;
            }
            // When the paste fails, the image always goes to the clipboard and a warning is always
            // shown, even when announce is false.
            OutputService.CopyToClipboard(pngBytes);
            Toaster.Warning(LocalizationService.Get("Toast.Capture.PureRefMissing.Title"), LocalizationService.Get("Toast.Capture.PureRefMissing.Body"));
        }
        catch (Exception ex) { Toaster.Error(LocalizationService.Get("Toast.Floater.PureRef.Failed"), ex.Message); }
        return false;
    }

    /// <summary>Hide the window if it is currently visible and remember it for restore.
    /// Safe to call with null (no-op).</summary>
    private void HideSurface(Avalonia.Controls.Window? w)
    {
        if (w is null || !w.IsVisible) return;
        w.Hide();
        _hiddenForCapture.Add(w);
    }
}
