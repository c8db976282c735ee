using System;
using System.IO;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Animation;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Platform.Storage;
using Avalonia.Styling;
using Avalonia.Threading;
using Avalonia.Media.Imaging;
using RefDrop.Services;

namespace RefDrop.Views;

/// <summary>
/// Floating capture card shown after a successful capture:
///   - thumbnail preview in the top; drag it OUT to drop the PNG on Discord
///     / Figma / anywhere else; release without dragging and it does nothing.
///   - chip row at the bottom with Pin / Edit / Copy / Send to PureRef.
///   - auto-dismisses after 5s if the user doesn't interact.
///
/// The window itself is transparent, borderless, topmost, and skips the
/// taskbar — it should feel like a notification, not an app window.
/// </summary>
public partial class CaptureFloaterWindow : Window
{
    // Visual tunables.
    private static readonly TimeSpan AutoCloseDuration = TimeSpan.FromSeconds(5);

    private Border _card = null!;
    private Image _thumb = null!;
    private Border _chipRow = null!;
    private Button _closeBtn = null!;
    private Button _pinBtn = null!;
    private Button _editBtn = null!;
    private Button _copyBtn = null!;
    private Button _pureRefBtn = null!;

    private byte[] _pngBytes = Array.Empty<byte>();
    private DispatcherTimer? _autoClose;
    private DateTime _autoCloseDeadline;
    private bool _isHovered;
    private string? _savedPath;

    // When the user starts a drag-out, we synthesise a temp PNG and package it
    // as a file-drop payload so external targets (Discord, Explorer, PureRef)
    // can receive it as an actual file. Cleaned up on Closed.
    private string? _tempDragPath;
    private Point? _pressOrigin;
    private bool _dragging;

    public CaptureFloaterWindow()
    {
        InitializeComponent();

        _card = this.FindControl<Border>("Card")!;
        _thumb = this.FindControl<Image>("Thumb")!;
        _chipRow = this.FindControl<Border>("ChipRow")!;
        _closeBtn = this.FindControl<Button>("CloseBtn")!;
        _pinBtn = this.FindControl<Button>("PinBtn")!;
        _editBtn = this.FindControl<Button>("EditBtn")!;
        _copyBtn = this.FindControl<Button>("CopyBtn")!;
        _pureRefBtn = this.FindControl<Button>("PureRefBtn")!;

        // Dismiss (the X is an explicit "don't want it"), so it closes with
        // the materialising fade-out rather than vanishing on the spot.
        _closeBtn.Click += (_, _) => FadeOutAndClose();
        _pinBtn.Click += (_, _) => OnPinClicked();
        _editBtn.Click += (_, _) => OnEditClicked();
        _copyBtn.Click += (_, _) => OnCopyClicked();
        _pureRefBtn.Click += (_, _) => OnPureRefClicked();

        // Hover pauses the auto-close timer so the user gets time to grab the
        // image with Photoshop / Discord before it disappears.
        PointerEntered += OnPointerEntered;
        PointerExited  += OnPointerExited;

        // Drag-out: PointerPressed on the thumbnail arms a drag; when the
        // pointer moves far enough we hand off to Avalonia's native file-drag
        // machinery with a DataObject pointing at a real PNG file.
        _thumb.PointerPressed += OnThumbPointerPressed;
        _thumb.PointerMoved   += OnThumbPointerMoved;
        _thumb.PointerReleased += OnThumbPointerReleased;

        Closed += (_, _) => CleanupTempFile();
    }

