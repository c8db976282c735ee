using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Markup.Xaml;
using RefDrop.Services;
using RefDrop.Views;

namespace RefDrop;

public partial class App : Application
{
    private IClassicDesktopStyleApplicationLifetime? _lifetime;
    private MainWindow? _mainWindow;

    public AppShell? Shell { get; private set; }

    /// <summary>
    /// Set by Program on Windows when this process won the single-instance claim; AppShell starts
    /// its command server so a second launch can ask for the dashboard.
    /// </summary>
    public static SingleInstance? PrimarySingleton { get; set; }

    public override void Initialize() => AvaloniaXamlLoader.Load(this);

    public override void OnFrameworkInitializationCompleted()
    {
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
        {
            _lifetime = desktop;
            // The dashboard hides to the tray instead of closing, so only Quit ends the process.
            // MainWindow is not handed to the lifetime, which would show it even under --autostart.
            desktop.ShutdownMode = ShutdownMode.OnExplicitShutdown;
            _mainWindow = new MainWindow();
            Shell = new AppShell(this, desktop, _mainWindow);
            Shell.Start();
        }
        base.OnFrameworkInitializationCompleted();
    }

    public void ShowDashboard()
    {
        if (_mainWindow is null) return;
        _mainWindow.Show();
        if (_mainWindow.WindowState == WindowState.Minimized)
            _mainWindow.WindowState = WindowState.Normal;
        _mainWindow.Activate();
    }

    public void Quit()
    {
        // Close the dashboard for real first so its cards are disposed; AppShell set its quitting
        // flag, so the Closing handler lets this close through.
        _mainWindow?.Close();
        if (OperatingSystem.IsWindows()) PrimarySingleton?.Dispose();
        AppLog.Info("quit");
        AppLog.Shutdown();
        _lifetime?.Shutdown(0);
    }
}
