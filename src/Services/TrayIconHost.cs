/*
 * Puts a tray icon with a native menu in the system tray, and routes clicks on the icon and on its
 * items to the shell's dashboard, capture actions, folders, history, settings and quit. Install
 * creates the icon and subscribes to language changes. Each change rebuilds the whole menu on the
 * UI thread, and Uninstall reverses both steps. Menu items may carry small glyph bitmaps drawn
 * from theme geometry resources. These go in a static cache that is shared by every instance.
 * After the first render failure, every later item is text only.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using Avalonia.Themes.Fluent;
using Avalonia.Markup.Xaml.Styling;
using Avalonia.Threading;

namespace RefDrop.Services;

public sealed class TrayIconHost
{
    private readonly AppShell _shell;
    /// <summary>
    /// Null before Install and after Uninstall; Refresh does nothing while it is null.
    /// </summary>
    private TrayIcon? _icon;

    public TrayIconHost(AppShell shell) { _shell = shell; }

    public void Install()
    {
        _icon = new TrayIcon
        {
            ToolTipText = "RefDrop",
            IsVisible = true,
            Icon = LoadIcon(),
            Menu = BuildMenu(),
        };
        _icon.Clicked += (_, _) => _shell.ShowDashboard();
        // Registers this single icon as the application's tray set; Application.Current must
        // already exist.
        TrayIcon.SetIcons(Application.Current!, new TrayIcons { _icon });

        // Re-walk the menu when the user flips languages so the tray text matches.
        LocalizationService.LanguageChanged += OnLanguageChanged;
    }

    /// <summary>
    /// Subscribed in Install and removed in Uninstall, since the static event would otherwise keep
    /// this host reachable.
    /// </summary>
    private void OnLanguageChanged()
    {
        // Marshal to the UI thread — LanguageChanged may fire from a settings save path.
        if (Dispatcher.UIThread.CheckAccess()) Refresh();
        else Dispatcher.UIThread.Post(Refresh);
    }

    /// <summary>
    /// Replaces the whole menu rather than relabeling items, so translations, the history count and
    /// the update entry are all recomputed; on failure the error is logged and the previous menu
    /// stays.
    /// </summary>
    public void Refresh()
    {
        if (_icon is null) return;
        try { _icon.Menu = BuildMenu(); } catch (Exception ex) { Console.WriteLine($"[tray] refresh failed: {ex.Message}"); }
    }

    public void Uninstall()
    {
        LocalizationService.LanguageChanged -= OnLanguageChanged;
        if (_icon is null) return;
        _icon.IsVisible = false;
        _icon.Dispose();
        _icon = null;
    }

    private static WindowIcon? LoadIcon()
    {
        try
        {
            // Any failure opening or decoding the packaged image leaves the tray without an icon
            // image instead of failing Install.
            using var s = AssetLoader.Open(new Uri("avares://RefDrop/Assets/icon128.png"));
            return new WindowIcon(s);
        }
        catch { return null; }
    }

    /// <summary>
    /// Build a visual-only bitmap of the geometry registered as the given
    /// resource key, rasterized in-process for backends that accept
    /// <see cref="Bitmap"/> icons. The glyph is drawn with a White stroke
    /// on a Transparent fill and background.</summary>
    private static Bitmap? TryGetIcon(string key)
    {
        if (!_bitmapsWorked) { return null; }                // renderer threw before; fall back to text
        // Null results are cached too, so a key that produced no bitmap is not looked up or
        // rendered again.
        if (_iconCache.TryGetValue(key, out var cached)) { return cached; }

        Bitmap? result = null;
        try
        {
            // Rendering needs the UI thread; a call from another thread caches null for that key,
            // so that item stays text only in later rebuilds.
            if (!Dispatcher.UIThread.CheckAccess()) { _iconCache[key] = null; return null; }
            var app = Application.Current;
            // Looks the key up for the current theme variant; any resource that is not a Geometry
            // yields no icon.
            if (app is null || !((IResourceNode)app.Resources).TryGetResource(key, app.ActualThemeVariant, out var obj)
                || obj is not Geometry geom) { _iconCache[key] = null; return null; }

            // White stroke on transparent: backends that render the visual
            // as-is get a clean light-on-transparent glyph.
            var rtb = new RenderTargetBitmap(new PixelSize(32, 32), new Vector(96, 96));

            var path = new Avalonia.Controls.Shapes.Path
            {
                Data = geom,
            };
            path.Stretch = Stretch.Uniform;
            // With the 2-pixel margin, 2 + 28 + 2 fills the 32 by 32 bitmap, so the uniformly
            // stretched glyph is centered with a small border.
            path.Width = 28;
            path.Height = 28;
            path.Stroke = Brushes.White;
            path.StrokeThickness = 2;
            path.StrokeLineCap = PenLineCap.Round;
            path.StrokeJoin = PenLineJoin.Round;
            path.Fill = Brushes.Transparent;
            path.Margin = new Thickness(2);

            // The path is never attached to a window, so layout must run by hand here, or Render
            // would draw an unsized control.
            path.Measure(new Size(32, 32));
            path.Arrange(new Rect(0, 0, 32, 32));
            rtb.Render(path);

            result = rtb;
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[tray] icon render failed for {key}: {ex.Message}");
            _bitmapsWorked = false;
            _iconCache.Clear();
            return null;
        }
        _iconCache[key] = result;
        return result;
    }

    private NativeMenu BuildMenu()
    {
        var m = new NativeMenu();

        // Show "Restart to Update" only when an update has actually been staged.
        if (OperatingSystem.IsWindows() && SelfUpdater.Pending is not null)
        {
            // Only Windows shows this entry, and only while a staged update exists; clicking it
            // quits through the shell.
            m.Items.Add(MakeItem(L("Main.Tray.RestartToUpdate"), null, "IconRotateCw",
                                 () => _shell.Quit()));
            m.Items.Add(new NativeMenuItemSeparator());
        }

        m.Items.Add(MakeItem(L("Main.Tray.OpenDashboard"), null, "IconHome", () => _shell.ShowDashboard()));
        m.Items.Add(new NativeMenuItemSeparator());

        // The hotkey only appears in the label text; no shortcut is bound by this menu.
        m.Items.Add(MakeItem(L("Main.Tray.Region"),         "Ctrl+Shift+1", "IconCrop",
                             () => _shell.TriggerAction("capture.region")));
        m.Items.Add(MakeItem(L("Main.Tray.Fullscreen"),     "Ctrl+Shift+2", "IconMonitor",
                             () => _shell.TriggerAction("capture.fullscreen")));
        m.Items.Add(MakeItem(L("Main.Tray.ActiveWindow"),   "Ctrl+Shift+3", "IconAppWindow",
                             () => _shell.TriggerAction("capture.active_window")));
        m.Items.Add(MakeItem(L("Main.Tray.PickWindow"),     "Ctrl+Shift+4", "IconLayers",
                             () => _shell.TriggerAction("capture.window")));
        m.Items.Add(MakeItem(L("Main.Tray.RepeatLast"),     "Ctrl+Shift+R", "IconRotateCw",
                             () => _shell.TriggerAction("capture.repeat_last")));

        m.Items.Add(new NativeMenuItemSeparator());
        m.Items.Add(MakeItem(L("Main.Tray.OpenCapturesFolder"), null, "IconFolder",  () => _shell.OpenCapturesFolder()));

        // History shows the current row count when greater than zero.
        int historyCount = TryGetHistoryCount();
        string historyLabel;
        try
        {
            // With a count of 3 and a translation holding {0}, the count is placed into the label;
            // zero or less selects the plain entry.
            historyLabel = historyCount > 0
                ? string.Format(L("Main.Tray.HistoryWithCount"), historyCount)
                : L("Main.Tray.History");
        }
        catch (FormatException)
        {
            // A translation with a malformed format string throws FormatException, so fixed
            // English text is used instead.
            historyLabel = historyCount > 0 ? $"History ({historyCount})…" : "History…";
        }
        m.Items.Add(MakeItem(historyLabel, null, "IconHistory",
                             () => _shell.OpenHistory()));
        m.Items.Add(MakeItem(L("Main.Tray.Settings"),            null, "IconSettings",  () => _shell.OpenSettings()));
        m.Items.Add(new NativeMenuItemSeparator());
        m.Items.Add(MakeItem(L("Main.Tray.Quit"),                null, "IconX",          () => _shell.Quit()));

        return m;
    }

    private static string L(string key) => LocalizationService.Get(key);

    private static NativeMenuItem MakeItem(string label, string? hotkey, string? iconKey, System.Action onClick)
    {
        Bitmap? iconBitmap = iconKey is null ? null : TryGetIcon(iconKey);

        // For example, "Region" with "Ctrl+Shift+1" becomes "Region  —  Ctrl+Shift+1".
        var item = new NativeMenuItem(hotkey is null ? label : label + "  —  " + hotkey);
        if (iconBitmap is not null)
        {
            // If the backend rejects the bitmap, the item simply stays text only.
            try { item.Icon = iconBitmap; } catch { }
        }

        item.Click += (_, _) => onClick();
        return item;
    }

    /// <summary>
    /// Keyed by resource key; a null value records a key that gave no bitmap.
    /// </summary>
    private static readonly Dictionary<string, Bitmap?> _iconCache = new();
    // Set to false after the first render exception so we don't keep
    // re-trying a known-bad renderer. After the first failure we permanently
    // fall back to text-only menu items.
    private static bool _bitmapsWorked = true;

    private static int TryGetHistoryCount()
    {
        // Any error reads as zero, which shows the plain History label without a count.
        try { return HistoryStore.Instance.Count(); }
        catch { return 0; }
    }
}