    /// <summary>
    /// Show the captured image and start the auto-close countdown.
    /// </summary>
    /// <param name="savedPath">Persisted output path (if the user enabled auto-save). Used as the canonical URI for drag-out so target apps can keep referencing the same file the user already has on disk.</param>
    public void ShowCapture(byte[] pngBytes, string? savedPath)
    {
        // A null input becomes an empty array so that the handlers below never receive null; an
        // empty or bad image simply fails to decode, the failure is logged and no thumbnail is
        // shown.
        _pngBytes = pngBytes ?? Array.Empty<byte>();
        _savedPath = savedPath;

        // Thumbnail. Avalonia's Bitmap reads PNG directly from a MemoryStream;
        // we wrap the existing byte[] so there's no file I/O on the hot path.
        try
        {
            using var ms = new MemoryStream(_pngBytes);
            _thumb.Source = new Bitmap(ms);
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[floater] decode failed: {ex.Message}");
        }

        // The window must be shown before its position is set, since layout only runs after Show;
        // the placement is posted at Loaded priority so it runs once measuring is done.
        Show();

        // Park it in the bottom-right of the primary screen, inset 16px from
        // the edges so it clears the taskbar in most setups.
        var screen = Screens?.Primary;
        if (screen is not null)
        {
            var work = screen.WorkingArea;
            // Position once the window has been measured.
            Dispatcher.UIThread.Post(() =>
            {
                // The card's measured size is scaled to pixels by the screen's scaling and rounded
                // up to whole pixels for the screen position; if layout hasn't produced a size yet,
                // 232x168 is used, which is the 216-wide card plus a margin.
                var w = (int)Math.Ceiling(_card.Bounds.Width * screen.Scaling);
                var h = (int)Math.Ceiling(_card.Bounds.Height * screen.Scaling);
                if (w <= 0 || h <= 0) { w = 232; h = 168; }
                // With a working area whose right edge is 1920 and bottom edge is 1040, and a
                // 232x168 card, the window is placed at (1672, 856).
                Position = new PixelPoint(work.Right - w - 16, work.Bottom - h - 16);
                FadeTo(1.0);
            }, DispatcherPriority.Loaded);
        }
        else
        {
            FadeTo(1.0);
        }

        StartOrResetAutoClose();
    }

    // =====================================================================
    // Auto-close machinery. Hover pauses, leave re-arms with the remaining
    // budget. Capturing a new screenshot while the floater is still open
    // resets the timer so it doesn't disappear under the user's cursor.
    // =====================================================================

    private void StartOrResetAutoClose()
    {
        // Stopping the old timer before replacing it matters because an orphaned timer would keep
        // ticking and could close the window on its own deadline check.
        _autoClose?.Stop();
        _autoCloseDeadline = DateTime.UtcNow + AutoCloseDuration;
        _autoClose = new DispatcherTimer(TimeSpan.FromMilliseconds(250),
                                         DispatcherPriority.Background,
                                         (_, _) =>
                                         {
                                             // While the pointer is over the window, every 250ms
                                             // tick pushes the deadline forward again, so the card
                                             // never closes under the cursor however long it is
                                             // hovered.
                                             if (_isHovered)
                                             {
                                                 // Reading the hover as activity means the user has time to
                                                 // actually grab the thumbnail. Park the deadline forward.
                                                 _autoCloseDeadline = DateTime.UtcNow + AutoCloseDuration;
                                                 return;
                                             }
                                             if (DateTime.UtcNow >= _autoCloseDeadline)
                                             {
                                                 // The timer is stopped and cleared before fading out
                                                 // so that later ticks during the 180ms fade cannot
                                                 // start a second close.
                                                 _autoClose?.Stop(); _autoClose = null;
                                                 FadeOutAndClose();
                                             }
                                         });
        _autoClose.Start();
    }

    private void OnPointerEntered(object? sender, PointerEventArgs e)
    {
        _isHovered = true;
        _chipRow.Opacity = 1;
    }

    private void OnPointerExited(object? sender, PointerEventArgs e)
    {
        _isHovered = false;
        _chipRow.Opacity = 0.78;
        // Even if they didn't interact, give a graceful window for the eye to land.
        _autoCloseDeadline = DateTime.UtcNow + AutoCloseDuration;
    }

    // =====================================================================
    // Chip action handlers.
    // =====================================================================

    private void OnPinClicked()
    {
        try
        {
            var pin = new PinWindow();
            // If ShowPinned throws, the floater stays open and an error toast is shown instead.
            pin.ShowPinned(_pngBytes);
            // We're done with this floater — the pin owns a copy of the PNG.
            FadeOutAndClose();
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[floater] pin failed: {ex.Message}");
            Toaster.Error(LocalizationService.Get("Toast.Floater.Pin.Failed"), ex.Message);
        }
    }

