using System.Net;
using System.Text;
using RefDrop.Services;

namespace RefDrop.Tests;

/// <summary>The update feed served from this machine, as REFDROP_UPDATE_FEED points it.</summary>
public class UpdateCheckerTests : IDisposable
{
    private readonly HttpListener _listener = new();
    private readonly string _base;
    private string _feed = "";

    public UpdateCheckerTests()
    {
        var port = 39681;
        _base = $"http://127.0.0.1:{port}/";
        _listener.Prefixes.Add(_base);
        _listener.Start();
        _ = Task.Run(async () =>
        {
            while (_listener.IsListening)
            {
                var ctx = await _listener.GetContextAsync();
                // Any path ending in ".exe" gets fixed installer bytes. Every other path gets the
                // current _feed, so each test sets _feed before checking.
                var body = Encoding.UTF8.GetBytes(ctx.Request.Url!.AbsolutePath.EndsWith(".exe") ? "MZ-installer" : _feed);
                await ctx.Response.OutputStream.WriteAsync(body);
                ctx.Response.Close();
            }
        });
        // The variable is process-wide, and it is how UpdateChecker is pointed at this local
        // listener.
        Environment.SetEnvironmentVariable("REFDROP_UPDATE_FEED", _base + "latest.json");
    }

    public void Dispose()
    {
        // Leaves the feed on a port where nothing is expected to listen, not on this closed
        // listener.
        Environment.SetEnvironmentVariable("REFDROP_UPDATE_FEED", "http://127.0.0.1:1/none");
        _listener.Close();
    }

    [Fact]
    public async Task CheckAsync_reads_the_release_and_offers_no_installer_off_Windows()
    {
        _feed = $$"""
            { "tag_name": "v9.9.9", "html_url": "{{_base}}releases/v9.9.9",
              "assets": [ { "name": "RefDrop-9.9.9.zip", "browser_download_url": "{{_base}}a.zip" },
                          { "name": "RefDrop-9.9.9.exe", "browser_download_url": "{{_base}}RefDrop-9.9.9.exe" } ] }
            """;
        var info = await UpdateChecker.CheckAsync(AppShell.AppVersion);
        Assert.NotNull(info);
        Assert.Equal("v9.9.9", info.Version);
        Assert.Equal(_base + "releases/v9.9.9", info.Url);
        // The installer URL is expected only on Windows. Elsewhere DownloadUrl stays null while
        // Version and Url are still read.
        Assert.Equal(OperatingSystem.IsWindows() ? _base + "RefDrop-9.9.9.exe" : null, info.DownloadUrl);
    }

    [Fact]
    public async Task A_garbage_or_unreachable_feed_gives_null()
    {
        _feed = "<html>not a release</html>";
        Assert.Null(await UpdateChecker.CheckAsync(AppShell.AppVersion));
        // Valid JSON with no tag_name must also give null, not only unparsable text.
        _feed = """{ "html_url": "x" }""";
        Assert.Null(await UpdateChecker.CheckAsync(AppShell.AppVersion));
        // Nothing listens on port 1, so this covers a failed request.
        Environment.SetEnvironmentVariable("REFDROP_UPDATE_FEED", "http://127.0.0.1:1/latest.json");
        Assert.Null(await UpdateChecker.CheckAsync(AppShell.AppVersion));
    }

    [Fact]
    public async Task DownloadAsync_saves_the_installer_under_its_own_name()
    {
        var path = await UpdateChecker.DownloadAsync(new UpdateInfo("v9.9.9", _base, _base + "RefDrop-9.9.9.exe"));
        Assert.Equal("RefDrop-9.9.9.exe", Path.GetFileName(path));
        Assert.Equal("MZ-installer", await File.ReadAllTextAsync(path));
    }
}
