using System;
using System.Diagnostics;
using System.IO;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using RefDrop.Services;

namespace RefDrop.Views
{
    // Welcome / quick-start screen: shows the active hotkeys and the save folder.
    public partial class WelcomeWindow : Window
    {
        // Save folder shown on the welcome screen.
        public string SaveFolder { get; }

        public WelcomeWindow() : this(string.Empty) { }

        public WelcomeWindow(string saveFolder)
        {
            SaveFolder = saveFolder;
            // DataContext must be set before InitializeComponent so the compiled SaveFolder
            // binding resolves on load; SaveFolder raises no change notification.
            DataContext = this;
            InitializeComponent();
        }

        void OnStart(object? sender, RoutedEventArgs e) => Close();

        void OnOpenFolder(object? sender, RoutedEventArgs e)
        {
            try
            {
                // Create the folder first so opening it still works before any capture has been
                // saved; this does nothing if the folder exists.
                Directory.CreateDirectory(SaveFolder);
                // UseShellExecute must be true for the shell to open a folder or URL.
                Process.Start(new ProcessStartInfo { FileName = SaveFolder, UseShellExecute = true });
            }
            catch (Exception ex)
            {
                // Failures are only logged and the window stays open.
                AppLog.Warn("welcome: open folder failed", ex.Message);
            }
        }

        // Settings button on the welcome screen: open the full settings window.
        // Reuses App.Shell.OpenSettings so the window lifecycle stays in one place.
        void OnOpenSettings(object? sender, RoutedEventArgs e)
        {
            var shell = (Application.Current as App)?.Shell;
            shell?.OpenSettings();
        }

        // Open the website's getting-started section in the default browser.
        void OnOpenExtension(object? sender, RoutedEventArgs e)
        {
            const string url = "https://refdrop.example/#getting-started";
            try
            {
                Process.Start(new ProcessStartInfo { FileName = url, UseShellExecute = true });
            }
            catch (Exception ex)
            {
                AppLog.Warn("welcome: open extension url failed", ex.Message);
            }
        }
    }
}
