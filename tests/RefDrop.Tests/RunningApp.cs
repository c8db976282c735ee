using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;

namespace RefDrop.Tests;

/// <summary>The App that TestEnvironment started with its shell, and ways to wait on its UI thread.</summary>
internal static class RunningApp
{
    public static int Port => TestEnvironment.ServerPort;

    public static ClassicDesktopStyleApplicationLifetime Lifetime =>
        (ClassicDesktopStyleApplicationLifetime)Application.Current!.ApplicationLifetime!;

    public static App Start() => (App)Application.Current!;

    /// <summary>
    /// Yields to the UI thread's loop (posts, timers, renders) until <paramref name="done"/> holds
    /// or the timeout passes.
    /// </summary>
    public static async Task<bool> Until(Func<bool> done, int timeoutMs = 5000)
    {
        var deadline = DateTime.UtcNow.AddMilliseconds(timeoutMs);
        while (!done() && DateTime.UtcNow < deadline) await Task.Delay(20);
        return done();
    }
}
