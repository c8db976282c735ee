using Avalonia.Threading;
using RefDrop.Views;

namespace RefDrop.Services;

/// <summary>
/// The one entry point for user notifications. Callers may be on worker threads (capture routing,
/// the extension server), so every window is created on the UI thread.
/// </summary>
public static class Toaster
{
    private static readonly TimeSpan DefaultDuration = TimeSpan.FromSeconds(3);

    public static void Info(string title, string? detail) => Push(title, detail ?? string.Empty, ToastKind.Info, DefaultDuration);
    public static void Success(string title, string? detail) => Push(title, detail ?? string.Empty, ToastKind.Success, DefaultDuration);
    public static void Warning(string title, string? detail) => Push(title, detail ?? string.Empty, ToastKind.Warning, DefaultDuration);
    // Errors stay a little longer so the message can be read.
    public static void Error(string title, string? detail) => Push(title, detail ?? string.Empty, ToastKind.Error, TimeSpan.FromSeconds(5));

    public static void Push(string title, string detail, ToastKind kind, TimeSpan duration)
    {
        AppLog.Info($"toast {kind}: {title}", detail);
        OnUiThread(() => new ToastWindow().Show(title, detail, kind, duration));
    }

    /// <summary>Shows the floating capture card with Pin / Edit / Copy / PureRef.</summary>
    public static void ShowCapture(byte[] png, string? savedPath)
        => OnUiThread(() => new CaptureFloaterWindow().ShowCapture(png, savedPath));

    private static void OnUiThread(Action action)
    {
        if (Dispatcher.UIThread.CheckAccess()) action();
        else Dispatcher.UIThread.Post(action);
    }
}
