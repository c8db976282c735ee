using System.Text.Json;
using Avalonia;

namespace RefDrop.Services;

/// <summary>
/// UI strings for "en" and "ko", kept in Assets/Lang/*.json. The active table is also copied into
/// Application resources, so views that use {DynamicResource Some.Key} follow a language switch.
/// </summary>
public static class LocalizationService
{
    private static readonly string[] Supported = { "en", "ko" };
    private static Dictionary<string, string> _strings = LoadTable("en");
    private static string? _applied;

    public static event Action? LanguageChanged;

    /// <summary>The string for <paramref name="key"/>, or the key itself when there is none.</summary>
    public static string Get(string key) => _strings.TryGetValue(key, out var s) ? s : key;

    /// <summary>
    /// Switches the active language; an unknown code means English. Applying the language already
    /// in use does nothing, since AppShell calls this on every settings change.
    /// </summary>
    public static void ApplyLanguage(string lang)
    {
        var code = Supported.Contains(lang) ? lang : "en";
        if (code == _applied) return;
        _strings = LoadTable(code);
        _applied = code;
        if (Application.Current is { } app)
        {
            foreach (var (key, value) in _strings)
                app.Resources[key] = value;
        }
        LanguageChanged?.Invoke();
    }

    private static Dictionary<string, string> LoadTable(string code)
    {
        using var stream = typeof(LocalizationService).Assembly
            .GetManifestResourceStream($"RefDrop.Assets.Lang.{code}.json")!;
        return JsonSerializer.Deserialize<Dictionary<string, string>>(stream)!;
    }
}
