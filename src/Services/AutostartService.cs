using System.Diagnostics;
using System.Runtime.Versioning;
using System.IO;

namespace RefDrop.Services;

/// <summary>
/// Manages the per-user autostart registration at
/// HKCU\Software\Microsoft\Windows\CurrentVersion\Run so RefDrop
/// launches when the user logs in.
///
/// HKCU (current user) instead of HKLM (machine-wide) so:
///   - No administrator rights needed at install time
///   - Each user on a shared PC gets their own opt-in/out
///   - Uninstalling for one user doesn't affect others
///
/// The auto-start command line includes the resolved exe path so the
/// entry stays valid even when RefDrop is invoked from anywhere.
/// </summary>
[SupportedOSPlatform("windows")]
public static class AutostartService
{
    /// <summary>
    /// Values live under HKCU so no administrator rights are needed and each user opts in
    /// separately.
    /// </summary>
    private const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
    private const string ValueName = "RefDrop";

    public static bool IsEnabled()
    {
        try
        {
            using var key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(RunKey, false);
            // A missing key, a missing value, an empty string or a non-string value all count as
            // disabled.
            return !string.IsNullOrEmpty(key?.GetValue(ValueName) as string);
        }
        catch (Exception ex)
        {
            // Read errors are logged and reported as disabled rather than thrown.
            AppLog.Warn("autostart read failed", ex.Message);
            return false;
        }
    }

    /// <summary>
    /// Register RefDrop to start with Windows. Quotes the exe path so
    /// builds installed under "Program Files" (with spaces) parse
    /// correctly. Returns true on success.
    /// </summary>
    public static bool Enable()
    {
        var exePath = ResolveExePath();
        if (exePath == null)
        {
            AppLog.Warn("autostart enable skipped — could not resolve exe path");
            return false;
        }
        try
        {
            // CreateSubKey opens the Run key or creates it if absent. SetValue overwrites any
            // earlier entry, so enabling again after the exe has moved updates the path.
            using var key = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(RunKey, writable: true);
            key.SetValue(ValueName, $"\"{exePath}\" --autostart", Microsoft.Win32.RegistryValueKind.String);
            AppLog.Info("autostart enabled", exePath);
            return true;
        }
        catch (Exception ex)
        {
            AppLog.Error("autostart enable failed", ex);
            return false;
        }
    }

    public static bool Disable()
    {
        try
        {
            using var key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(RunKey, writable: true);
            // A missing key or value counts as success, so Disable can be called repeatedly.
            if (key == null) return true; // nothing to delete
            if (key.GetValue(ValueName) == null) return true;
            key.DeleteValue(ValueName, throwOnMissingValue: false);
            AppLog.Info("autostart disabled");
            return true;
        }
        catch (Exception ex)
        {
            AppLog.Error("autostart disable failed", ex);
            return false;
        }
    }

    /// <summary>
    /// Convenience for the Settings UI — calls Enable/Disable based
    /// on the user's checkbox state without needing them to reason
    /// about the registry mechanism directly.
    /// </summary>
    public static bool Apply(bool enabled) => enabled ? Enable() : Disable();

    /// <summary>
    /// Resolve the absolute path of the running RefDrop executable.
    /// For a published build, that's
    /// <see cref="Process.GetCurrentProcess"/>.MainModule.FileName;
    /// falls back to AppContext.BaseDirectory + RefDrop.exe if the
    /// process API is unavailable or the host is dotnet.exe.
    /// </summary>
    private static string? ResolveExePath()
    {
        try
        {
            // When launched through the dotnet host, MainModule is dotnet.exe. Registering that
            // would start the host without the app, so only a non-dotnet .exe is accepted.
            var fileName = Process.GetCurrentProcess().MainModule?.FileName;
            if (!string.IsNullOrEmpty(fileName) &&
                fileName.EndsWith(".exe", StringComparison.OrdinalIgnoreCase) &&
                !fileName.EndsWith("dotnet.exe", StringComparison.OrdinalIgnoreCase))
            {
                return fileName;
            }
        }
        catch { /* fall through to BaseDirectory */ }

        try
        {
            // The fallback expects RefDrop.exe beside the app's files. If it is not there, the
            // result is null and Enable returns false.
            var probe = Path.Combine(AppContext.BaseDirectory, "RefDrop.exe");
            if (File.Exists(probe)) return probe;
        }
        catch { }

        return null;
    }
}
