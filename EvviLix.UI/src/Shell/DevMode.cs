using System.Diagnostics;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using Avalonia.Threading;
using EvviLix.Client;

namespace EvviLix.UI.Shell;

/// Development mode: watches EvviLix's own source on main and, once a new change has been quiet long enough,
/// builds the command line and the desktop app from it into a builds directory.
public sealed class DevMode
{
    /// EvviLix's own source repo.
    public const string Repo = "//obrofen/evvilix-scm";
    /// The repo's former name, so workspaces created back when EvviLix was Stratum still count.
    public const string FormerRepo = "//obrofen/stratum";
    public const string Branch = "main";

    /// The poll interval and the quiet period are mutable so tests can drive them quickly; the defaults are what
    /// the feature promises (check every ~15 s, build after 30 s of quiet).
    public static TimeSpan PollInterval { get; set; } = TimeSpan.FromSeconds(15);
    public static TimeSpan QuietPeriod { get; set; } = TimeSpan.FromSeconds(30);

    /// Where the source tree and the builds live; EVVILIX_DEVMODE_HOME sends both somewhere else.
    public static string Home => Brand.Env("EVVILIX_DEVMODE_HOME") is { Length: > 0 } home
        ? home
        : Path.Combine(Brand.LocalData, "devmode");

    public static string SourceRoot => Path.Combine(Home, "source");
    public static string BuildsRoot => Path.Combine(Home, "builds");

    public DevMode(ShellViewModel shell) { this.shell = shell; }

    public static bool IsEvviLixSource(string root)
        => File.Exists(Path.Combine(root, "Cargo.toml"))
        && File.Exists(Path.Combine(root, "gui", "EvviLix.Desktop", "EvviLix.sln"));

    /// Whether `root` holds EvviLix's source itself or a checkout of it one folder down.
    public static bool HoldsEvviLixSource(string root)
    {
        if (IsEvviLixSource(root)) return true;
        // Only one level below root is searched; a folder that cannot be listed counts as not
        // holding the source.
        try { return Directory.EnumerateDirectories(root).Any(IsEvviLixSource); }
        catch (Exception e) when (e is IOException || e is UnauthorizedAccessException) { return false; }
    }

    /// `ws list` prints "repo@branch,repo@branch,…" after an ` · `.
    public static bool NamesSourceRepo(string what)
    {
        // The text after " · " is the repo list. For example, "x ·
        // //obrofen/stratum@main,//a/b@dev" yields //obrofen/stratum and //a/b.
        var part = what.Contains(" · ") ? what[(what.IndexOf(" · ", StringComparison.Ordinal) + 3)..] : what;
        return part.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Select(t => t.Split('@')[0])
            .Any(r => string.Equals(r, Repo, StringComparison.OrdinalIgnoreCase)
                   || string.Equals(r, FormerRepo, StringComparison.OrdinalIgnoreCase));
    }

    /// Only checkouts of EvviLix's own source can build themselves, in development mode or not.
    public static async Task<bool> AvailableOnThisComputer()
    {
        // Development mode is offered only on Windows, Linux and macOS.
        if (!OperatingSystem.IsWindows() && !OperatingSystem.IsLinux() && !OperatingSystem.IsMacOS()) return false;
        var exe = EvviLixExe.Find();
        if (exe == null) return false;
        try
        {
            using var p = Process.Start(EvviLixExe.Psi(exe!, ["--json", "workspace", "list"]))!;
            p.StandardInput.Close();
            // Stdout is read before the wait so a full pipe cannot block the process. After 10 s
            // the process and its children are killed.
            var readOut = p.StandardOutput.ReadToEndAsync();
            if (!p.WaitForExit(10_000)) { p.Kill(true); return false; }
            using var doc = JsonDocument.Parse(await readOut);
            return doc.RootElement.EnumerateArray().Any(w =>
                w.TryGetProperty("what", out var what) && NamesSourceRepo(what.GetString() ?? "")
                && w.TryGetProperty("root", out var root) && root.GetString() is string rootPath
                && HoldsEvviLixSource(rootPath));
        }
        catch (Exception e) when (e is IOException or InvalidOperationException or JsonException or System.ComponentModel.Win32Exception)
        {
            return false;
        }
    }

