using System.Text;

namespace RefDrop.Services;

/// <summary>
/// Lightweight, dependency-free logger. Writes to console + a daily file under
/// %APPDATA%/RefDrop/logs/refdrop-YYYYMMDD.log on a single background writer thread.
/// Every call site collapses to `AppLog.X(what)` so the log format is uniform and easy to grep.
///
/// Intentionally small: we don't need rotation, structured logging, or sinks.
/// If the app grows beyond a few thousand lines, swap for Serilog / Microsoft.Extensions.Logging.
///
/// THREAD SAFETY: writes are serialised through a BlockingCollection so rows can't interleave
/// even when called from Kestrel thread pool + UI thread + capture loop simultaneously.
/// </summary>
public static class AppLog
{
    private static readonly System.Collections.Concurrent.BlockingCollection<string> _queue
        = new(new System.Collections.Concurrent.ConcurrentQueue<string>());
    private static readonly string _dir;
    private static Thread? _writer;
    private static volatile bool _stopRequested;

    static AppLog()
    {
        _dir = System.IO.Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "RefDrop", "logs");
        // A failed directory creation is ignored; every later file write then fails and only the
        // console copy remains.
        try { System.IO.Directory.CreateDirectory(_dir); } catch { }
        // Background thread so a pending Take never keeps the process alive.
        _writer = new Thread(WriterLoop) { IsBackground = true, Name = "RefDrop.AppLog" };
        _writer.Start();
    }

    public static string LogDir => _dir;

    public static void Info(string what, string? detail = null)  { Push("INFO ", what, detail); }
    public static void Warn(string what, string? detail = null)  { Push("WARN ", what, detail); }
    public static void Error(string what, string? detail = null) { Push("ERROR", what, detail); }
    public static void Error(string what, Exception ex)          { Push("ERROR", what, $"{ex.GetType().Name}: {ex.Message}\n{ex.StackTrace}"); }

    /// <summary>Flushes the queue and shuts the writer thread. Call on app exit.</summary>
    public static void Shutdown()
    {
        // CompleteAdding makes later Add calls throw, which Push swallows, so logging after
        // shutdown only reaches the console.
        try { _stopRequested = true; _queue.CompleteAdding(); } catch { }
        // The wait is capped at one second so exit is never held up by slow disk I/O; lines still
        // pending may be lost.
        try { _writer?.Join(TimeSpan.FromSeconds(1)); } catch { }
    }

    private static void Push(string level, string what, string? detail)
    {
        // ISO-8601-ish: easy for log viewers and greppers.
        var when = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff");
        // Detail is optional; when null the line ends after the message with no separator.
        var line = detail is null ? $"{when} [{level}] {what}" : $"{when} [{level}] {what} — {detail}";
        // Console mirror — keeps the behaviour familiar for anyone launching from a shell.
        Console.WriteLine(line);
        try { _queue.Add(line); } catch (InvalidOperationException) { /* writer shut down */ }
    }

    private static void WriterLoop()
    {
        while (!_stopRequested)
        {
            string? line;
            // Take blocks until a line arrives; after CompleteAdding empties the queue it throws
            // InvalidOperationException, which ends the loop.
            try { line = _queue.Take(); } catch (InvalidOperationException) { break; } catch { continue; }
            try
            {
                var file = System.IO.Path.Combine(_dir, $"refdrop-{DateTime.Now:yyyyMMdd}.log");
                System.IO.File.AppendAllText(file, line + Environment.NewLine, Encoding.UTF8);
            }
            catch { /* transient lock / disk error — drop the line, never crash on log I/O */ }
        }
        // Drain whatever's still pending on shutdown.
        while (_queue.TryTake(out var line))
        {
            try
            {
                // The file name is computed per line, so writes after midnight land in the next
                // day's file.
                var file = System.IO.Path.Combine(_dir, $"refdrop-{DateTime.Now:yyyyMMdd}.log");
                System.IO.File.AppendAllText(file, line + Environment.NewLine, Encoding.UTF8);
            }
            catch { }
        }
    }
}
