/*
 * Immutable settings records, one per area, each with its own property defaults; a parameterless
 * Settings assembles a complete default configuration from them. Init-only properties mean changes
 * are made by creating copies, for example with a `with` expression, rather than by mutating an
 * instance.
 */
using System.Collections.Generic;
using System.IO;

namespace RefDrop.Models;

public sealed record Settings(
    GeneralSettings General,
    CaptureSettings Capture,
    SaveSettings Save,
    HotkeySettings Hotkeys,
    OutputSettings Outputs,
    EditorSettings Editor,
    AdvancedSettings Advanced)
{
    /// <summary>
    /// Chains to the primary constructor with a fresh default instance for each section, so `new
    /// Settings()` leaves no section null.
    /// </summary>
    public Settings() : this(
        new GeneralSettings(),
        new CaptureSettings(),
        new SaveSettings(),
        new HotkeySettings(),
        new OutputSettings(),
        new EditorSettings(),
        new AdvancedSettings())
    { }

    /// <summary>
    /// Version sits outside the positional parameters, so under either constructor it is 1 unless
    /// an object initializer sets it.
    /// </summary>
    public int Version { get; init; } = 1;
}

public sealed record GeneralSettings
{
    public string Language { get; init; } = "en";
    public string Theme { get; init; } = "light";
    public bool Autostart { get; init; }
    public bool WelcomeShown { get; init; }
    public string UpdateMode { get; init; } = "auto";
}

public sealed record CaptureSettings
{
    public bool AutoClipboard { get; init; } = true;
    public bool OpenEditor { get; init; }
    public int? DefaultMonitor { get; init; }
    public int FixedWidth { get; init; } = 800;
    public int FixedHeight { get; init; } = 600;
    public int ScrollMaxPages { get; init; } = 20;
}

public sealed record SaveSettings
{
    /// <summary>
    /// Computed once when the type is initialized: the user's pictures folder combined with a
    /// RefDrop subfolder, which Folder then uses as its default.
    /// </summary>
    public static string DefaultFolderPath { get; } =
        Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.MyPictures), "RefDrop");

    public string Folder { get; init; } = DefaultFolderPath;
    public string Pattern { get; init; } = "refdrop-{timestamp}";
    public string Format { get; init; } = "png";
}

public sealed record HotkeySettings
{
    /// <summary>
    /// Each new instance gets its own dictionary from Defaults(), but a `with` copy shares the same
    /// dictionary reference as its source.
    /// </summary>
    public Dictionary<string, string> Bindings { get; init; } = Defaults();

    public static Dictionary<string, string> Defaults() => new()
    {
        ["capture.region"] = "",
        ["capture.fullscreen"] = "",
        ["capture.active_window"] = "",
        ["capture.window"] = "",
        ["capture.scroll"] = "",
        ["capture.delayed"] = "",
        ["capture.freeform"] = "",
        ["capture.fixed"] = "",
        ["capture.step_recorder"] = "",
        ["capture.repeat_last"] = "",
        ["capture.ocr"] = "",
    };
}

public sealed record OutputSettings
{
    public bool PureRefAutoLaunch { get; init; }
    public bool PureRefAutoArrange { get; init; } = false;
    public int PureRefGridCols { get; init; } = 5;
    public int PureRefNudgePx { get; init; } = 20;
}

public sealed record EditorSettings
{
    public string DefaultTool { get; init; } = "select";
    public string DefaultColor { get; init; } = "#5b8def";
}
