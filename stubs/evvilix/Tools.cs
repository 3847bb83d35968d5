// Stand-in for the `evvilix` executable, written from the client's calls (ExternalTools): the diff and
// merge programs, `--json tool list` (ExternalTools.Report: the presets found on this machine, the two
// settings and what each resolves to), `--json tool set diff|merge|both PRESET [--path P] [--args=A]`
// (kept in <Brand.UserHome>/tools.json; preset "custom" is any program, "none" clears), `tool diff LEFT
// RIGHT --left-title T --right-title T`, `diff --tool -- PATH` (the synced revision against the file, in
// the workspace holding the current folder) and `--json resolve --tool -- PATH` (the merge program on the
// base, ours and theirs of a conflict; a result without conflict markers resolves it). Contents a
// workspace fetched or uploaded are kept by SHA-256 in <Brand.UserHome>/content, so these run offline.
using System.Diagnostics;
using System.Text;
using System.Text.Json;
using EvviLix.Client;

namespace EvviLix.Stub;

static class Tools
{
    static readonly (string Id, string Name, string? Exe, string Diff, string Merge)[] Presets =
    [
        ("araxis", "Araxis Merge", OperatingSystem.IsWindows() ? "Compare" : null,
            "/wait /title1:$LEFT_TITLE /title2:$RIGHT_TITLE $LEFT $RIGHT", "/wait /3 /a3 $OURS $BASE $THEIRS $MERGED"),
        ("meld", "Meld", "meld", "--label $LEFT_TITLE --label $RIGHT_TITLE $LEFT $RIGHT", "$OURS $BASE $THEIRS --output $MERGED"),
        ("kdiff3", "KDiff3", "kdiff3", "--L1 $LEFT_TITLE --L2 $RIGHT_TITLE $LEFT $RIGHT", "$BASE $OURS $THEIRS -o $MERGED"),
        ("bcompare", "Beyond Compare", "bcompare", "$LEFT $RIGHT", "$OURS $THEIRS $BASE $MERGED"),
        ("vimdiff", "Vim", "vimdiff", "$LEFT $RIGHT", "$MERGED $OURS $BASE $THEIRS"),
    ];

    sealed record Settings(ToolConfig? Diff, ToolConfig? Merge);

    static string SettingsPath => Path.Combine(Brand.UserHome, "tools.json");

    static Settings Load() => File.Exists(SettingsPath)
        ? JsonSerializer.Deserialize<Settings>(File.ReadAllText(SettingsPath), Json.Options)! : new(null, null);

    static List<ToolPreset> Catalog() => [.. Presets.Select(p => new ToolPreset(p.Id, p.Name,
        (p.Exe is null ? null : Tool.Locate(p.Exe, @"C:\Program Files\Araxis\Araxis Merge"))!, p.Diff, p.Merge))];

    /// <summary>What a setting resolves to here: the preset's program (or the one named) with the preset's
    /// arguments (or the ones given); with no setting, the first preset found on this machine.</summary>
    static ResolvedTool? Resolve(ToolConfig? cfg, bool merge, List<ToolPreset> catalog, List<string> problems)
    {
        var kind = merge ? "merge" : "diff";
        string Args(ToolPreset? p) => cfg?.Args is { Length: > 0 } a ? a : p is null ? (merge ? "$BASE $OURS $THEIRS $MERGED" : "$LEFT $RIGHT")
            : merge ? p.MergeArgs : p.DiffArgs;
        if (cfg is null)
            return catalog.FirstOrDefault(p => p.Detected is not null) is { } found ? new(found.Id, found.Name, found.Detected, Args(found), true) : null;
        var preset = catalog.FirstOrDefault(p => p.Id == cfg.Preset);
        var program = cfg.Path is { Length: > 0 } path ? Tool.Locate(path) : preset?.Detected;
        if (program is null)
        {
            problems.Add(cfg.Path is { Length: > 0 } ? $"The {kind} program {cfg.Path} was not found"
                : $"{preset?.Name ?? cfg.Preset} was not found on this computer: give its program for {kind}");
            return null;
        }
        return new(cfg.Preset, preset?.Name ?? Path.GetFileNameWithoutExtension(program), program, Args(preset), false);
    }

    static ToolsReport Report()
    {
        var (settings, catalog, problems) = (Load(), Catalog(), new List<string>());
        var (diff, merge) = (Resolve(settings.Diff, false, catalog, problems), Resolve(settings.Merge, true, catalog, problems));
        if (diff is null && merge is null && problems.Count == 0)
            problems.Add("No diff or merge program found (" + string.Join(", ", Presets.Select(p => p.Exe).OfType<string>()) + "): choose one in the settings");
        return new ToolsReport(catalog, settings.Diff!, settings.Merge!, diff!, merge!, problems);
    }

    static int Print(ToolsReport r)
    {
        Console.WriteLine(JsonSerializer.Serialize(r, Json.Options));
        return 0;
    }

    public static int List() => Print(Report());

