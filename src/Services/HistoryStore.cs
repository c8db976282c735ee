using Microsoft.Data.Sqlite;

namespace RefDrop.Services;

/// <summary>One saved capture as the history keeps it.</summary>
public sealed class CaptureEntry
{
    public string Id { get; init; } = Guid.NewGuid().ToString("N");
    public string PngPath { get; init; } = string.Empty;
    public int Width { get; init; }
    public int Height { get; init; }
    /// <summary>region, fullscreen, window, freeform, fixed, scroll, steps or browser.</summary>
    public string SourceType { get; init; } = "region";
    /// <summary>JSON with the browser origin (url, referer, arrange), or null.</summary>
    public string? SourceMeta { get; init; }
    public bool Starred { get; set; }
    public DateTime CapturedAt { get; init; } = DateTime.Now;
}

/// <summary>
/// Capture history in &lt;ApplicationData&gt;/RefDrop/history.db. Every call opens its own short
/// connection, so the store can be used from the UI thread and capture workers alike.
/// </summary>
public sealed class HistoryStore
{
    private static readonly Lazy<HistoryStore> _instance = new(() => new HistoryStore(
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData, Environment.SpecialFolderOption.Create), "RefDrop", "history.db")));

    public static HistoryStore Instance => _instance.Value;

    private readonly string _connectionString;

    private HistoryStore(string path)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        _connectionString = new SqliteConnectionStringBuilder { DataSource = path }.ToString();
        Execute("""
            CREATE TABLE IF NOT EXISTS captures (
                id          TEXT PRIMARY KEY,
                png_path    TEXT NOT NULL,
                width       INTEGER NOT NULL,
                height      INTEGER NOT NULL,
                source_type TEXT NOT NULL,
                source_meta TEXT,
                starred     INTEGER NOT NULL DEFAULT 0,
                captured_at TEXT NOT NULL
            )
            """);
    }

    public void Insert(CaptureEntry e) => Execute(
        "INSERT INTO captures (id, png_path, width, height, source_type, source_meta, starred, captured_at) " +
        "VALUES ($id, $path, $w, $h, $type, $meta, $starred, $at)",
        ("$id", e.Id), ("$path", e.PngPath), ("$w", e.Width), ("$h", e.Height), ("$type", e.SourceType),
        ("$meta", e.SourceMeta), ("$starred", e.Starred ? 1 : 0), ("$at", e.CapturedAt.ToString("O")));

    public int Count()
    {
        using var conn = Open();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = "SELECT COUNT(*) FROM captures";
        return Convert.ToInt32(cmd.ExecuteScalar());
    }

    /// <summary>Every entry, newest first.</summary>
    public List<CaptureEntry> List()
    {
        using var conn = Open();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = "SELECT id, png_path, width, height, source_type, source_meta, starred, captured_at " +
                          "FROM captures ORDER BY captured_at DESC";
        using var r = cmd.ExecuteReader();
        var list = new List<CaptureEntry>();
        while (r.Read())
        {
            list.Add(new CaptureEntry
            {
                Id = r.GetString(0),
                PngPath = r.GetString(1),
                Width = r.GetInt32(2),
                Height = r.GetInt32(3),
                SourceType = r.GetString(4),
                SourceMeta = r.IsDBNull(5) ? null : r.GetString(5),
                Starred = r.GetInt32(6) != 0,
                CapturedAt = DateTime.Parse(r.GetString(7), null, System.Globalization.DateTimeStyles.RoundtripKind),
            });
        }
        return list;
    }

    public void SetStarred(string id, bool starred)
        => Execute("UPDATE captures SET starred = $starred WHERE id = $id", ("$starred", starred ? 1 : 0), ("$id", id));

    /// <summary>Removes the entry only; the image file stays in the save folder.</summary>
    public void Delete(string id) => Execute("DELETE FROM captures WHERE id = $id", ("$id", id));

    public void Clear() => Execute("DELETE FROM captures");

    private SqliteConnection Open()
    {
        var conn = new SqliteConnection(_connectionString);
        conn.Open();
        return conn;
    }

    private void Execute(string sql, params (string Name, object? Value)[] args)
    {
        using var conn = Open();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = sql;
        foreach (var (name, value) in args)
            cmd.Parameters.AddWithValue(name, value ?? DBNull.Value);
        cmd.ExecuteNonQuery();
    }
}