    private void OnEditClicked()
    {
        try
        {
            EditorLauncher.Open(_pngBytes);
            FadeOutAndClose();
        }
        catch (Exception ex)
        {
            Toaster.Error(LocalizationService.Get("Toast.Floater.Edit.Failed"), ex.Message);
        }
    }

    private void OnCopyClicked()
    {
        try
        {
            // Lazy-require the OS guard. We can't reach the main window's
            // CopyToClipboard helper from here without threading a reference
            // through, and the floater is a thin presentation shim.
            if (OperatingSystem.IsWindowsVersionAtLeast(6, 1))
            {
                OutputService.CopyToClipboard(_pngBytes);
                Toaster.Success(LocalizationService.Get("Toast.Capture.Copied.Title"), null);
            }
        }
        catch (Exception ex)
        {
            Toaster.Error(LocalizationService.Get("Toast.Floater.Copy.Failed"), ex.Message);
        }
    }

    private async void OnPureRefClicked()
    {
        try
        {
            // The PureRef hand-off only runs on Windows 7 or later; on any other platform the
            // click does nothing.
            if (!OperatingSystem.IsWindowsVersionAtLeast(6, 1)) { return; }
            // The paste is run on a worker thread so the UI stays responsive while it works; the
            // result is handled back on the UI thread once it resumes after the await.
            var ok = await Task.Run(() => OutputService.TryPasteToPureRef(_pngBytes));
            if (ok)
            {
                Toaster.Success(LocalizationService.Get("Toast.Capture.SentToPureRef.Title"), null);
                FadeOutAndClose();
            }
            else
            {
                // Fallback: leave the PNG on the clipboard so the user can
                // Ctrl+V into PureRef manually. Don't auto-dismiss — they
                // probably want to read the warning first.
                OutputService.CopyToClipboard(_pngBytes);
                Toaster.Warning(LocalizationService.Get("Toast.Capture.PureRefMissing.Title"), LocalizationService.Get("Toast.Capture.PureRefMissing.Body"));
            }
        }
        catch (Exception ex)
        {
            Toaster.Error(LocalizationService.Get("Toast.Floater.PureRef.Failed"), ex.Message);
        }
    }

    // =====================================================================
    // Drag-out from the thumbnail.
    //
    // The route is: arm on press, watch for movement, then hand off to
    // <see cref="DragDrop.DoDragDrop"/> with a <see cref="DataObject"/> that
    // carries a storage-item list (Files format) pointing at a real PNG file.
    //
    // Threshold is modest (4px) so a deliberate click doesn't accidentally
    // promote itself to a drag, but a real drag starts immediately.
    // =====================================================================

    private void OnThumbPointerPressed(object? sender, PointerPressedEventArgs e)
    {
        if (e.GetCurrentPoint(_thumb).Properties.IsLeftButtonPressed)
        {
            _pressOrigin = e.GetPosition(_thumb);
            _dragging    = false;
        }
    }

    private void OnThumbPointerMoved(object? sender, PointerEventArgs e)
    {
        // Once a drag has begun, or no left press was recorded on the thumbnail, moves are
        // ignored.
        if (_dragging || _pressOrigin is null) { return; }
        if (!e.GetCurrentPoint(_thumb).Properties.IsLeftButtonPressed)
        {
            // Button released outside the hot zone — abort, no drag.
            _pressOrigin = null;
            return;
        }

        var p = e.GetPosition(_thumb);
        var dx = p.X - _pressOrigin.Value.X;
        var dy = p.Y - _pressOrigin.Value.Y;
        // The check compares squared distances, so 16 means a 4px radius; a move of (3, 2) gives
        // 13 and stays a click, while (3, 3) gives 18 and starts the drag.
        if (dx * dx + dy * dy < 16)        // 4px radius before we trigger
        {
            return;
        }
        _dragging = true;
        // The task is discarded on purpose: it catches its own exceptions, and _dragging, set just
        // above, keeps further move events from starting a second drag while this one runs.
        _ = StartDragOutAsync(e);
    }

