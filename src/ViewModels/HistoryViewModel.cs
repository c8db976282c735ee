using System.Collections.ObjectModel;
using Avalonia.Media.Imaging;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using RefDrop.Services;

namespace RefDrop.ViewModels;

/// <summary>
/// The History window: every stored capture, narrowed by the search text and one filter chip
/// ("all", "starred" or a source type).
/// </summary>
public sealed partial class HistoryViewModel : ViewModelBase
{
    private List<CaptureEntry> _all = new();

    public ObservableCollection<HistoryRowViewModel> Rows { get; } = new();
    public ObservableCollection<FilterChipViewModel> Chips { get; } = new();

    [ObservableProperty] private string _search = string.Empty;
    [ObservableProperty] private string _filter = "all";
    [ObservableProperty] private int _visibleCount;
    /// <summary>Nothing is stored at all.</summary>
    [ObservableProperty] private bool _isEmpty = true;
    /// <summary>Something is stored, but the search and filter hide all of it.</summary>
    [ObservableProperty] private bool _hasNoMatches;
    [ObservableProperty] private string _countText = string.Empty;

    public IRelayCommand ClearFilters { get; }

    public HistoryViewModel()
    {
        ClearFilters = new RelayCommand(() =>
        {
            Search = string.Empty;
            Filter = "all";
        });
        LocalizationService.LanguageChanged += OnLanguageChanged;
    }

    /// <summary>Reads the store again and rebuilds chips and rows.</summary>
    public void Reload()
    {
        _all = HistoryStore.Instance.List();
        BuildChips();
        // A source type whose last entry is gone takes its chip with it; fall back to all.
        if (!Chips.Any(c => c.Id == Filter)) Filter = "all";
        Apply();
    }

    /// <summary>Stops listening for language changes; called when the window closes.</summary>
    public void Detach() => LocalizationService.LanguageChanged -= OnLanguageChanged;

    private void OnLanguageChanged()
    {
        BuildChips();
        Apply();
    }

    partial void OnSearchChanged(string value) => Apply();

    partial void OnFilterChanged(string value)
    {
        foreach (var chip in Chips) chip.IsActive = chip.Id == value;
        Apply();
    }

    private void BuildChips()
    {
        Chips.Clear();
        Chips.Add(new FilterChipViewModel(this, "all", LocalizationService.Get("History.Filter.All")));
        Chips.Add(new FilterChipViewModel(this, "starred", LocalizationService.Get("History.Filter.Starred")));
        foreach (var type in _all.Select(e => e.SourceType).Distinct().Order())
            Chips.Add(new FilterChipViewModel(this, type, SourceLabel(type)));
        foreach (var chip in Chips) chip.IsActive = chip.Id == Filter;
    }

    private void Apply()
    {
        var q = Search.Trim();
        var rows = _all.Where(e => Filter switch
            {
                "all" => true,
                "starred" => e.Starred,
                _ => e.SourceType == Filter,
            })
            .Select(e => new HistoryRowViewModel(e))
            .Where(r => q.Length == 0 || r.SearchText.Contains(q, StringComparison.OrdinalIgnoreCase))
            .ToList();

        Rows.Clear();
        foreach (var r in rows) Rows.Add(r);
        VisibleCount = rows.Count;
        IsEmpty = _all.Count == 0;
        HasNoMatches = !IsEmpty && rows.Count == 0;
        CountText = string.Format(LocalizationService.Get("History.Status.Count"), rows.Count, _all.Count);
    }

    /// <summary>The localized name of a source type; the type itself when none exists.</summary>
    internal static string SourceLabel(string type)
    {
        var key = "History.Source." + type;
        var label = LocalizationService.Get(key);
        return label == key ? type : label;
    }
}

/// <summary>One card in the History window.</summary>
public sealed partial class HistoryRowViewModel : ViewModelBase
{
    private Bitmap? _thumb;
    private bool _thumbLoaded;

    public CaptureEntry Entry { get; }
    public string Id => Entry.Id;
    public string PngPath => Entry.PngPath;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(StarGlyph))]
    private bool _starred;

    public HistoryRowViewModel(CaptureEntry entry)
    {
        Entry = entry;
        _starred = entry.Starred;
    }

    partial void OnStarredChanged(bool value) => Entry.Starred = value;

    public string StarGlyph => Starred ? "★" : "☆";

    /// <summary>A small decode of the saved file, made the first time the card is drawn; null when the file is gone.</summary>
    public Bitmap? ThumbBitmap
    {
        get
        {
            if (_thumbLoaded) return _thumb;
            _thumbLoaded = true;
            try
            {
                using var fs = File.OpenRead(PngPath);
                _thumb = Bitmap.DecodeToWidth(fs, 464);
            }
            catch (Exception ex) { AppLog.Warn("history thumbnail failed", ex.Message); }
            return _thumb;
        }
    }

    public string DisplayTitle => Path.GetFileNameWithoutExtension(PngPath);
    public string Meta => $"{Entry.Width}×{Entry.Height}";
    public string FullTitle => PngPath;
    public string CapturedLabel =>
        $"{HistoryViewModel.SourceLabel(Entry.SourceType)} · {Entry.CapturedAt:yyyy-MM-dd HH:mm}";

    /// <summary>What the search box matches against: name, path, source and the browser origin.</summary>
    internal string SearchText => $"{PngPath}\n{Entry.SourceType}\n{HistoryViewModel.SourceLabel(Entry.SourceType)}\n{Entry.SourceMeta}";

    /// <summary>Opens the saved image in the built-in editor.</summary>
    public void OpenInViewer()
    {
        try { EditorLauncher.Open(File.ReadAllBytes(PngPath)); }
        catch (Exception ex) { Toaster.Error(LocalizationService.Get("History.Toast.OpenFailed.Title"), ex.Message); }
    }
}

/// <summary>A filter chip above the cards.</summary>
public sealed partial class FilterChipViewModel : ViewModelBase
{
    public string Id { get; }
    public string Label { get; }
    [ObservableProperty] private bool _isActive;
    public IRelayCommand Select { get; }

    public FilterChipViewModel(HistoryViewModel owner, string id, string label)
    {
        Id = id;
        Label = label;
        Select = new RelayCommand(() => owner.Filter = id);
    }
}
