using System.Text.Json;
using RefDrop.Models;

namespace RefDrop.Services;

/// <summary>
/// Owns the persisted <see cref="Settings"/> snapshot in
/// &lt;ApplicationData&gt;/RefDrop/settings.json. Every Update replaces the whole record, raises
/// Changed and writes the file.
/// </summary>
public sealed class SettingsService
{
    private static readonly JsonSerializerOptions Json = new()
    {
        WriteIndented = true,
        PropertyNameCaseInsensitive = true,
        // Keeps "Ctrl+Shift+S" and non-ASCII folder names readable in the file.
        Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
    };

    private readonly string _path;
    private readonly object _writeLock = new();

    public Settings Current { get; private set; }

    public event Action<Settings>? Changed;

    public SettingsService()
    {
        _path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData, Environment.SpecialFolderOption.Create), "RefDrop", "settings.json");
        Current = Load(_path);
    }

    public void Update(Settings next)
    {
        Current = next;
        Changed?.Invoke(next);
        Write(next);
    }

    /// <summary>Writes the current snapshot now; called on quit.</summary>
    public void Flush() => Write(Current);

    private static Settings Load(string path)
    {
        try
        {
            if (!File.Exists(path)) return new Settings();
            var loaded = JsonSerializer.Deserialize<Settings>(File.ReadAllText(path), Json);
            if (loaded is null) return new Settings();
            // A section written as null, or a file from a build without it, gets its own defaults
            // rather than a null the rest of the app would trip over.
            return loaded with
            {
                General  = loaded.General  ?? new GeneralSettings(),
                Capture  = loaded.Capture  ?? new CaptureSettings(),
                Save     = loaded.Save     ?? new SaveSettings(),
                Hotkeys  = loaded.Hotkeys  ?? new HotkeySettings(),
                Outputs  = loaded.Outputs  ?? new OutputSettings(),
                Editor   = loaded.Editor   ?? new EditorSettings(),
                Advanced = loaded.Advanced ?? new AdvancedSettings(),
            };
        }
        catch (Exception ex)
        {
            // A broken file must never stop the app from starting; it is overwritten on the next
            // change.
            AppLog.Warn("settings unreadable, using defaults", ex.Message);
            return new Settings();
        }
    }

    private void Write(Settings s)
    {
        try
        {
            lock (_writeLock)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
                // Written beside the target and moved over it, so a crash mid-write never leaves a
                // half file behind.
                var tmp = _path + ".tmp";
                File.WriteAllText(tmp, JsonSerializer.Serialize(s, Json));
                File.Move(tmp, _path, overwrite: true);
            }
        }
        catch (Exception ex) { AppLog.Warn("settings write failed", ex.Message); }
    }
}
