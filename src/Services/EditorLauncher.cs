using Avalonia;
using Avalonia.Controls;
using Avalonia.Threading;
using RefDrop.Views;

namespace RefDrop.Services;

/// <summary>
/// Small helper exposing a one-liner static entry point so capture
/// paths can drop captured PNG bytes into the editor and show it.
/// </summary>
public static class EditorLauncher
{
    /// <summary>
    /// Build an EditorWindow over the supplied PNG bytes, Show it and
    /// activate it. The work is posted to the UI thread so callers on
    /// any thread can use it.
    /// </summary>
    public static void Open(byte[] pngBytes)
    {
        // Post returns at once. The window is built later on the UI thread from the same byte
        // array.
        Dispatcher.UIThread.Post(() =>
        {
            // Outside App, or with no Shell, the editor gets null settings.
            var shell = Application.Current is App app ? app.Shell : null;
            var win = new EditorWindow(pngBytes, shell?.Settings);
            win.Show();
            win.Activate();
        });
    }
}
