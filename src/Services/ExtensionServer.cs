using System;
using System.Security.Cryptography;
using System.Text;
using System.Net;
using System.Net.Sockets;
using System.Text.Json.Serialization;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using RefDrop.Views;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;


namespace RefDrop.Services;

public sealed class ExtensionServer : IAsyncDisposable
{
    /// <summary>
    /// Ports tried in order when the requested port is busy, bounds inclusive, so ten candidates
    /// from 39573 to 39582.
    /// </summary>
    private const int FallbackRangeStart = 39573;
    private const int FallbackRangeEnd   = 39582;
    /// <summary>
    /// Limit on decoded image bytes, 32 MiB.
    /// </summary>
    private const int MaxIngestBytes = 33554432;
    /// <summary>
    /// The body limit is 48 MiB, above the image limit, because base64 grows data by about 4/3: a
    /// 32 MiB image encodes to roughly 42.7 MiB before the JSON fields are added.
    /// </summary>
    private const long MaxRequestBodyBytes = 50331648L;

    private readonly int _requestedPort;
    private readonly Func<IngestArgs, IngestResult> _onIngest;
    private readonly Func<string> _saveFolderProvider;
    private readonly Action _openFolderHandler;
    private WebApplication? _app;
    /// <summary>
    /// Null until the first handshake; written only under _tokenLock.
    /// </summary>
    private string? _token;
    private readonly object _tokenLock = new();

    public int RequestedPort => _requestedPort;
    /// <summary>
    /// Zero until Start has chosen a port.
    /// </summary>
    public int ActualPort { get; private set; }
    public string AppName => "RefDrop";
    public string AppVersion { get; }

    public ExtensionServer(
        int port,
        string appVersion,
        Func<IngestArgs, IngestResult> onIngest,
        Func<string> saveFolderProvider,
        Action openFolderHandler)
    {
        _requestedPort = port;
        AppVersion = appVersion;
        _onIngest = onIngest;
        _saveFolderProvider = saveFolderProvider;
        _openFolderHandler = openFolderHandler;
    }

