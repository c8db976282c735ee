using System.Runtime.CompilerServices;
using Avalonia;
using System.Reflection;
using System.Text.Json;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Headless;
using RefDrop.Models;
using RefDrop;
using Xunit;

[assembly: AvaloniaTestApplication(typeof(RefDrop.Tests.TestEnvironment))]
[assembly: CollectionBehavior(DisableTestParallelization = true)]
// One App (and one running shell) for the whole run, as in the real program.
[assembly: AvaloniaTestIsolation(AvaloniaTestIsolationLevel.PerAssembly)]

namespace RefDrop.Tests;

/// <summary>
/// Writes a first-run settings file and points ApplicationData, Pictures and the update feed away from the real user before any RefDrop
/// code runs, and boots the real App on the headless platform (Skia, so renders have pixels).
/// </summary>
public static class TestEnvironment
{
    public static readonly string Root = Path.Combine(Path.GetTempPath(), "refdrop-tests-" + Environment.ProcessId);
    public static string ConfigDir => Path.Combine(Root, "config", "RefDrop");
    public static string SettingsFile => Path.Combine(ConfigDir, "settings.json");

    [ModuleInitializer]
    internal static void Init()
    {
        Directory.CreateDirectory(Path.Combine(Root, "config"));
        Directory.CreateDirectory(Path.Combine(Root, "Pictures"));
        Environment.SetEnvironmentVariable("HOME", Root);
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(Root, "config"));
        Environment.SetEnvironmentVariable("REFDROP_UPDATE_FEED", "http://127.0.0.1:1/none");
        // First run, on a port of its own so a RefDrop the developer runs is not disturbed.
        Directory.CreateDirectory(ConfigDir);
        var settings = new Settings() with { Advanced = new AdvancedSettings { ServerPort = ServerPort } };
        File.WriteAllText(SettingsFile, JsonSerializer.Serialize(settings));
    }

    public const int ServerPort = 39641;

    // The desktop lifetime is handed in before App's start-up runs, as Program does, so the whole
    // shell (dashboard, tray, welcome, extension server) is up for every test.
    public static AppBuilder BuildAvaloniaApp()
    {
        var builder = AppBuilder.Configure<App>()
            .UseSkia()
            .UseHeadless(new AvaloniaHeadlessPlatformOptions { UseHeadlessDrawing = false });
        // What SetupWithLifetime does, without the Setup that the headless session runs itself.
        typeof(AppBuilder).GetField("_lifetime", BindingFlags.NonPublic | BindingFlags.Instance)!
            .SetValue(builder, new ClassicDesktopStyleApplicationLifetime());
        return builder;
    }
}

/// <summary>
/// For tests that write the settings file: the shared App may start after them, so it must find
/// the file it was given.
/// </summary>
public abstract class RestoresSettingsFile : IDisposable
{
    private readonly string _original = File.ReadAllText(TestEnvironment.SettingsFile);

    public void Dispose() => File.WriteAllText(TestEnvironment.SettingsFile, _original);
}
