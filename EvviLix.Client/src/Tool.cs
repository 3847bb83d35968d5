using System.Diagnostics;

namespace EvviLix.Client;

/// <summary>Finding and running outside programs.</summary>
public static class Tool
{
    static string ExeName(string name) => OperatingSystem.IsWindows() && !name.EndsWith(".exe", StringComparison.OrdinalIgnoreCase) ? name + ".exe" : name;

    static string? In(string exe, IEnumerable<string?> dirs) => dirs
        .Where(d => !string.IsNullOrWhiteSpace(d))
        .Select(d => d!.EndsWith(exe, StringComparison.OrdinalIgnoreCase) && File.Exists(d) ? d : Path.Combine(d!, exe))
        .FirstOrDefault(File.Exists);

    /// <summary>The program in the named folders first (a named file counts too), then on PATH; null when not found.</summary>
    public static string? Locate(string exeName, params string?[] dirs)
    {
        var exe = ExeName(exeName);
        return In(exe, dirs) ?? In(exe, (Environment.GetEnvironmentVariable("PATH") ?? "").Split(Path.PathSeparator));
    }

    /// <summary>The program on the PATH saved for the user and the machine (Windows), which an install
    /// updates without reaching this process's own PATH.</summary>
    public static string? OnSavedPath(string name)
    {
        if (!OperatingSystem.IsWindows()) return null;
        var saved = Environment.GetEnvironmentVariable("PATH", EnvironmentVariableTarget.User) + ";" +
                    Environment.GetEnvironmentVariable("PATH", EnvironmentVariableTarget.Machine);
        return In(ExeName(name), saved.Split(';').Select(Environment.ExpandEnvironmentVariables));
    }

    /// <summary>Runs a program to its end and returns its exit code and output. Past the timeout it is
    /// killed and the code is -1; a cancellation kills it and throws.</summary>
    public static async Task<(int Code, string Out, string Err)> Run(string exe, IEnumerable<string> args, TimeSpan timeout,
        string? cwd = null, CancellationToken ct = default)
    {
        var psi = new ProcessStartInfo(exe) { RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false, CreateNoWindow = true };
        foreach (var a in args) psi.ArgumentList.Add(a);
        if (cwd != null) psi.WorkingDirectory = cwd;
        using var p = Process.Start(psi)!;
        var output = p.StandardOutput.ReadToEndAsync(CancellationToken.None);
        var error = p.StandardError.ReadToEndAsync(CancellationToken.None);
        using var limit = CancellationTokenSource.CreateLinkedTokenSource(ct);
        limit.CancelAfter(timeout);
        try { await p.WaitForExitAsync(limit.Token); }
        catch (OperationCanceledException)
        {
            try { p.Kill(true); } catch { }
            ct.ThrowIfCancellationRequested();
            return (-1, await output, await error);
        }
        return (p.ExitCode, await output, await error);
    }
}