    public void Start()
    {
        // The port is probed and then bound separately, so another process can take it in between;
        // the bind then fails inside StartAsync and the exception reaches the caller.
        ActualPort = PickAvailablePort(_requestedPort);

        var builder = WebApplication.CreateSlimBuilder();
        builder.Logging.ClearProviders();
        builder.WebHost.ConfigureKestrel(opts =>
        {
            opts.Listen(IPAddress.Loopback, ActualPort);
            opts.Limits.MaxRequestBodySize = MaxRequestBodyBytes;
        });

        var app = builder.Build();

        // Runs before every endpoint, so CORS headers are added even to 403 and 400 responses for
        // extension origins.
        app.Use(async (ctx, next) =>
        {
            var origin = ctx.Request.Headers["Origin"].ToString();
            // Only browser-extension origins get CORS headers; everything else is blocked by CORS at the browser level.
            bool isExtensionOrigin =
                origin.StartsWith("chrome-extension://", StringComparison.Ordinal) ||
                origin.StartsWith("moz-extension://", StringComparison.Ordinal);
            if (isExtensionOrigin)
            {
                ctx.Response.Headers["Access-Control-Allow-Origin"] = origin;
                ctx.Response.Headers["Vary"] = "Origin";
                // The private-network allowance is only echoed when the preflight asks for it.
                if (ctx.Request.Headers.ContainsKey("Access-Control-Request-Private-Network"))
                    ctx.Response.Headers["Access-Control-Allow-Private-Network"] = "true";
            }

            // Every OPTIONS request ends here with 204, whatever its origin; without the allow
            // headers the browser rejects the preflight.
            if (HttpMethods.IsOptions(ctx.Request.Method))
            {
                if (isExtensionOrigin)
                {
                    ctx.Response.Headers["Access-Control-Allow-Methods"] = "GET, POST, OPTIONS";
                    ctx.Response.Headers["Access-Control-Allow-Headers"] = "Content-Type, X-RefDrop-Token";
                    ctx.Response.Headers["Access-Control-Max-Age"] = "600";
                }
                ctx.Response.StatusCode = StatusCodes.Status204NoContent;
                return;
            }
            await next();
        });

        // Local callers without a valid token still get the name, port, version and PureRef
        // status; only the save folder is withheld as null.
        app.MapGet("/api/v1/ping", (HttpContext ctx) =>
        {
            if (!IsLocalRequest(ctx))
                return Results.StatusCode(StatusCodes.Status403Forbidden);
            var folder = IsAuthenticated(ctx) ? _saveFolderProvider() : null;
            return Results.Json(new PingResponse(AppName, ActualPort, AppVersion, PureRefService.IsRunning(), folder));
        });

        app.MapPost("/api/v1/open-folder", (HttpContext ctx) =>
        {
            if (!IsLocalRequest(ctx))
                return Results.StatusCode(StatusCodes.Status403Forbidden);
            if (!IsAuthenticated(ctx))
                return Results.StatusCode(StatusCodes.Status403Forbidden);
            try { _openFolderHandler(); }
            catch (Exception ex)
            {
                AppLog.Warn("extserver: open-folder failed", ex.Message);
                return Results.Json(new { ok = false, error = "open failed" }, statusCode: StatusCodes.Status500InternalServerError);
            }
            return Results.Json(new { ok = true });
        });

        // Any local caller receives the token, and it stays the same for the life of the server.
        app.MapPost("/api/v1/handshake", (HttpContext ctx) =>
        {
            if (!IsLocalRequest(ctx))
                return Results.StatusCode(StatusCodes.Status403Forbidden);
            return Results.Json(new HandshakeResponse(LazyInitToken()));
        });

        // Checks run cheapest first: host, token, JSON parse, presence of data, encoded length,
        // decode, then exact decoded length.
        app.MapPost("/api/v1/ingest", async (HttpContext ctx) =>
        {
            if (!IsLocalRequest(ctx))
                return Results.StatusCode(StatusCodes.Status403Forbidden);
            if (!IsAuthenticated(ctx))
                return Results.StatusCode(StatusCodes.Status403Forbidden);

            IngestPayload? payload;
            try { payload = await ctx.Request.ReadFromJsonAsync<IngestPayload>(); }
            catch (Exception ex)
            {
                return Results.BadRequest(new { ok = false, error = $"bad json: {ex.Message}" });
            }
            // A body of literal JSON null yields a null payload, and a missing "data" field leaves
            // Data null despite its non-nullable type.
            if (payload?.Data is null)
                return Results.BadRequest(new { ok = false, error = "missing data" });

            // Cheap pre-check on the base64 string length before allocating the decoded byte[]:
            // ~4 base64 chars encode 3 bytes, so encoded.Length / 4 * 3 approximates the decoded size.
            if (payload.Data.Length / 4 * 3 > MaxIngestBytes)
                return Results.BadRequest(new { ok = false, error = "image too large" });

            byte[] bytes;
            try { bytes = Convert.FromBase64String(payload.Data); }
            catch
            {
                return Results.BadRequest(new { ok = false, error = "bad base64" });
            }

            // The pre-check is approximate, so the exact limit is enforced here on the decoded
            // array.
            if (bytes.Length > MaxIngestBytes)
                return Results.BadRequest(new { ok = false, error = "image too large" });

            IngestResult result;
            try
            {
                // source_url takes precedence over url, and an absent or null arrange becomes
                // false.
                result = _onIngest(new IngestArgs(
                    bytes,
                    payload.Mode,
                    payload.SourceUrl ?? payload.Url,
                    payload.Referrer,
                    payload.Arrange == true));
            }
            catch (Exception ex)
            {
                AppLog.Warn("extserver: ingest handler threw", ex.Message);
                return Results.Json(new { ok = false, error = "ingest failed" }, statusCode: StatusCodes.Status500InternalServerError);
            }

            // Keys are snake_case to match the other JSON responses.
            return Results.Json(new { ok = true, saved_path = result.SavedPath,
                                      pureref_sent = result.PureRefSent, mode_used = result.ResolvedMode });
        });

        // StartAsync returns once Kestrel is bound, so a failed bind throws to the caller instead
        // of faulting a task nobody observes. It is awaited off the calling (UI) thread.
        Task.Run(() => app.StartAsync()).GetAwaiter().GetResult();
        _app = app;
        var note = ActualPort == _requestedPort ? "" : $" (requested {_requestedPort} was taken)";
        AppLog.Info("extserver: listening", $"127.0.0.1:{ActualPort}{note}");
    }

    /// <summary>
    /// The lock ensures concurrent first handshakes agree on a single token; the "N" format gives
    /// 32 hex digits with no hyphens.
    /// </summary>
    private string LazyInitToken()
    {
        lock (_tokenLock)
            _token ??= Guid.NewGuid().ToString("N");
        return _token;
    }

