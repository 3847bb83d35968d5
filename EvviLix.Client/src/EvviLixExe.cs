/*
 * Finds the evvilix executable by probing an override variable, the running process's directory,
 * the app base directory and each PATH entry in turn, and remembers the first file that exists.
 * Psi builds a start-info for it that shows no window, redirects all three streams and decodes
 * output as UTF-8.
 */
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;

namespace EvviLix.Client;

/// <summary>Locates the `evvilix` CLI a coding agent shells out to and queries.</summary>
public static class EvviLixExe
{
    private static string? found;

    public static string? Find()
    {
        // The cached path is reused only while the file still exists. A null result is also
        // stored, so a failed search is simply repeated on the next call.
        if (found is not null && File.Exists(found))
        {
            return found;
        }
        // Only Windows adds the .exe suffix, so each candidate directory is checked for the name
        // that platform would run.
        var name = OperatingSystem.IsWindows() ? "evvilix.exe" : "evvilix";
        // Search order: the EVVILIX_EXE override, beside the running process, the app base
        // directory, then PATH entries in order.
        List<string?> candidates =
        [
            Brand.Env("EVVILIX_EXE"),
            Path.GetDirectoryName(Environment.ProcessPath) is { } dir ? Path.Combine(dir, name) : null,
            Path.Combine(AppContext.BaseDirectory, name),
            .. (Environment.GetEnvironmentVariable("PATH") ?? "").Split(
                Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries).Select(p => Path.Combine(p, name)),
        ];
        // This is null when no candidate exists. Empty entries, such as an unset override, are
        // skipped rather than passed to File.Exists.
        return found = candidates.FirstOrDefault(c => !string.IsNullOrEmpty(c) && File.Exists(c));
    }

    public static ProcessStartInfo Psi(string exe, IEnumerable<string> args)
    {
        var psi = new ProcessStartInfo(exe)
        {
            UseShellExecute = false,
            CreateNoWindow = true,
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            StandardOutputEncoding = Encoding.UTF8,
            StandardErrorEncoding = Encoding.UTF8,
        };
        foreach (var a in args)
        {
            // ArgumentList passes each argument separately, so arguments containing spaces need no
            // manual quoting.
            psi.ArgumentList.Add(a);
        }
        return psi;
    }
}
