using RefDrop.Models;
using RefDrop.Services;

namespace RefDrop.Tests;

/// <summary>
/// Each test overwrites the shared settings file, which the base class restores afterwards.
/// </summary>
public class SettingsServiceTests : RestoresSettingsFile
{
    private static string SettingsFile => TestEnvironment.SettingsFile;

    [Fact]
    public void A_broken_file_starts_on_defaults()
    {
        File.WriteAllText(SettingsFile, "{ this is not json");
        var current = new SettingsService().Current;
        Assert.Equal(new GeneralSettings(), current.General);
        Assert.Equal(new SaveSettings(), current.Save);
        // The default port, not the test port written at start-up: a broken file is ignored as a
        // whole.
        Assert.Equal(39573, current.Advanced.ServerPort);
    }

    [Fact]
    public void Missing_and_null_sections_and_fields_get_their_own_defaults()
    {
        // "Save": null must be treated like a missing section.
        File.WriteAllText(SettingsFile, """{ "General": { "Language": "ko" }, "Save": null, "Advanced": { "ServerPort": 40001 } }""");
        var current = new SettingsService().Current;
        Assert.Equal("ko", current.General.Language);
        Assert.Equal("light", current.General.Theme);
        Assert.Equal(new SaveSettings(), current.Save);
        Assert.Equal(new EditorSettings(), current.Editor);
        Assert.Equal(HotkeySettings.Defaults().Keys, current.Hotkeys.Bindings.Keys);
        Assert.Equal(40001, current.Advanced.ServerPort);
    }

    [Fact]
    public void Update_raises_Changed_and_the_next_start_reads_it_back()
    {
        // Starting with no file means Update must create it.
        File.Delete(SettingsFile);
        var service = new SettingsService();
        Settings? seen = null;
        service.Changed += s => seen = s;
        var next = service.Current with { Save = service.Current.Save with { Format = "jpg" } };
        service.Update(next);

        Assert.Same(next, seen);
        Assert.Same(next, service.Current);
        // A fresh service reads the file, so Update persisted it.
        Assert.Equal("jpg", new SettingsService().Current.Save.Format);
    }
}
