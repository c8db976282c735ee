using System.Diagnostics;

namespace RefDrop.Services;

/// <summary>Finds and starts the PureRef reference board, which receives pasted captures.</summary>
public static class PureRefService
{
    public const string ProcessName = "PureRef";

    public static bool IsRunning()
    {
        var processes = Process.GetProcessesByName(ProcessName);
        foreach (var p in processes) p.Dispose();
        return processes.Length > 0;
    }

    /// <summary>Starts the installed board; false when no install is found or it fails to start.</summary>
    public static bool TryLaunch()
    {
        var exe = InstallCandidates().FirstOrDefault(File.Exists);
        if (exe is null) return false;
        try
        {
            Process.Start(new ProcessStartInfo(exe) { UseShellExecute = true })?.Dispose();
            return true;
        }
        catch (Exception ex)
        {
            AppLog.Warn("pureref launch failed", ex.Message);
            return false;
        }
    }

    private static IEnumerable<string> InstallCandidates()
    {
        foreach (var root in new[]
                 {
                     Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
                     Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86),
                     Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs"),
                 })
        {
            if (!string.IsNullOrEmpty(root)) yield return Path.Combine(root, "PureRef", "PureRef.exe");
        }
    }
}
