using System;
using Avalonia;
using Avalonia.Animation;
using Avalonia.Animation.Easings;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Styling;
using Avalonia.Threading;

namespace RefDrop.Views;

/// <summary>
/// Lightweight toast window that fades in/out. Used for one-shot
/// state-change feedback. Doesn't take focus
/// and doesn't appear in the taskbar - it lives just above the bottom-right work
/// area and disappears after the given duration.
/// </summary>
public partial class ToastWindow : Window
{
    private readonly Border _card;
    private readonly TextBlock _title;
    private readonly TextBlock _detail;
    private readonly Ellipse _dot;
    private DispatcherTimer? _autoClose;

    public ToastWindow()
    {
        AvaloniaXamlLoader.Load(this);
        _card   = this.FindControl<Border>("Card")!;
        _title  = this.FindControl<TextBlock>("Title")!;
        _detail = this.FindControl<TextBlock>("Detail")!;
        _dot    = this.FindControl<Ellipse>("Dot")!;
    }

    public void Show(string title, string detail, ToastKind kind, TimeSpan duration)
    {
        _title.Text  = title;
        // A null or empty detail hides the line, so SizeToContent gives it no height.
        if (string.IsNullOrEmpty(detail))
        {
            _detail.IsVisible = false;
        }
        else
        {
            _detail.Text = detail;
            _detail.IsVisible = true;
        }

        _dot.Fill = kind switch
        {
            ToastKind.Success => new SolidColorBrush(Color.FromRgb(0x4A, 0xDE, 0x80)),
            ToastKind.Warning => new SolidColorBrush(Color.FromRgb(0xFA, 0xCC, 0x15)),
            ToastKind.Error   => new SolidColorBrush(Color.FromRgb(0xEF, 0x44, 0x44)),
            _                 => new SolidColorBrush(Color.FromRgb(0x5B, 0x8D, 0xEF)),
        };

        // Show first, then place the window. The card starts at opacity 0 in XAML, so nothing is
        // visible at the default spot before it moves.
        Show();

        // Position bottom-right of the primary screen, ~16 px gutter. We measure
        // after layout so the card's actual size is used.
        var screen = Screens?.Primary;
        if (screen is not null)
        {
            var work = screen.WorkingArea;
            // Defer one frame so the card has its real bounds.
            Dispatcher.UIThread.Post(() =>
            {
                // Bounds are in device-independent units while the work area is in pixels, so the
                // size is scaled by the screen's scaling; rounding up keeps a 239.4-wide card from
                // sitting one pixel past the 16 px gutter.
                int w = (int)Math.Ceiling(_card.Bounds.Width * screen.Scaling);
                int h = (int)Math.Ceiling(_card.Bounds.Height * screen.Scaling);
                // If layout has not produced a size yet, use a 280x56 guess so the window still
                // lands near the corner.
                if (w <= 0 || h <= 0) { w = 280; h = 56; }
                // With a work area ending at 1920x1040 and a 280x56 card, the window goes to
                // (1624, 968). That leaves 16 px to the right and bottom edges.
                Position = new PixelPoint(work.Right - w - 16, work.Bottom - h - 16);
                FadeTo(1.0);
            }, DispatcherPriority.Loaded);
        }
        else
        {
            FadeTo(1.0);
        }

        _autoClose = new DispatcherTimer(duration, DispatcherPriority.Background, (_, _) =>
        {
            // Stop and clear the timer so the fade-out runs once per Show.
            _autoClose?.Stop(); _autoClose = null;
            FadeOutAndClose();
        });
    }

    private void FadeTo(double target)
    {
        // Both fades start from the card's current opacity, so interrupting one does not make the
        // card jump.
        var anim = new Animation
        {
            Duration = TimeSpan.FromMilliseconds(160),
            Easing = new CubicEaseOut(),
            FillMode = FillMode.Forward,
            Children =
            {
                new KeyFrame { Cue = new Cue(0.0), Setters = { new Setter(Visual.OpacityProperty, _card.Opacity) } },
                new KeyFrame { Cue = new Cue(1.0), Setters = { new Setter(Visual.OpacityProperty, target) } },
            }
        };
        _ = anim.RunAsync(_card);
    }

    public void FadeOutAndClose()
    {
        var anim = new Animation
        {
            Duration = TimeSpan.FromMilliseconds(180),
            Easing = new CubicEaseIn(),
            FillMode = FillMode.Forward,
            Children =
            {
                new KeyFrame { Cue = new Cue(0.0), Setters = { new Setter(Visual.OpacityProperty, _card.Opacity) } },
                new KeyFrame { Cue = new Cue(1.0), Setters = { new Setter(Visual.OpacityProperty, 0.0) } },
            }
        };
        // The continuation may run off the UI thread, so Close is posted back to the dispatcher.
        _ = anim.RunAsync(_card).ContinueWith(_ =>
            Dispatcher.UIThread.Post(Close));
    }
}