    /// <summary>
    /// Compares the Host header, not the socket address: a request naming any other host, or a port
    /// other than ActualPort, is refused. A Host with no port is accepted if the name matches.
    /// </summary>
    private bool IsLocalRequest(HttpContext ctx)
    {
        var hostStr = ctx.Request.Host;
        if (hostStr.Port is int hostPort && hostPort != ActualPort)
            return false;
        var hostName = hostStr.Host;
        return string.Equals(hostName, "127.0.0.1", StringComparison.Ordinal)
            || string.Equals(hostName, "localhost", StringComparison.OrdinalIgnoreCase)
            || string.Equals(hostName, "[::1]", StringComparison.Ordinal)
            || string.Equals(hostName, "::1", StringComparison.Ordinal);
    }

    private bool IsAuthenticated(HttpContext ctx)
    {
        // Before any handshake no token can match, so authentication fails.
        if (_token == null) return false;
        if (!ctx.Request.Headers.TryGetValue("X-RefDrop-Token", out var v)) return false;
        var h = v.ToString();
        // FixedTimeEquals returns false on a length mismatch anyway; this returns early before
        // encoding the strings.
        if (h.Length != _token.Length) return false;
        return CryptographicOperations.FixedTimeEquals(
            Encoding.ASCII.GetBytes(h),
            Encoding.ASCII.GetBytes(_token));
    }

    /// <summary>
    /// Tries the preferred port first, then the fallback range, skipping the preferred port.
    /// Example: preferred 39573 busy, 39574 free, so 39574 is returned. It throws if none is free.
    /// </summary>
    private static int PickAvailablePort(int preferred)
    {
        if (IsPortFree(preferred)) return preferred;
        for (int p = FallbackRangeStart; p <= FallbackRangeEnd; p++)
        {
            if (p == preferred) continue;
            if (IsPortFree(p)) return p;
        }
        throw new InvalidOperationException($"All ports in {FallbackRangeStart}-{FallbackRangeEnd} (and preferred {preferred}) are in use");
    }

    private static bool IsPortFree(int port)
    {
        try
        {
            // Probes by briefly binding a listener on loopback and releasing it; a SocketException
            // means the port is taken.
            using var test = new TcpListener(IPAddress.Loopback, port);
            test.Start();
            test.Stop();
            return true;
        }
        catch (SocketException)
        {
            return false;
        }
    }

    public async ValueTask DisposeAsync()
    {
        // Safe to call more than once or before Start, because _app is cleared at the end.
        if (_app is null) return;
        // Stop waits at most two seconds; its failure is logged, and disposal still runs.
        try { await _app.StopAsync(TimeSpan.FromSeconds(2)); }
        catch (Exception ex) { AppLog.Warn("extserver: stop failed", ex.Message); }
        try { await _app.DisposeAsync(); } catch { }
        _app = null;
    }

    /// <summary>
    /// Matching ignores case and maps aliases onto one canonical name. Example: "EDIT" becomes
    /// "edit" and then (Edit, "editor"). Null, empty or unknown modes give (Default, "default").
    /// </summary>
    public static (CommitOutput Output, string Resolved) MapMode(string? mode)
    {
        var normalized = (mode ?? "").ToLowerInvariant();
        return normalized switch
        {
            "pureref"   => (CommitOutput.PureRef,   "pureref"),
            "editor"    => (CommitOutput.Edit,      "editor"),
            "edit"      => (CommitOutput.Edit,      "editor"),
            "history"   => (CommitOutput.File,      "history"),
            "file"      => (CommitOutput.File,      "history"),
            "clipboard" => (CommitOutput.Clipboard, "clipboard"),
            _           => (CommitOutput.Default,   "default"),
        };
    }

    /// <summary>
    /// PngBytes holds the decoded bytes exactly as sent; nothing here checks their format.
    /// </summary>
    public sealed record IngestArgs(byte[] PngBytes, string? Mode, string? SourceUrl, string? Referrer, bool Arrange);
    public sealed record IngestResult(string SavedPath, bool PureRefSent, string ResolvedMode);

    private sealed record PingResponse(
        [property: JsonPropertyName("name")] string Name,
        [property: JsonPropertyName("port")] int Port,
        [property: JsonPropertyName("version")] string Version,
        [property: JsonPropertyName("pureref_running")] bool PureRefRunning,
        [property: JsonPropertyName("save_folder")] string? SaveFolder);
    private sealed record HandshakeResponse([property: JsonPropertyName("token")] string Token);
    private sealed record IngestPayload(
        [property: JsonPropertyName("data")] string Data,
        [property: JsonPropertyName("mime")] string? Mime,
        [property: JsonPropertyName("url")] string? Url,
        [property: JsonPropertyName("referrer")] string? Referrer,
        [property: JsonPropertyName("source_url")] string? SourceUrl,
        [property: JsonPropertyName("mode")] string? Mode,
        [property: JsonPropertyName("arrange")] bool? Arrange);
}
