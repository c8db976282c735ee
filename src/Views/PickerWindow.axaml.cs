/*
 * Shows a searchable list of visible windows and reports the user's choice. When the window opens
 * it loads the list from WindowEnumService, focuses the search box and selects the first row. Each
 * change to the search text rebuilds the filtered collection that the list displays. Up and Down
 * in the search box move the selection, Enter or a double-click raises Picked and closes the
 * window, and Escape closes it without picking.
 */
using System.Collections.ObjectModel;
using Avalonia.Controls;
using Avalonia.Input;
using RefDrop.Services;

namespace RefDrop.Views;

[System.Runtime.Versioning.SupportedOSPlatform("windows6.1")]
public partial class PickerWindow : Window
{
    public sealed record Row(WindowInfo Source)
    {
        public string Title => Source.Title;
        /// <summary>
        /// Formats the bounds as width×height, so a width of 800 and a height of 600 becomes
        /// "800×600".
        /// </summary>
        public string DimsText => $"{Source.Bounds.Width}×{Source.Bounds.Height}";
    }

    /// <summary>
    /// This is the list's ItemsSource, so clearing and refilling it updates the list in place,
    /// while _allRows keeps the unfiltered snapshot.
    /// </summary>
    private readonly ObservableCollection<Row> _filtered = new();
    private List<Row> _allRows = new();
    private TextBox _searchBox = null!;
    private ListBox _list = null!;
    private TextBlock _countText = null!;

    // Fired when the user selects a window.
    public event Action<WindowInfo>? Picked;

    public PickerWindow()
    {
        InitializeComponent();
        // Controls are looked up by their XAML names after InitializeComponent, and the
        // null-forgiving operator assumes those names exist.
        _searchBox = this.FindControl<TextBox>("SearchBox")!;
        _list = this.FindControl<ListBox>("WindowList")!;
        _countText = this.FindControl<TextBlock>("CountText")!;
        _list.ItemsSource = _filtered;

        Opened += (_, _) =>
        {
            ReloadWindows();
            _searchBox.Focus();
            if (_filtered.Count > 0) _list.SelectedIndex = 0;
        };

        _searchBox.TextChanged += (_, _) => ApplyFilter();
        _searchBox.KeyDown += OnSearchKey;

        // Single click highlights; double-click confirms.
        _list.DoubleTapped += (_, _) => Pick();

        KeyDown += OnGlobalKey;
    }

    private void ReloadWindows()
    {
        _allRows = WindowEnumService.ListVisible().Select(w => new Row(w)).ToList();
        ApplyFilter();
    }

    private void ApplyFilter()
    {
        _filtered.Clear();
        // Null text becomes empty, so an empty or whitespace-only query shows every row.
        var q = _searchBox.Text?.Trim() ?? "";
        IEnumerable<Row> src = _allRows;
        if (q.Length > 0)
            src = _allRows.Where(r => r.Title.Contains(q, StringComparison.OrdinalIgnoreCase));
        foreach (var r in src) _filtered.Add(r);
        _countText.Text = $"{_filtered.Count} / {_allRows.Count}";
        // The first row is selected only when nothing is selected, for example after the previous
        // selection was filtered out.
        if (_filtered.Count > 0 && _list.SelectedIndex < 0) _list.SelectedIndex = 0;
    }

    private void OnSearchKey(object? sender, KeyEventArgs e)
    {
        switch (e.Key)
        {
            case Key.Up:
                MoveSelection(-1); e.Handled = true; break;
            case Key.Down:
                MoveSelection(1); e.Handled = true; break;
            case Key.Enter:
                Pick(); e.Handled = true; break;
        }
    }

    private void OnGlobalKey(object? sender, KeyEventArgs e)
    {
        if (e.Key == Key.Escape) Close();
    }

    private void MoveSelection(int delta)
    {
        if (_filtered.Count == 0) return;
        var next = _list.SelectedIndex + delta;
        // The index is clamped rather than wrapped, so Up on row 0 stays on row 0.
        if (next < 0) next = 0;
        if (next >= _filtered.Count) next = _filtered.Count - 1;
        _list.SelectedIndex = next;
        _list.ScrollIntoView(_filtered[next]);
    }

    private void OnPick(object? sender, Avalonia.Interactivity.RoutedEventArgs e) => Pick();

    private void Pick()
    {
        // With no selected row nothing happens, so Enter on an empty list leaves the window open.
        if (_list.SelectedItem is Row row)
        {
            var info = row.Source;
            Picked?.Invoke(info);
            Close();
        }
    }
}
