using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using RefDrop.Services;

namespace RefDrop.Tests;

public class LocalizationTests
{
    [Fact]
    public void A_key_without_a_string_comes_back_as_itself()
        => Assert.Equal("No.Such.Key", LocalizationService.Get("No.Such.Key"));

    [AvaloniaFact]
    public void Switching_language_updates_strings_and_resources_and_raises_the_event_once()
    {
        var raised = 0;
        void OnChanged() => raised++;
        LocalizationService.LanguageChanged += OnChanged;
        try
        {
            LocalizationService.ApplyLanguage("ko");
            // Applying the language already in force raises no second LanguageChanged.
            LocalizationService.ApplyLanguage("ko");
            Assert.Equal(1, raised);
            Assert.Equal("설정", LocalizationService.Get("Main.Header.Settings"));
            // Both Get and the application resources must carry the new string.
            Assert.Equal("설정", Application.Current!.FindResource("Main.Header.Settings"));

            // An unknown language falls back to English.
            LocalizationService.ApplyLanguage("xx");
            Assert.Equal(2, raised);
            // Resources fall back to English too, not only Get.
            Assert.Equal("Settings", Application.Current!.FindResource("Main.Header.Settings"));
        }
        finally
        {
            LocalizationService.LanguageChanged -= OnChanged;
            // Puts English back for the tests that share this App after this one.
            LocalizationService.ApplyLanguage("en");
        }
    }

    [Fact]
    public void Both_tables_hold_the_same_keys_and_placeholders()
    {
        static Dictionary<string, string> Table(string code) => System.Text.Json.JsonSerializer.Deserialize<Dictionary<string, string>>(
            typeof(LocalizationService).Assembly.GetManifestResourceStream($"RefDrop.Assets.Lang.{code}.json")!)!;
        var en = Table("en");
        var ko = Table("ko");
        Assert.Equal(en.Keys.Order(), ko.Keys.Order());
        // Placeholders are single-digit {0} to {9}; sorting lets a translation use them in another
        // order.
        static string Holes(string s) => string.Join(",", System.Text.RegularExpressions.Regex.Matches(s, @"\{\d\}").Select(m => m.Value).Order());
        Assert.All(en, kv => Assert.Equal(Holes(kv.Value), Holes(ko[kv.Key])));
    }
}
