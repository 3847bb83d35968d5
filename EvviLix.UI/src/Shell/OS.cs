using System.Diagnostics;

namespace EvviLix.UI.Shell;

/// <summary>The desktop's own opener: Explorer on Windows, Finder on macOS, xdg-open on Linux.</summary>
public static class OS
{
    /// <summary>Opens a folder (or file) the way a double-click in the file manager would.</summary>
    public static void Open(string path) =>
        Process.Start(OperatingSystem.IsLinux() ? new ProcessStartInfo("xdg-open", [path])
            : new ProcessStartInfo(path) { UseShellExecute = true })?.Dispose();
}
