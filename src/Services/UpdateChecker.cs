using System.Net.Http.Json;
using System.Runtime.Versioning;
using System.Text.Json.Serialization;

namespace RefDrop.Services;

/// <summary>A release newer than (or at least different from) the running build.</summary>
public sealed record UpdateInfo(string Version, string Url, string? DownloadUrl);

/// <summary>
/// Reads the latest release from the update feed: a JSON document with tag_name, html_url and
/// assets[].browser_download_url. The feed address can be replaced through the
/// REFDROP_UPDATE_FEED environment variable.
/// </summary>
public static class UpdateChecker
{
    public const string DefaultFeedUrl = "https://refdrop.example/releases/latest.json";

    private static readonly HttpClient Http = CreateClient();

    private static string FeedUrl =>
        Environment.GetEnvironmentVariable("REFDROP_UPDATE_FEED") is { Length: > 0 } url ? url : DefaultFeedUrl;

    /// <summary>
    /// The latest release, or null when the feed is unreachable or unreadable. The .exe asset is
    /// offered only on Windows, where it can be installed on exit.
    /// </summary>
    public static async Task<UpdateInfo?> CheckAsync(string currentVersion)
    {
        try
        {
            var release = await Http.GetFromJsonAsync<Release>(FeedUrl);
            if (release?.TagName is not { Length: > 0 } tag) throw new InvalidDataException("feed has no tag_name");
            var exe = OperatingSystem.IsWindows()
                ? release.Assets?.FirstOrDefault(a => a.Name?.EndsWith(".exe", StringComparison.OrdinalIgnoreCase) == true)?.DownloadUrl
                : null;
            AppLog.Info("update check", $"running {currentVersion}, latest {tag}");
            return new UpdateInfo(tag, release.HtmlUrl ?? FeedUrl, exe);
        }
        catch (Exception ex)
        {
            AppLog.Warn("update check failed", ex.Message);
            return null;
        }
    }

    /// <summary>Downloads the release's installer into the temp folder and returns its path.</summary>
    public static async Task<string> DownloadAsync(UpdateInfo info)
    {
        if (string.IsNullOrEmpty(info.DownloadUrl)) throw new InvalidOperationException("release has no installer");
        var name = Path.GetFileName(new Uri(info.DownloadUrl).LocalPath);
        if (string.IsNullOrEmpty(name)) name = $"RefDrop-{info.Version}.exe";
        var dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "RefDrop-update")).FullName;
        var path = Path.Combine(dir, name);

        using var response = await Http.GetAsync(info.DownloadUrl, HttpCompletionOption.ResponseHeadersRead);
        response.EnsureSuccessStatusCode();
        await using (var file = File.Create(path))
            await response.Content.CopyToAsync(file);
        return path;
    }

    private static HttpClient CreateClient()
    {
        var client = new HttpClient { Timeout = TimeSpan.FromSeconds(30) };
        client.DefaultRequestHeaders.UserAgent.ParseAdd($"RefDrop/{AppShell.AppVersion}");
        return client;
    }

    private sealed record Release(
        [property: JsonPropertyName("tag_name")] string? TagName,
        [property: JsonPropertyName("html_url")] string? HtmlUrl,
        [property: JsonPropertyName("assets")] List<Asset>? Assets);

    private sealed record Asset(
        [property: JsonPropertyName("name")] string? Name,
        [property: JsonPropertyName("browser_download_url")] string? DownloadUrl);
}

/// <summary>
/// Holds a downloaded installer until the app quits, then starts it so it can replace the
/// files the running process no longer locks.
/// </summary>
[SupportedOSPlatform("windows6.1")]
public static class SelfUpdater
{
    public sealed record PendingUpdate(UpdateInfo Info, string InstallerPath);

    public static PendingUpdate? Pending { get; private set; }

    public static void RegisterDownloadedUpdate(UpdateInfo info, string path)
    {
        Pending = new PendingUpdate(info, path);
        AppLog.Info("update staged for exit", $"{info.Version} {path}");
    }

    public static void ApplyOnExit()
    {
        if (Pending is not { } pending || !File.Exists(pending.InstallerPath)) return;
        AppLog.Info("starting update installer", pending.InstallerPath);
        System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(pending.InstallerPath)
        {
            UseShellExecute = true,
        })?.Dispose();
        Pending = null;
    }
}