    /// <summary>`tool set`: "none" clears the setting; any other preset is kept with its program and arguments.</summary>
    public static int Set(string kind, string preset, string? path, string? args)
    {
        if (kind is not ("diff" or "merge" or "both")) throw new Fail("invalid", $"tool set diff|merge|both, not '{kind}'");
        if (preset is not ("none" or "custom") && Presets.All(p => p.Id != preset))
            throw new Fail("invalid", $"No tool preset '{preset}' (custom, none, {string.Join(", ", Presets.Select(p => p.Id))})");
        if (preset == "custom" && string.IsNullOrWhiteSpace(path)) throw new Fail("invalid", "A custom tool needs its program (--path)");
        var cfg = preset == "none" ? null : new ToolConfig(preset, path?.Trim() ?? "", args?.Trim() ?? "");
        var s = Load();
        s = new Settings(kind == "merge" ? s.Diff : cfg, kind == "diff" ? s.Merge : cfg);
        Directory.CreateDirectory(Brand.UserHome);
        File.WriteAllText(SettingsPath, JsonSerializer.Serialize(s, Json.Options));
        return Print(Report());
    }

    /// <summary>Runs the diff or merge program with its placeholders filled in, to its end.</summary>
    public static async Task<(ResolvedTool Tool, int Code, string Err)> Run(bool merge, Dictionary<string, string> vars)
    {
        var r = Report();
        var tool = (merge ? r.Merge : r.Diff) ?? throw new Fail("invalid", r.Problems.FirstOrDefault() ?? $"No {(merge ? "merge" : "diff")} tool is set");
        var psi = new ProcessStartInfo(tool.Program) { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
        foreach (var word in Words(tool.Args))
            psi.ArgumentList.Add(vars.OrderByDescending(v => v.Key.Length).Aggregate(word, (w, v) => w.Replace("$" + v.Key, v.Value)));
        using var p = Process.Start(psi) ?? throw new Fail("invalid", "Cannot run " + tool.Program);
        var (output, error) = (p.StandardOutput.ReadToEndAsync(), p.StandardError.ReadToEndAsync());
        await p.WaitForExitAsync();
        // The program's own output is not evvilix's: it goes to stderr, so a JSON answer on stdout stays clean.
        Console.Error.Write(await output);
        return (tool, p.ExitCode, (await error).Trim());
    }

    /// <summary>An argument line split at spaces outside double quotes.</summary>
    static List<string> Words(string line)
    {
        var (words, word, quoted, any) = (new List<string>(), new StringBuilder(), false, false);
        foreach (var ch in line)
        {
            if (ch == '"') { quoted = !quoted; any = true; }
            else if (char.IsWhiteSpace(ch) && !quoted) { if (any) words.Add(word.ToString()); (word, any) = (new(), false); }
            else { word.Append(ch); any = true; }
        }
        if (any) words.Add(word.ToString());
        return words;
    }

    /// <summary>`tool diff LEFT RIGHT`: a diff program's exit code says whether the files differ, so only
    /// a program that cannot start is an error.</summary>
    public static async Task<int> DiffFiles(string left, string right, string leftTitle, string rightTitle)
    {
        foreach (var f in new[] { left, right }) if (!File.Exists(f)) throw new Fail("not_found", $"No file {f}");
        await Run(false, new() { ["LEFT"] = left, ["RIGHT"] = right, ["LEFT_TITLE"] = leftTitle, ["RIGHT_TITLE"] = rightTitle });
        return 0;
    }
}

/// <summary>Keeps every content a workspace fetches from or uploads to the server, by its SHA-256 (the
/// server's content id), in <Brand.UserHome>/content.</summary>
sealed class HaveHandler(HttpMessageHandler inner) : DelegatingHandler(inner)
{
    static string Where(string id) => Path.Combine(Brand.UserHome, "content", id[..2], id);

    public static byte[]? Get(string id) => id.Length == 64 && File.Exists(Where(id)) ? File.ReadAllBytes(Where(id)) : null;

    public static void Put(byte[] data)
    {
        var id = Store.Sha(data);
        if (File.Exists(Where(id))) return;
        Directory.CreateDirectory(Path.GetDirectoryName(Where(id))!);
        // Two processes may keep the same content at once: each writes its own temporary file.
        var tmp = $"{Where(id)}.{Guid.NewGuid():N}.tmp";
        File.WriteAllBytes(tmp, data);
        File.Move(tmp, Where(id), true);
    }

    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
    {
        var path = request.RequestUri!.AbsolutePath;
        if (request.Method == HttpMethod.Post && path.EndsWith("/api/v1/blob") && request.Content is { } body)
            Put(await body.ReadAsByteArrayAsync(ct));
        var response = await base.SendAsync(request, ct);
        if (request.Method == HttpMethod.Get && path.Contains("/api/v1/blob/") && response.IsSuccessStatusCode)
        {
            var data = await response.Content.ReadAsByteArrayAsync(ct);
            Put(data);
            response.Content = new ByteArrayContent(data);
        }
        return response;
    }
}

static partial class WsCall
{
    /// <summary>The workspace holding the current folder.</summary>
    static string Here()
    {
        var root = Path.GetFullPath(".");
        while (!File.Exists(DbPath(root)))
            root = Path.GetDirectoryName(root) ?? throw new Fail("not_found", "Not inside an EvviLix workspace");
        return root;
    }

