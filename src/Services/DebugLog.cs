/*
 * Appends timestamped lines to one file in the temp directory, with a shared lock serializing
 * writers and any I/O failure swallowed.
 */
using System;
using System.IO;

namespace RefDrop.Services;

/// <summary>Tiny append-only diagnostic log to %TEMP%\refdrop-debug.log.</summary>
public static class DebugLog
{
    public static string Path { get; } = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "refdrop-debug.log");

    private static readonly object _gate = new();

    public static void Write(string line)
    {
        try
        {
            lock (_gate)
            {
                // The stamp is local time of day only, with no date.
                File.AppendAllText(Path, $"{DateTime.Now:HH:mm:ss.fff} {line}{Environment.NewLine}");
            }
        }
        catch { /* logging must never throw */ }
    }
}
