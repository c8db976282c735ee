/*
 * Lists history entries through a HistoryViewModel and turns card, star and delete clicks into
 * HistoryStore changes, each followed by a view-model reload. Card buttons carry the entry id in
 * their Tag, and handlers look that id up in ViewModel.Rows before acting, so a stale id ends the
 * handler quietly. Delete and clear-all wait on a modal confirmation dialog built in code. The
 * view model is reloaded each time the window opens and detached when it closes, and keyboard
 * shortcuts focus or clear the search box.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Input;
using RefDrop.Services;
using RefDrop.ViewModels;

namespace RefDrop.Views;

public partial class HistoryWindow : Window
{
    public HistoryViewModel ViewModel { get; }

    public HistoryWindow()
    {
        ViewModel = new HistoryViewModel();
        // DataContext is set before InitializeComponent, so the bindings created there find the
        // view model from the start.
        DataContext = ViewModel;
        InitializeComponent();

        // Reload runs on Opened, not in the constructor, and Detach on Closed pairs with it across
        // the window's lifetime.
        Opened += (_, _) => ViewModel.Reload();
        Closed += (_, _) => ViewModel.Detach();

        KeyDown += OnKeyDown;
    }

    private void OnKeyDown(object? sender, Avalonia.Input.KeyEventArgs e)
    {
        // Ctrl + K → focus search.
        if (e.Key == Key.K && (e.KeyModifiers & KeyModifiers.Control) != 0)
        {
            // FindControl yields null when no control named SearchBox exists, so the shortcut then
            // does nothing but is still marked handled.
            this.FindControl<TextBox>("SearchBox")?.Focus();
            e.Handled = true;
            return;
        }
        // Escape → clear search.
        if (e.Key == Key.Escape && !string.IsNullOrEmpty(ViewModel.Search))
        {
            ViewModel.Search = string.Empty;
            // Escape is only marked handled when there was text to clear, so with an empty search
            // it passes on to other handlers.
            e.Handled = true;
        }
    }

    /// <summary>
    /// Returns null when the sender isn't a Control or its Tag isn't a string, and every caller
    /// returns early on null.
    /// </summary>
    private static string? IdFromTag(object? sender)
        => (sender as Control)?.Tag as string;

    private void OnCardDoubleTapped(object? sender, TappedEventArgs e)
    {
        // A double-tap finds its row through the card's DataContext, not through a Tag id.
        if (sender is not Control c) return;
        if (c.DataContext is HistoryRowViewModel row)
            row.OpenInViewer();
    }

    private void OnStarClick(object? sender, RoutedEventArgs e)
    {
        var id = IdFromTag(sender);
        if (id is null) return;
        var row = ViewModel.Rows.FirstOrDefault(r => r.Id == id);
        if (row is null) return;
        // The store is updated before the row's flag. In the "starred" filter an unstarred row no
        // longer matches, so the list is reloaded to drop it, and unstarring a card in that view
        // removes it.
        var newStarred = !row.Starred;
        HistoryStore.Instance.SetStarred(id, newStarred);
        row.Starred = newStarred;
        if (ViewModel.Filter == "starred") ViewModel.Reload();
    }

    private void OnEditClick(object? sender, RoutedEventArgs e)
    {
        var id = IdFromTag(sender);
        if (id is null) return;
        var row = ViewModel.Rows.FirstOrDefault(r => r.Id == id);
        row?.OpenInViewer();
    }

    private async void OnPureRefClick(object? sender, RoutedEventArgs e)
    {
        var id = IdFromTag(sender);
        if (id is null) return;
        var row = ViewModel.Rows.FirstOrDefault(r => r.Id == id);
        if (row is null) return;
        try
        {
            // The file is read before the platform check, so a missing file reaches the catch on
            // every OS, while off Windows a successful read leads to nothing else.
            var bytes = File.ReadAllBytes(row.PngPath);
            if (OperatingSystem.IsWindows())
            {
                // Task.Run keeps the paste attempt off the UI thread. A false result falls back to
                // the clipboard with a warning toast instead of a success toast.
                var ok = await Task.Run(() => OutputService.TryPasteToPureRef(bytes));
                if (!ok)
                {
                    OutputService.CopyToClipboard(bytes);
                    Toaster.Warning("PureRef not running", "Copied to clipboard instead");
                    return;
                }
                // The toast shows the entry's size, e.g. 1920×1080.
                Toaster.Success("Sent to PureRef", $"{row.Entry.Width}×{row.Entry.Height}");
            }
        }
        catch (Exception ex)
        {
            // Because the handler is async void, any exception from the read or the send must end
            // here, and it is shown as an error toast.
            Toaster.Error("Send failed", ex.Message);
        }
    }

    private async void OnDeleteClick(object? sender, RoutedEventArgs e)
    {
        var id = IdFromTag(sender);
        if (id is null) return;
        // The list is rebuilt by Reload after deletion rather than by removing the row locally.
        var ok = await ConfirmAsync(
            LocalizationService.Get("History.Confirm.Delete.Title"),
            LocalizationService.Get("History.Confirm.Delete.Body"));
        if (!ok) return;
        HistoryStore.Instance.Delete(id);
        ViewModel.Reload();
    }

    private async void OnClearAllClick(object? sender, RoutedEventArgs e)
    {
        // With nothing to clear, the dialog isn't shown at all.
        if (ViewModel.IsEmpty) return;
        var ok = await ConfirmAsync(
            LocalizationService.Get("History.Confirm.ClearAll.Title"),
            LocalizationService.Get("History.Confirm.ClearAll.Body"));
        if (!ok) return;
        HistoryStore.Instance.Clear();
        ViewModel.Reload();
    }

    private async Task<bool> ConfirmAsync(string title, string message)
    {
        // result stays false if the dialog is closed without either button, so closing it counts
        // as cancel.
        var result = false;
        // The dialog takes this window's Background, Foreground and FontFamily so it matches its
        // owner.
        var dlg = new Window
        {
            Title = title,
            Width = 380,
            Height = 160,
            CanResize = false,
            ShowInTaskbar = false,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            Background = Background,
            Foreground = Foreground,
            FontFamily = FontFamily
        };
        var iconEllipse = new Avalonia.Controls.Shapes.Path
        {
            Data = (Avalonia.Media.Geometry?)Avalonia.Application.Current?.Resources["IconAlertCircle"],
            Stroke = (Avalonia.Media.IBrush?)Avalonia.Application.Current?.Resources["StatusRed"],
            StrokeThickness = 1.6,
            StrokeLineCap = Avalonia.Media.PenLineCap.Round,
            StrokeJoin = Avalonia.Media.PenLineJoin.Round,
            Width = 18, Height = 18,
            Stretch = Avalonia.Media.Stretch.Uniform,
            VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center
        };
        var titleRow = new StackPanel
        {
            Orientation = Avalonia.Layout.Orientation.Horizontal,
            Spacing = 8,
            Margin = new Avalonia.Thickness(0, 0, 0, 6),
            Children =
            {
                iconEllipse,
                new TextBlock { Text = title, FontWeight = Avalonia.Media.FontWeight.SemiBold, FontSize = 14, VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center }
            }
        };
        var text = new TextBlock { Text = message, FontSize = 12, Foreground = (Avalonia.Media.IBrush?)Avalonia.Application.Current?.Resources["TextSecondary"], TextWrapping = Avalonia.Media.TextWrapping.Wrap };
        var btnCancel = new Button { Content = LocalizationService.Get("History.Confirm.Cancel"), Padding = new Avalonia.Thickness(12, 5) };
        var btnDelete = new Button
        {
            Content = LocalizationService.Get("History.Confirm.Delete"),
            Padding = new Avalonia.Thickness(12, 5),
            Background = (Avalonia.Media.IBrush?)Avalonia.Application.Current?.Resources["StatusRed"],
            Foreground = Avalonia.Media.Brushes.White
        };
        btnCancel.Click += (_, _) => { result = false; dlg.Close(); };
        btnDelete.Click += (_, _) => { result = true; dlg.Close(); };
        var btnRow = new StackPanel
        {
            Orientation = Avalonia.Layout.Orientation.Horizontal,
            HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Right,
            Spacing = 8,
            Children = { btnCancel, btnDelete }
        };
        var root = new DockPanel { Margin = new Avalonia.Thickness(16) };
        // btnRow is docked to the bottom before the stack is added, so the last child, the stack,
        // fills the remaining space.
        DockPanel.SetDock(btnRow, Dock.Bottom);
        root.Children.Add(btnRow);
        var stack = new StackPanel { Spacing = 4 };
        stack.Children.Add(titleRow);
        stack.Children.Add(text);
        root.Children.Add(stack);
        dlg.Content = root;
        // ShowDialog awaits until the dialog closes, which is when the button handlers have set
        // result.
        await dlg.ShowDialog(this);
        return result;
    }
}