    /// <summary>A content by its id: kept here, else from the server when a session is at hand.</summary>
    static async Task<byte[]> Content(Ws ws, string id, string what)
    {
        if (id.Length == 0) return [];
        if (HaveHandler.Get(id) is { } data) return data;
        try { return await Api.Connect(ws.Server).Client.Blob(id); }
        catch (Exception e) when (e is Fail or EvviLixException)
        { throw new Fail("not_found", $"The content of {what} is not on this computer: get latest in the workspace first"); }
    }

    static string Temp(string tag, string path, byte[] data)
    {
        var dir = Path.Combine(Path.GetTempPath(), "evvilix-tools", $"{DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()}-{Guid.NewGuid():N}", tag);
        Directory.CreateDirectory(dir);
        var file = Path.Combine(dir, Path.GetFileName(path));
        File.WriteAllBytes(file, data);
        return file;
    }

    /// <summary>A path as given on the command line: relative to the current folder, inside the workspace.</summary>
    static string WsPath(string root, string path) =>
        Store.CleanPath(Path.GetRelativePath(root, Path.GetFullPath(path)).Replace('\\', '/'));

    /// <summary>`diff --tool -- PATH`: the revision the file was synced at (empty when added) against the file itself.</summary>
    public static async Task<int> DiffTool(string path)
    {
        var root = Here();
        var ws = Load(root);
        var p = WsPath(root, path);
        var rev = Tracked(ws).TryGetValue(p, out var t) ? t.F : null;
        var left = Temp("have", p, rev is null ? [] : await Content(ws, rev.Blob, p));
        var file = Local(root, p);
        var right = File.Exists(file) ? file : Temp("deleted", p, []);
        await Tools.Run(false, new()
        {
            ["LEFT"] = left, ["RIGHT"] = right, ["LEFT_TITLE"] = rev is null ? $"{p} (new)" : $"{p} @{rev.Change}",
            ["RIGHT_TITLE"] = $"{p} (workspace)" + (File.Exists(file) ? "" : " deleted"),
        });
        return 0;
    }

    /// <summary>Where a conflict's common ancestor is kept, beside its "ours" (Keep).</summary>
    static string KeepBase(string root, string path) => Keep(root, path) + ".base";

    /// <summary>`--json resolve --tool -- PATH`: the merge program on the conflict's base, ours and theirs, writing the
    /// result; a result without conflict markers, from a program that ends well, resolves the file.</summary>
    public static async Task<int> ResolveTool(string path, bool json)
    {
        var root = Here();
        var ws = Load(root);
        var p = WsPath(root, path);
        var conflict = ws.Conflicts.FirstOrDefault(c => c.Path == p);
        var outcomes = new List<MergeOutcome>();
        if (conflict is not null)
        {
            var theirs = Owner(ws, p)?.Merge?.Theirs.GetValueOrDefault(p) ?? (Tracked(ws).TryGetValue(p, out var t) ? t.F.Blob : "");
            var file = Local(root, p);
            var merged = Temp("merged", p, File.Exists(file) ? File.ReadAllBytes(file) : []);
            var (tool, code, err) = await Tools.Run(true, new()
            {
                ["BASE"] = Temp("base", p, File.Exists(KeepBase(root, p)) ? File.ReadAllBytes(KeepBase(root, p)) : []),
                ["OURS"] = Temp("ours", p, File.Exists(Keep(root, p)) ? File.ReadAllBytes(Keep(root, p)) : []),
                ["THEIRS"] = Temp("theirs", p, await Content(ws, theirs, $"{p} from {conflict.Source}")),
                ["MERGED"] = merged,
                ["BASE_TITLE"] = $"{p} (base)", ["OURS_TITLE"] = $"{p} (yours)", ["THEIRS_TITLE"] = $"{p} ({conflict.Source})",
            });
            var result = File.ReadAllText(merged);
            var markers = Diff.Lines(result).Any(l => l.StartsWith("<<<<<<< ") || l.StartsWith(">>>>>>> ") || l.TrimEnd('\r', '\n') == "=======");
            if (code == 0 && !markers)
            {
                File.WriteAllBytes(file, File.ReadAllBytes(merged));
                await Resolve(root, p, "merged");
                File.Delete(KeepBase(root, p));
                outcomes.Add(new MergeOutcome(p, true, $"{p} resolved in {tool.Name}", code));
            }
            else outcomes.Add(new MergeOutcome(p, false, code != 0
                ? $"{tool.Name} ended with exit code {code}{(err.Length > 0 ? ": " + err : "")}; {p} stays in conflict"
                : $"{p} still has conflict markers: it stays in conflict", code));
        }
        Console.WriteLine(json ? JsonSerializer.Serialize(outcomes, Json.Options)
            : outcomes.Count == 0 ? $"{p} is not in conflict" : outcomes[0].Message);
        // An outcome that did not resolve is an answer too (the window shows its message), not a failure.
        return 0;
    }
}
