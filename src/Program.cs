using Avalonia;
using RefDrop.Services;

namespace RefDrop;

internal static class Program
{
    [STAThread]
    public static int Main(string[] args)
    {
        if (OperatingSystem.IsWindows())
        {
            // A second launch hands "show" to the running instance, which surfaces its dashboard,
            // and exits instead of starting a second tray icon and hotkey set.
            var primary = SingleInstance.TryClaim();
            if (primary is null)
            {
                SingleInstance.Send("show");
                return 0;
            }
            App.PrimarySingleton = primary;
        }
        return BuildAvaloniaApp().StartWithClassicDesktopLifetime(args);
    }

    // Also used by the XAML previewer.
    public static AppBuilder BuildAvaloniaApp()
        => AppBuilder.Configure<App>()
            .UsePlatformDetect()
            .LogToTrace();
}
