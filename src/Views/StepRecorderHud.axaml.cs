using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Threading;

namespace RefDrop.Views;

/// <summary>
/// Always-on-top floating hint shown while Step Recorder is recording.
/// Anchored at primary screen's bottom-right with 24px margin. Updates step count
/// via <see cref="SetStep"/>; surfaces user-driven Done via <see cref="DoneClicked"/>.
/// ShowInTaskbar = false so it doesn't appear in the taskbar / Alt+Tab.
/// </summary>
public partial class StepRecorderHud : Window
{
    private TextBlock _stepText = null!;
    private int _step;

    public event Action? DoneClicked;

    public StepRecorderHud()
    {
        InitializeComponent();
        _stepText = this.FindControl<TextBlock>("StepText")!;
        // Start at step 0 so the label is filled before the first SetStep call.
        _stepText.Text = string.Format(RefDrop.Services.LocalizationService.Get("StepRecorder.StepLabel"), 0);

        // Re-render the step label when the user switches language. The format
        // is applied at SetStep call time so calling it again picks up the
        // freshly-loaded localized template.
        Action onLang = () => SetStep(_step);
        RefDrop.Services.LocalizationService.LanguageChanged += onLang;
        // Detach on close, otherwise the static event keeps the hud reachable and SetStep keeps
        // touching a closed window.
        Closed += (_, _) => RefDrop.Services.LocalizationService.LanguageChanged -= onLang;

        // Wait until the window has a measured size to anchor correctly; use Opened.
        Opened += (_, _) => AnchorBottomRight();
    }

    /// <summary>Updates the step counter text. Safe to call from any thread.</summary>
    public void SetStep(int n)
    {
        _step = n;
        // The label is built on the calling thread; only the Text assignment is marshalled to the
        // UI thread.
        var label = string.Format(RefDrop.Services.LocalizationService.Get("StepRecorder.StepLabel"), n);
        if (Dispatcher.UIThread.CheckAccess())
            _stepText.Text = label;
        else
            Dispatcher.UIThread.Post(() => _stepText.Text = label);
    }

    private void AnchorBottomRight()
    {
        var scr = Screens?.Primary;
        if (scr is null) return;
        var work = scr.WorkingArea; // pixels
        var scaling = scr.Scaling;
        // Bounds.Width/Height are in DIPs; convert them to pixels.
        var wPx = (int)Math.Round(Bounds.Width  * scaling);
        var hPx = (int)Math.Round(Bounds.Height * scaling);
        // The size can still be zero right after Opened, so retry at Background priority until
        // layout has produced one.
        if (wPx <= 0 || hPx <= 0)
        {
            // Re-anchor later when the size is finally known.
            Avalonia.Threading.Dispatcher.UIThread.Post(AnchorBottomRight,
                Avalonia.Threading.DispatcherPriority.Background);
            return;
        }
        // The 24 DIP margin is scaled to pixels; at 1.5 scaling it becomes 36 pixels, and a 200x40
        // DIP hud on a 1920x1040 work area at the origin lands at (1584, 944).
        int margin = (int)Math.Round(24 * scaling);
        int x = work.X + work.Width  - wPx - margin;
        int y = work.Y + work.Height - hPx - margin;
        Position = new PixelPoint(x, y);
    }

    private void OnDoneClick(object? sender, RoutedEventArgs e)
    {
        DoneClicked?.Invoke();
    }
}
