using System.Diagnostics;
using System.Text.Json;

namespace EvviLix.Client;

// One preset-catalog row, as the json tool list reports it.
public sealed record ToolPreset(string Id, string Name, string Detected, string DiffArgs, string MergeArgs);

// `evvilix --json tool list`: the catalog, the two bindings, and what each
// resolves to on this machine.
public sealed record ToolsReport(List<ToolPreset> Presets, ToolConfig DiffConfig,
                                 ToolConfig MergeConfig, ResolvedTool Diff,
                                 ResolvedTool Merge, List<string> Problems);

// `evvilix --json resolve` rows: one per conflicted working path.
public sealed record MergeOutcome(string Path, bool Resolved, string Message, int? ExitCode);

// Diff and merge tools, run through the one configuration evvilix itself
// uses: `tool set`, `tool list`, `diff --tool` and `resolve --tool` all run
// the evvilix executable that ships beside the desktop app.
public static class ExternalTools
{
    public static bool Available => !OperatingSystem.IsBrowser() && EvviLixExe.Find() is not null;

    public static Task<ToolsReport> Report() =>
        RunJson<ToolsReport>(null, ["--json", "tool", "list"]);

    public static Task<ToolsReport> Set(string kind, string preset, string? path, string? args)
    {
        var command = new List<string> { "--json", "tool", "set", kind, preset };
        if (!string.IsNullOrWhiteSpace(path))
        {
            command.Add("--path");
            command.Add(path.Trim());
        }
        // The "=" form keeps an args value that starts with '-' as one argument.
        if (!string.IsNullOrWhiteSpace(args)) command.Add("--args=" + args.Trim());
        return RunJson<ToolsReport>(null, command);
    }

    /// <summary>
    /// The "--" stops a path starting with '-' from being read as an option.
    /// </summary>
    public static Task DiffLocal(string root, string path) =>
        Run(root, ["diff", "--tool", "--", path]);

    // `evvilix tool diff`: both blobs become temporary copies and the
    // configured tool opens on them.
    public static async Task DiffBlobs(ServerClient server, string path, string? oldBlob, string? newBlob,
                                       string leftTitle, string rightTitle)
    {
        // The timestamp and GUID keep each call in its own folder, so concurrent diffs never share
        // copies.
        var dir = Path.Combine(Path.GetTempPath(), "evvilix-tools",
                               $"{DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()}-desktop-{Guid.NewGuid():N}");
        // The name is whatever follows the last '/': "src/a.txt" gives "a.txt". A trailing slash
        // gives "", which becomes "file".
        var name = path[(path.LastIndexOf('/') + 1)..];
        if (name.Length == 0) name = "file";

        async Task<string> Copy(string tag, string? blob)
        {
            // Separate left and right folders let both copies keep the same file name.
            var folder = Path.Combine(dir, tag);
            Directory.CreateDirectory(folder);
            var file = Path.Combine(folder, name);
            // A null blob, for a side where the file is absent, is written as an empty file.
            await File.WriteAllBytesAsync(file, blob is null ? [] : await server.Blob(blob));
            return file;
        }

        var left = await Copy("left", oldBlob);
        var right = await Copy("right", newBlob);
        await Run(null, ["tool", "diff", left, right, "--left-title", leftTitle, "--right-title", rightTitle]);
    }

    // Runs `evvilix resolve --tool` on one path.
    public static async Task<MergeOutcome?> Merge(string root, string path)
    {
        var outcomes = await RunJson<List<MergeOutcome>>(root, ["--json", "resolve", "--tool", "--", path]);
        // This is null when resolve reports no rows.
        return outcomes.FirstOrDefault();
    }

    private static async Task<T> RunJson<T>(string? cwd, IEnumerable<string> args) =>
        JsonSerializer.Deserialize<T>(await Run(cwd, args), Json.Options)!;

    private static async Task<string> Run(string? cwd, IEnumerable<string> args)
    {
        var exe = EvviLixExe.Find() ??
            throw new EvviLixException("unreachable", "The evvilix executable was not found beside the desktop app");
        var psi = EvviLixExe.Psi(exe, args);
        if (cwd is not null) psi.WorkingDirectory = cwd;
        using var process = Process.Start(psi) ?? throw new EvviLixException("unreachable", "Cannot run " + exe);
        // Closing stdin keeps a child that waits for input from hanging.
        process.StandardInput.Close();
        // Both pipes are read before waiting for exit, so a full stdout or stderr buffer cannot
        // stall the child.
        var output = process.StandardOutput.ReadToEndAsync();
        var error = process.StandardError.ReadToEndAsync();
        await process.WaitForExitAsync();
        var message = (await error).Trim();
        if (process.ExitCode != 0)
        {
            const string prefix = "evvilix: ";
            if (message.StartsWith(prefix)) message = message[prefix.Length..];
            // Exit code 3 becomes "conflict" and any other non-zero code becomes "invalid". An
            // empty stderr falls back to naming the code.
            throw new EvviLixException(process.ExitCode == 3 ? "conflict" : "invalid",
                                          message.Length > 0 ? message : $"evvilix exited with {process.ExitCode}");
        }
        return await output;
    }
}