    private void OnThumbPointerReleased(object? sender, PointerReleasedEventArgs e)
    {
        _pressOrigin = null;
        _dragging    = false;
    }

    private async Task StartDragOutAsync(PointerEventArgs triggerEvent)
    {
        try
        {
            // Target apps want a real file. If the user enabled auto-save the
            // file is already there; otherwise we synthesise a short-lived temp
            // file and clean it up when the floater closes.
            var path = _savedPath;
            if (string.IsNullOrEmpty(path) || !File.Exists(path))
            {
                if (_tempDragPath is null || !File.Exists(_tempDragPath))
                {
                    _tempDragPath = Path.Combine(Path.GetTempPath(), $"refdrop-drag-{Guid.NewGuid():N}.png");
                    await File.WriteAllBytesAsync(_tempDragPath, _pngBytes);
                }
                path = _tempDragPath;
            }

            var data = new DataObject();
            // The drop payload has to be an IStorageItem, not a raw path; if the path cannot be
            // resolved, the throw sends control to the catch, which logs it, and the finally still
            // clears the drag state.
            var file = await StorageProvider.TryGetFileFromPathAsync(new Uri(path!)) ?? throw new InvalidOperationException("Could not resolve drag file");
            data.Set(DataFormats.Files, new IStorageItem[] { file });

            await DragDrop.DoDragDrop(triggerEvent, data, DragDropEffects.Copy);
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[floater] drag-out failed: {ex.Message}");
        }
        finally
        {
            // Clearing both fields here lets the next press arm a new drag after DoDragDrop
            // returns, whether the drop succeeded, was cancelled or threw.
            _dragging    = false;
            _pressOrigin = null;
        }
    }

    private void CleanupTempFile()
    {
        if (_tempDragPath is not null)
        {
            // A failure to delete is swallowed so that cleaning up the temp file can never stop
            // the window from closing.
            try { if (File.Exists(_tempDragPath)) { File.Delete(_tempDragPath); } }
            catch { /* locked or already gone — don't fail close */ }
            _tempDragPath = null;
        }
    }

    // =====================================================================
    // Animations.
    //
    // Uses Avalonia's managed Animation API rather than transitions on
    // the window's opacity property, because windows aren't theme-styled
    // visuals — they don't pick up `Transitions` declarations from XAML.
    // =====================================================================

    private void FadeTo(double target)
    {
        // Animate Opacity on the card (not the window) so the clip region
        // doesn't shimmer when Window.Opacity interacts with a transparent parent.
        var anim = new Animation
        {
            Duration     = TimeSpan.FromMilliseconds(180),
            Easing       = new Avalonia.Animation.Easings.CubicEaseOut(),
            FillMode     = FillMode.Forward,
            Children =
            {
                new KeyFrame { Cue = new Cue(0.0), Setters = { new Setter(Visual.OpacityProperty, _card.Opacity) } },
                new KeyFrame { Cue = new Cue(1.0), Setters = { new Setter(Visual.OpacityProperty, target) } },
            },
        };
        _ = anim.RunAsync(_card);
    }

    // Fades the card out, then closes the window once the animation finishes.
    public void FadeOutAndClose()
    {
        // The timer is stopped first so its tick cannot call this method again while the fade-out
        // is still running.
        _autoClose?.Stop();
        _autoClose = null;

        var anim = new Animation
        {
            Duration = TimeSpan.FromMilliseconds(180),
            Easing   = new Avalonia.Animation.Easings.CubicEaseIn(),
            FillMode = FillMode.Forward,
            Children =
            {
                new KeyFrame { Cue = new Cue(0.0), Setters = { new Setter(Visual.OpacityProperty, _card.Opacity) } },
                new KeyFrame { Cue = new Cue(1.0), Setters = { new Setter(Visual.OpacityProperty, 0.0) } },
            },
        };
        // RunAsync may finish on a thread other than the UI thread, so Close is posted back to the
        // dispatcher instead of being called directly.
        _ = anim.RunAsync(_card).ContinueWith(_ => Dispatcher.UIThread.Post(Close));
    }
}