    /// The workspace of this computer that holds EvviLix's source: on the connected server, with the repo
    /// (or its former name from before the rename) as its repo or among its mappings. The development-mode
    /// source tree itself is never picked.
    public AgentWorkspace? SourceWorkspace()
        => shell.Workspaces.FirstOrDefault(w =>
            string.Equals(w.Server.TrimEnd('/'), shell.Server.BaseUrl, StringComparison.OrdinalIgnoreCase)
            && (string.Equals(w.Repo, Repo, StringComparison.OrdinalIgnoreCase)
             || w.MappingFor(Repo) != null
             || string.Equals(w.Repo, FormerRepo, StringComparison.OrdinalIgnoreCase)
             || w.MappingFor(FormerRepo) != null)
            && !string.Equals(Path.GetFullPath(w.Root), Path.GetFullPath(SourceRoot), StringComparison.OrdinalIgnoreCase)
            && HoldsEvviLixSource(w.Root));

    /// The build this process is, if it is a runner build: version/change from its marker or directory name.
    public static (string Version, ulong? Change) Running()
    {
        var dir = AppContext.BaseDirectory;
        string version;
        try
        {
            var marker = Path.Combine(dir, MarkerFile);
            if (File.Exists(marker))
            {
                // A marker missing "version" or "change" throws KeyNotFoundException, and the
                // version then comes from the assembly instead.
                using var doc = JsonDocument.Parse(File.ReadAllText(marker));
                var markerVersion = doc.RootElement.GetProperty("version").GetString() ?? "";
                var change = doc.RootElement.GetProperty("change").GetUInt64();
                return (markerVersion, change);
            }
        }
        catch (Exception e) when (e is IOException or JsonException or KeyNotFoundException or InvalidOperationException or FormatException) { }
        var v = typeof(DevMode).Assembly.GetName().Version;
        version = v != null ? $"{v.Major}.{v.Minor}.{v.Build}" : "";
        // A runner build with no readable marker still yields its change from its folder name. For
        // example, "1.4.2-318" gives change 318.
        var m = Regex.Match(Path.GetFileName(dir.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar)), @"^\d+\.\d+\.\d+-(\d+)$");
        return (version, m.Success ? ulong.Parse(m.Groups[1].Value) : null);
    }

    public bool IsWatching => watching != null;

    public void Start()
    {
        // Start does nothing while a watch is already running.
        if (watching != null) return;
        watching = new CancellationTokenSource();
        _ = Watch(watching.Token);
    }

    /// <summary>
    /// The build's own finally clears building; Stop only requests the cancel.
    /// </summary>
    public void Stop() { watching?.Cancel(); watching = null; building?.Cancel(); }

    /// Build the change main is at now, without waiting out the quiet period.
    public void BuildNow() { buildNow = true; if (building == null) { built = 0; failed = 0; seenAt = DateTime.MinValue; } }

    // ----- watcher -----

    const string MarkerFile = "devbuild.json";

    private readonly ShellViewModel shell;
    private CancellationTokenSource? watching;
    private CancellationTokenSource? building;
    private ulong buildingChange;
    private ulong seen;      // latest change number seen on main; 0 until the first check
    private ulong built;     // change number of the build in this folder
    private ulong failed;    // change number whose build failed, so a broken change is not retried every poll
    private DateTime seenAt; // when seen last advanced
    private bool buildNow;

    private async Task Watch(CancellationToken ct)
    {
        var running = Running();
        built = running.Change ?? 0;
        var baselineKnown = running.Change != null;
        while (!ct.IsCancellationRequested)
        {
            var ws = SourceWorkspace();
            if (ws == null)
            {
                shell.DevModeState = $"Development mode is on, but no workspace on this computer holds {Repo} from {shell.Server.BaseUrl}.";
            }
            else
            {
                try
                {
                    var log = await shell.Server.Changes(Repo, Branch, 1);
                    var latest = log.FirstOrDefault()?.Number ?? 0;
                    // When this process is not a runner build, whatever main is at on the first
                    // check counts as built, so only later changes (or BuildNow) start a build.
                    if (!baselineKnown) { built = latest; baselineKnown = true; }
                    if (latest > seen)
                    {
                        seen = latest;
                        seenAt = DateTime.UtcNow;
                        // Cancelling an older in-flight build here makes it end as superseded,
                        // without marking its change as failed, so the newer change builds once it
                        // has been quiet long enough.
                        if (building != null && buildingChange < latest) building.Cancel();
                    }
                    var quiet = DateTime.UtcNow - seenAt >= QuietPeriod || buildNow;
                    // A change whose build failed is not retried; only a newer change on main
                    // moves seen past failed.
                    if (building == null && seen > built && seen != failed && quiet)
                    {
                        buildNow = false;
                        _ = Build(seen);
                    }
                    shell.DevModeState = building != null
                        ? $"Building main @{buildingChange}. Watching {Repo} main (your workspace: {ws.Name})."
                        : seen <= built || seen == failed
                        ? (seen == failed && seen > built
                            ? $"The build of @{seen} failed; the next change on main starts another."
                            : $"Up to date with main @{built}. Watching {Repo} (your workspace: {ws.Name}).")
                        : $"main is at @{seen}; building once it has been quiet for {QuietPeriod.TotalSeconds:0} s.";
                }
                catch (Exception e) when (e is EvviLixException or HttpRequestException or TaskCanceledException or IOException)
                {
                    shell.DevModeState = "Could not check main: " + e.Message;
                }
            }
            // Stop cancels the delay, which ends the loop.
            try { await Task.Delay(PollInterval, ct); } catch (TaskCanceledException) { break; }
        }
    }

    private async Task Build(ulong change)
    {
        var cancel = new CancellationTokenSource();
        // Build runs synchronously up to its first await, so building and buildingChange are
        // already set when Watch reads them for the status just after starting it.
        building = cancel;
        buildingChange = change;
        var task = new BackgroundTaskVm($"Development build of main @{change}", cancel.Cancel);
        shell.AddBackgroundTask(task);
        var partial = Path.Combine(BuildsRoot, ".partial-" + change);
        try
        {
            // The build's commands run with the server's agent environment.
            var env = shell.Server.AgentEnvironment();
            var evvilix = EvviLixExe.Find() ?? throw new EvviLixException("unreachable", "the evvilix executable was not found beside the app");
            var home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);

            Begin(task, 1, "Getting main @" + change, 0.02);
            // Either metadata folder means the development-mode workspace already exists,
            // including one created under the former name.
            if (!Directory.Exists(Path.Combine(SourceRoot, ".evvilix"))
                && !Directory.Exists(Path.Combine(SourceRoot, ".stratum")))
            {
                Directory.CreateDirectory(Home);   // the workspace is created from Home, so it must exist
                await Run(task, evvilix, ["--server", shell.Server.BaseUrl, "workspace", "create", SourceRoot,
                    "--repo", Repo, "--branch", Branch, "--name", "evvilix-devmode"], Home, env, CancellationToken.None);
            }
            // Workspace creation and sync are not cancellable; a cancel is only noticed at the
            // check that follows.
            await Run(task, evvilix, ["sync", "@" + change], SourceRoot, env, CancellationToken.None);

            // Checked here because the sync above cannot be interrupted, and the steps after it
            // are the long ones.
            cancel.Token.ThrowIfCancellationRequested();
            var props = Path.Combine(SourceRoot, "gui", "EvviLix.Desktop", "Directory.Build.props");
            var xml = await File.ReadAllTextAsync(props);
            var version = Regex.Match(xml, @"<Version>([^<]+)</Version>").Groups[1].Value;
            task.Title = $"Development build {version} @{change}";

            Begin(task, 2, "Building the evvilix command line (cargo)", 0.10);
            var cargo = Tool("cargo", Path.Combine(home, ".cargo", "bin"));
            await Run(task, cargo, ["build", "--release", "-p", "evvilix", "--color", "never"],
                SourceRoot, new Dictionary<string, string>(env) { ["CARGO_TERM_PROGRESS_WHEN"] = "never" },
                cancel.Token, 0.10, 0.55);

            // A partial output left over from an earlier attempt goes first.
            Begin(task, 3, "Building the desktop app (dotnet publish)", 0.55);
            // A leftover from an earlier attempt at the same change would otherwise mix into this
            // publish output.
            if (Directory.Exists(partial)) Directory.Delete(partial, true);
            var programFiles = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
            var dotnet = Tool("dotnet", Path.Combine(programFiles, "dotnet"));
            await Run(task, dotnet,
            [
                "publish", Path.Combine(SourceRoot, "gui", "EvviLix.Desktop", "src", "EvviLix.Desktop", "EvviLix.Desktop.csproj"),
                "-c", "Release", "-o", partial, "--nologo", "--disable-build-servers", "-nodeReuse:false",
            ], SourceRoot, new Dictionary<string, string>(env)
            {
                ["DOTNET_CLI_TELEMETRY_OPTOUT"] = "1",
                ["DOTNET_NOLOGO"] = "1",
            }, cancel.Token, 0.55, 0.95);

            Begin(task, 4, "Finishing the build", 0.95);
            cancel.Token.ThrowIfCancellationRequested();
            var cliExe = OperatingSystem.IsWindows() ? "evvilix.exe" : "evvilix";
            // The command line is copied into the publish output so one build folder holds both
            // programs.
            File.Copy(Path.Combine(SourceRoot, "target", "release", cliExe), Path.Combine(partial, cliExe), overwrite: true);
            var title = "";
            try
            {
                // The title is optional: it stays empty if the change is not among the latest 50
                // or the server cannot be reached.
                var log = await shell.Server.Changes(Repo, Branch, 50);
                title = log.FirstOrDefault(c => c.Number == change)?.Title ?? "";
            }
            catch (Exception e) when (e is EvviLixException or HttpRequestException) { }
            var markerFile = Path.Combine(partial, MarkerFile);
            var markerJson = JsonSerializer.Serialize(new { version, change, title, built = DateTime.UtcNow });
            await File.WriteAllTextAsync(markerFile, markerJson);
            var folder = Path.Combine(BuildsRoot, $"{version}-{change}");
            var isRunning = IsRunningBuild(folder);
            if (!isRunning && Directory.Exists(folder)) Directory.Delete(folder, true);
            // The marker is written before the move, so a folder named version-change always holds
            // a finished build. For example, 1.4.2 at change 318 becomes "1.4.2-318".
            if (!isRunning) Directory.Move(partial, folder);
            Prune();

            var exe = Path.Combine(folder, OperatingSystem.IsWindows() ? "EvviLixDesktop.exe" : "EvviLixDesktop");
            // built only advances after a complete build, so a failed or cancelled build leaves
            // the previous number in place.
            built = change;
            shell.DevModeState = $"Built main @{change}. Watching {Repo} for the next change.";
            task.End("done", $"Built {version} @{change}: {folder}");
            shell.DevBuildReady(new DevBuild(version, change, title, exe));
        }
        catch (OperationCanceledException)
        {
            task.End("cancelled", seen > change ? $"Superseded by @{seen}: a newer change landed on main." : "Cancelled.");
            // A cancel with no newer change is treated like a failure, so the same change is not
            // rebuilt on the next poll.
            if (seen <= change) failed = change;   // a newer change retries on its own
        }
        catch (Exception e)
        {
            failed = change;
            task.End("failed", e.Message);
        }
        finally
        {
            // On success the partial folder has already been moved, so this only removes the
            // leftovers of a failed or cancelled build.
            building = null;
            try { if (Directory.Exists(partial)) Directory.Delete(partial, true); }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
        }
    }

    private static void Begin(BackgroundTaskVm task, int step, string what, double progress)
    {
        // For example, step 2 shows "2 of 4 · Building the evvilix command line (cargo)".
        task.Step = $"{step} of 4 · {what}";
        task.Progress = progress;
        task.AddLine("== " + what);
    }

    /// A tool by name: PATH first, then the usual install place; nothing downloads or installs on its own.
    private static string Tool(string name, string usual)
    {
        var exes = OperatingSystem.IsWindows() ? name + ".exe" : name;
        var path = Environment.GetEnvironmentVariable("PATH") ?? "";
        // The usual install folder is tried only after every PATH entry.
        foreach (var dir in path.Split(Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries).Append(usual))
            if (File.Exists(Path.Combine(dir, exes))) return Path.Combine(dir, exes);
        throw new EvviLixException("not_found", name + " was not found on PATH or in " + usual);
    }

    /// Run a build program with the given environment, its output streamed to the task with a reading phase.
    private static async Task Run(BackgroundTaskVm task, string exe, string[] args, string cwd,
        IReadOnlyDictionary<string, string> env, CancellationToken ct, double from = 0, double to = 0)
    {
        var si = new ProcessStartInfo(exe)
        {
            UseShellExecute = false, CreateNoWindow = true, WorkingDirectory = cwd,
            RedirectStandardOutput = true, RedirectStandardError = true, RedirectStandardInput = true,
            StandardOutputEncoding = Encoding.UTF8, StandardErrorEncoding = Encoding.UTF8,
        };
        foreach (var a in args) si.ArgumentList.Add(a);
        // A build does not inherit the CLAUDE* variables of the environment this app runs in.
        foreach (var key in si.Environment.Keys.Where(k => k.StartsWith("CLAUDE", StringComparison.OrdinalIgnoreCase)).ToList())
            si.Environment.Remove(key);
        // The given environment is applied after the CLAUDE* removal and overrides inherited
        // values of the same name.
        foreach (var (key, value) in env) si.Environment[key] = value;   // the build's own identity wins
        task.AddLine("> " + Path.GetFileNameWithoutExtension(exe) + " " + string.Join(' ', args));
        using var p = new Process { StartInfo = si, EnableRaisingEvents = true };
        int lines = 0;
        void line(string? text)
        {
            if (text == null) return;
            // Output events arrive off the UI thread, so the task is updated only through the
            // dispatcher.
            Dispatcher.UIThread.Post(() =>
            {
                task.AddLine(text);
                // Progress approaches `to` but never reaches it: from 0.10 to 0.55, after 150
                // lines it is 0.10 + 0.45 × (1 − e⁻¹) ≈ 0.38, and after 300 lines ≈ 0.49.
                if (to > from) task.Progress = from + (to - from) * (1 - Math.Exp(-(++lines) / 150d));
            });
        }
        p.OutputDataReceived += (_, e) => line(e.Data);
        p.ErrorDataReceived += (_, e) => line(e.Data);
        p.Start();
        // Closing stdin means a tool that asks for input sees end of input instead of hanging.
        p.StandardInput.Close();
        p.BeginOutputReadLine();
        p.BeginErrorReadLine();
        // Cancelling kills the whole process tree, and the wait still runs until the process has
        // exited, so nothing is left writing into the folder.
        using (ct.Register(() => { try { p.Kill(true); } catch (InvalidOperationException) { } catch (System.ComponentModel.Win32Exception) { } }))
            await p.WaitForExitAsync(CancellationToken.None);
        ct.ThrowIfCancellationRequested();
        // The event handlers push the lines to the task after the exit event; let them drain first.
        if (p.ExitCode != 0) { await Task.Delay(100); throw new EvviLixException("failed", $"{Path.GetFileNameWithoutExtension(exe)} exited with code {p.ExitCode}: {task.Detail}"); }
    }

    /// True when folder is the build this process runs from.
    private static bool IsRunningBuild(string folder) =>
        string.Equals(Path.GetFullPath(folder).TrimEnd(Path.DirectorySeparatorChar),
            Path.GetFullPath(AppContext.BaseDirectory).TrimEnd(Path.DirectorySeparatorChar), StringComparison.OrdinalIgnoreCase);

    private static void Prune()
    {
        var builds = Directory.GetDirectories(BuildsRoot)
            .Select(d => (Path: d, m: Regex.Match(Path.GetFileName(d), @"^\d+\.\d+\.\d+-(\d+)$")))
            .Where(b => b.m.Success)
            .OrderByDescending(b => ulong.Parse(b.m.Groups[1].Value))
            .Skip(3);
        foreach (var b in builds)
        {
            // The build this process runs from is never deleted, even when it falls outside the
            // newest three.
            if (IsRunningBuild(b.Path)) continue;
            try { Directory.Delete(b.Path, true); }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
        }
    }
}

public sealed record DevBuild(string Version, ulong Change, string Title, string App);
