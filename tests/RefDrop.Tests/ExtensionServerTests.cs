using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using RefDrop.Services;
using RefDrop.Views;

namespace RefDrop.Tests;

/// <summary>The loopback server's own rules: token, host and origin checks, and the mode map.</summary>
public class ExtensionServerTests : IAsyncLifetime
{
    /// <summary>
    /// A port apart from TestEnvironment.ServerPort, so this server runs beside the shell's own one
    /// without a clash.
    /// </summary>
    private const int Port = 39661;
    private readonly HttpClient _http = new() { BaseAddress = new Uri($"http://127.0.0.1:{Port}/api/v1/") };
    private readonly List<ExtensionServer.IngestArgs> _ingested = new();
    private ExtensionServer _server = null!;

    public Task InitializeAsync()
    {
        _server = new ExtensionServer(Port, "9.9.9",
            onIngest: a => { _ingested.Add(a); return new ExtensionServer.IngestResult("/saved.png", false, "history"); },
            saveFolderProvider: () => "/captures",
            openFolderHandler: () => { });
        _server.Start();
        return Task.CompletedTask;
    }

    public async Task DisposeAsync() => await _server.DisposeAsync();

    private async Task<string> Handshake()
        => (await (await _http.PostAsync("handshake", null)).Content.ReadFromJsonAsync<JsonElement>()).GetProperty("token").GetString()!;

    private HttpRequestMessage Ingest(string? token)
    {
        var request = new HttpRequestMessage(HttpMethod.Post, "ingest")
        {
            Content = JsonContent.Create(new { data = Convert.ToBase64String(TestImages.Png(2, 2)), mode = "File", source_url = "https://example.org/a" }),
        };
        if (token is not null) request.Headers.Add("X-RefDrop-Token", token);
        return request;
    }

    [Fact]
    public async Task Ingest_needs_the_handshake_token()
    {
        // With no token header, ingest is refused.
        Assert.Equal(HttpStatusCode.Forbidden, (await _http.SendAsync(Ingest(null))).StatusCode);
        var token = await Handshake();
        // A token of the right length but the wrong content must still be refused, so length alone
        // cannot pass the check.
        Assert.Equal(HttpStatusCode.Forbidden, (await _http.SendAsync(Ingest(new string('0', token.Length)))).StatusCode);
        // Refused requests must never reach onIngest.
        Assert.Empty(_ingested);

        var ok = await (await _http.SendAsync(Ingest(token))).Content.ReadFromJsonAsync<JsonElement>();
        Assert.Equal("/saved.png", ok.GetProperty("saved_path").GetString());
        var args = Assert.Single(_ingested);
        Assert.Equal("https://example.org/a", args.SourceUrl);
        // The mode string sent above ("File") must map to the File output with the "history"
        // target.
        Assert.Equal((CommitOutput.File, "history"), ExtensionServer.MapMode(args.Mode));
    }

    [Fact]
    public async Task Ping_shows_the_save_folder_only_to_a_token_holder()
    {
        var anonymous = await _http.GetFromJsonAsync<JsonElement>("ping");
        // Without a token, ping still answers but hides the save folder as null.
        Assert.Equal(JsonValueKind.Null, anonymous.GetProperty("save_folder").ValueKind);
        var request = new HttpRequestMessage(HttpMethod.Get, "ping");
        request.Headers.Add("X-RefDrop-Token", await Handshake());
        var known = await (await _http.SendAsync(request)).Content.ReadFromJsonAsync<JsonElement>();
        Assert.Equal("/captures", known.GetProperty("save_folder").GetString());
    }

    [Fact]
    public async Task Only_extension_origins_get_cors_headers_and_other_hosts_are_refused()
    {
        var fromExtension = new HttpRequestMessage(HttpMethod.Options, "ingest");
        fromExtension.Headers.Add("Origin", "chrome-extension://abc");
        var preflight = await _http.SendAsync(fromExtension);
        Assert.Equal(HttpStatusCode.NoContent, preflight.StatusCode);
        // The extension origin is echoed back exactly, not as a wildcard.
        Assert.Equal("chrome-extension://abc", preflight.Headers.GetValues("Access-Control-Allow-Origin").Single());

        var fromPage = new HttpRequestMessage(HttpMethod.Get, "ping");
        fromPage.Headers.Add("Origin", "https://evil.example");
        Assert.False((await _http.SendAsync(fromPage)).Headers.Contains("Access-Control-Allow-Origin"));

        // A rebound DNS name reaches the socket but not the API.
        var rebound = new HttpRequestMessage(HttpMethod.Get, "ping");
        rebound.Headers.Host = $"evil.example:{Port}";
        Assert.Equal(HttpStatusCode.Forbidden, (await _http.SendAsync(rebound)).StatusCode);
    }
}
