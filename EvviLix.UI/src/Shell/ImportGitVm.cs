using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Text.RegularExpressions;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using EvviLix.Client;

namespace EvviLix.UI.Shell;

/// <summary>The Git import wizard: choose a folder, check the repositories it
/// contains, choose a depot, import. Each local repository goes to the server
/// as a git bundle; Forgejo repositories are cloned by the server itself.</summary>
public sealed partial class ImportGitVm : ObservableObject
{
    private readonly ServerClient server;
    private CancellationTokenSource? cts;

    [ObservableProperty] private string folder;
    public ObservableCollection<GitRepoRowVm> Repos { get; } = new();
    /// <summary>Extra branches and tags live on the remote-tracking refs that
    /// every clone leaves behind; importing them keeps the server's
    /// Branches/Compare picker from offering only the default branch.</summary>
    [ObservableProperty] private bool includeRemotes = true;

    /// <summary>The destination: an existing depot, or New depot… typed below.
    /// A new depot is never created just because someone picked its name:
    /// Next does that, only once the imports can actually start.</summary>
    [ObservableProperty] private string? depot;
    /// <summary>Offered in the dropdown; the last entry is New depot….</summary>
    public ObservableCollection<string> DepotChoices { get; } = new();
    /// <summary>
    /// Loaded once in Load. Revalidate checks name clashes in an existing depot against it.
    /// </summary>
    private List<RepoRec> serverRepos = new();
    [ObservableProperty] private string newDepotName = "";
    [ObservableProperty] private string newDepotDescription = "";
    [ObservableProperty] private string message = "";
    [ObservableProperty] private string gitVersion = "";
    /// <summary>1 folder, 2 where, 3 importing and the result.</summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(CanContinue))]
    private int step = 1;

    /// <summary>True while a scan or a Forgejo connect is in flight.
    /// This is not an import in progress.</summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(CanContinue))]
    private bool busy;

    /// <summary>True while the imports are running; Back is disabled then.</summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(CanContinue))]
    private bool running;

    /// <summary>True once every import has ended, for better or worse:
    /// Next then reads Close, and per-repo detail is in the log pane.</summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(CanContinue))]
    private bool finished;

    [ObservableProperty] private double progress;
    [ObservableProperty] private string progressText = "";

    /// <summary>Repositories carried over, so the caller can
    /// open the depot they went into when the wizard closes.</summary>
    public List<string> Imported { get; } = new();

    /// <summary>The repository on the right; its captured output is shown.</summary>
    [ObservableProperty] private GitRepoRowVm? selectedRepo;

    /// <summary>Raised to close the wizard.</summary>
    public event Action? Done;

    public ImportGitVm(ServerClient server)
    {
        this.server = server;
        Repos.CollectionChanged += (_, _) =>
        {
            OnPropertyChanged(nameof(HasRepositories));
            OnPropertyChanged(nameof(CanContinue));
        };
        // In the browser there is no user profile, so the default folder becomes "source".
        var home = OperatingSystem.IsBrowser() ? "" :
            Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        folder = Path.Combine(home, "source");
    }

    /// <summary>
    /// A name that passes the depot-name pattern cannot equal NewDepotChoice, because the pattern
    /// allows neither a space nor '…'.
    /// </summary>
    public bool IsNewDepot => Depot == NewDepotChoice;
    /// <summary>
    /// The typed name is trimmed here, so validation and creation use the same string.
    /// </summary>
    public string TargetDepot => IsNewDepot ? NewDepotName.Trim() : Depot ?? "";

    /// <summary>The other value Depot can hold: creating one is what this
    /// wizard is for, so it stays a choice, not a separate place to go.</summary>
    public const string NewDepotChoice = "New depot…";
    public int PickedCount => Repos.Count(r => r.Picked);

    /// <summary>True once at least one repository was found.</summary>
    public bool HasRepositories => Repos.Count > 0;

    public string PickedText => Repos.Count == 0 ? "No repositories listed"
        : $"{PickedCount} of {Repos.Count} repositories selected";

    public bool IsStep1 => Step == 1;
    public bool IsStep2 => Step == 2;
    public bool IsStep3 => Step == 3;
    public bool CanBack => Step > 1 && !Running && !Finished;

    /// <summary>
    /// On step 3, Next is enabled only once every import has ended. Before that it needs at least
    /// one picked row.
    /// </summary>
    public bool CanContinue => !Busy && !Running && (Step == 3 ? Finished : PickedCount > 0);

    public string NextText => Step switch { 1 => "Next", 2 => "Import", _ => Finished ? "Close" : "Importing…" };

    public string SelectedLog => SelectedRepo?.Log ?? "";

    partial void OnDepotChanged(string? value)
    {
        OnPropertyChanged(nameof(IsNewDepot));
        Revalidate();
    }

    partial void OnNewDepotNameChanged(string value) => Revalidate();

    partial void OnRunningChanged(bool value) => OnPropertyChanged(nameof(CanBack));

    partial void OnFinishedChanged(bool value)
    {
        OnPropertyChanged(nameof(NextText));
        OnPropertyChanged(nameof(CanBack));
    }

    partial void OnStepChanged(int value)
    {
        OnPropertyChanged(nameof(IsStep1));
        OnPropertyChanged(nameof(IsStep2));
        OnPropertyChanged(nameof(IsStep3));
        OnPropertyChanged(nameof(CanBack));
        OnPropertyChanged(nameof(NextText));
    }

    partial void OnSelectedRepoChanged(GitRepoRowVm? value) => OnPropertyChanged(nameof(SelectedLog));

    internal void RowChanged(GitRepoRowVm row)
    {
        OnPropertyChanged(nameof(CanContinue));
        OnPropertyChanged(nameof(PickedCount));
        OnPropertyChanged(nameof(PickedText));
        if (row == SelectedRepo) OnPropertyChanged(nameof(SelectedLog));
    }

    /// <summary>Checks for git, collects the destination depots, and
    /// scans the folder: all at once, when the path is already a
    /// folder, so someone who pastes a path into the box does not have
    /// to know to press Scan afterwards.</summary>
    public async Task Load()
    {
        // RunGit returns "" on any failure, so an empty version string means git could not be run.
        var git = await Task.Run(() => RunGit(null, "--version").Trim());
        GitVersion = git;
        // The server imports without git on its end; without a local git
        // this wizard cannot read the refs and there is nothing to show.
        if (GitVersion == "") Message = "git was not found on PATH. Install Git for Windows (or add git to PATH) and open this wizard again.";
        var depots = await server.Depots();
        serverRepos = await server.Repos();
        DepotChoices.Clear();
        foreach (var depot in depots) DepotChoices.Add(depot.Name);
        DepotChoices.Add(NewDepotChoice);
        // Default to New depot… only when there is nothing to import into.
        Depot ??= DepotChoices[0];
        if (Directory.Exists(Folder)) await Scan();
    }

    [RelayCommand]
    public async Task Scan()
    {
        Message = "";
        if (!Directory.Exists(Folder)) { Message = Folder + " is not a folder"; return; }
        Busy = true;
        try
        {
            // Directory enumeration is the slow part over wslpath or a slow network.
            var found = await Task.Run(() => FindRepos(Folder, 2).ToList());
            Repos.Clear();
            foreach (var path in found.OrderBy(p => p, StringComparer.OrdinalIgnoreCase))
                Repos.Add(new GitRepoRowVm(this, path, SuggestName(path)));
            OnPropertyChanged(nameof(PickedText));
            OnPropertyChanged(nameof(PickedCount));
            if (Repos.Count == 0) Message = "No git repositories in this folder or the two levels below it.";
            // Four git invocations per repository: four repositories at a
            // time instead of the wall-clock they cost one after another.
            await Parallel.ForEachAsync(Repos.ToList(),
                new ParallelOptions { MaxDegreeOfParallelism = 4 }, async (r, _) =>
            {
                // symbolic-ref fails on a detached HEAD. RunGit then gives "", and the default
                // branch is left out of the facts.
                var head = RunGit(r.Path, "symbolic-ref", "--short", "HEAD").Trim();
                var heads = RunGit(r.Path, "for-each-ref", "--format=%(refname)", "refs/heads")
                    .Split('\n', StringSplitOptions.RemoveEmptyEntries).Length;
                var remotes = RunGit(r.Path, "for-each-ref", "--format=%(refname)", "refs/remotes")
                    .Split('\n', StringSplitOptions.RemoveEmptyEntries).Count(x => !x.EndsWith("/HEAD"));
                var counted = RunGit(r.Path, "rev-list", "--all", "--count").Trim();
                // Rows are bound to the view, so their fields are set on the UI thread. The git
                // calls above run on pool threads.
                await Dispatcher.UIThread.InvokeAsync(() =>
                {
                    r.DefaultBranch = head;
                    r.Facts = heads == 0
                        ? "no branches (empty repository)"
                        : $"{counted} commits · {heads} branch{(heads == 1 ? "" : "es")}"
                          + (remotes > 0 ? $" · {remotes} remote" : "")
                          + (head != "" ? " · default " + head : "");
                    // A repository counts as empty only with no local and no remote-tracking
                    // branches. Status "empty" keeps it out of PickAll and makes Revalidate report
                    // it.
                    if (heads == 0 && remotes == 0) { r.Picked = false; r.Status = "empty"; }
                });
            });
            Revalidate();
        }
        finally { Busy = false; }
    }

    [RelayCommand]
    private void PickAll() { foreach (var r in Repos) r.Picked = r.Status != "empty"; }

    [RelayCommand]
    private void PickNone() { foreach (var r in Repos) r.Picked = false; }

    /// <summary>A .git directory or file means this folder is a repository;
    /// otherwise descend, but only <paramref name="depth"/> more times, and
    /// never into another repository's own .git or into node_modules-scale
    /// noise, which would otherwise take minutes on a real source tree.</summary>
    public static IEnumerable<string> FindRepos(string dir, int depth)
    {
        // The descent stops at a repository, so repositories nested inside a found one are not
        // listed.
        if (IsGitRepo(dir)) { yield return dir; yield break; }
        if (depth == 0) yield break;
        string[] dirs;
        // A directory that cannot be read is skipped without a message.
        try { dirs = Directory.GetDirectories(dir); } catch { yield break; }
        foreach (var d in dirs)
        {
            var name = Path.GetFileName(d);
            // The leading-dot rule also covers .git itself.
            if (name.StartsWith('.')
                || name == "node_modules" || name == "target" || name == "bin" || name == "obj") continue;
            foreach (var found in FindRepos(d, depth - 1)) yield return found;
        }
    }

    /// <summary>A worktree, a server-side bare repository, or a submodule
    /// gitdir: anything git itself would open.</summary>
    private static bool IsGitRepo(string d) =>
        Directory.Exists(Path.Combine(d, ".git")) || File.Exists(Path.Combine(d, ".git"))
        || (File.Exists(Path.Combine(d, "HEAD")) && Directory.Exists(Path.Combine(d, "objects"))
            && Directory.Exists(Path.Combine(d, "refs")));

    /// <summary>The repository's folder name, lowercased to the name rules.</summary>
    public static string SuggestName(string path)
    {
        var name = Path.GetFileName(path.TrimEnd('/', '\\'));
        if (name.EndsWith(".git", StringComparison.OrdinalIgnoreCase)) name = name[..^4];
        // For example, "My Repo!.git" becomes "my repo!", then "my-repo-", then "my-repo". A name
        // such as "!!!" ends up empty and becomes "repo".
        name = Regex.Replace(name.ToLowerInvariant(), @"[^a-z0-9._-]+", "-").Trim('-', '.');
        return name == "" ? "repo" : name;
    }

    // ——— step between: where everything goes ———

    /// <summary>Explains each repository's row: blank when it goes in,
    /// otherwise why not, and what is already on the server when the name
    /// is taken. A new depot has nothing to clash with.</summary>
    public void Revalidate()
    {
        // Only picked rows with valid names reach names.Add, because the condition chain stops at
        // the first rule that fails. Matching ignores case, so "Foo" and "foo" clash.
        var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var r in Repos)
        {
            // A repository that is being imported, or has been, keeps the
            // outcome it finished with; only the ones about to be planned
            // are revalidated against the chosen depot.
            if (Running || r.State is "done" or "failed" or "importing" or "uploading" or "bundling" or "queued") continue;
            if (r.Status == "empty") { r.Problem = "empty repository: nothing to import"; continue; }
            // "?" stands in for the depot until one is named, so the target still renders.
            r.Target = "//" + (TargetDepot == "" ? "?" : TargetDepot) + "/" + r.Name;
            r.Problem = !r.Picked ? "" :
                !Regex.IsMatch(r.Name, @"^[A-Za-z0-9][A-Za-z0-9._-]*$") ? "name: letters, digits, '.', '-', '_'" :
                !names.Add(r.Name) ? "two repos have this name" :
                !IsNewDepot && serverRepos.Any(x => x.Depot == TargetDepot
                    && x.Name.Equals(r.Name, StringComparison.OrdinalIgnoreCase))
                    ? "exists in this depot: imported only if it is empty" : "";
        }
    }

    /// <summary>Back is disabled while an import is running.</summary>
    [RelayCommand]
    private void Back()
    {
        if (Step > 1 && !Running) Step--;
    }

    /// <summary>Next runs the wizard: folder → destination → import.
    /// Close is the same button pressed again, once every import has ended.</summary>
    [RelayCommand]
    private Task Next() => Step switch
    {
        1 => GoDestination(),
        2 => StartImport(),
        _ => Finished || !Running ? Close() : Task.CompletedTask,
    };

    private Task GoDestination()
    {
        Message = "";
        // A Forgejo import is cloned by the server, so only the folder source needs local git.
        if (GitVersion == "" && !FromForgejo) { Message = "git was not found on PATH."; return Task.CompletedTask; }
        if (PickedCount == 0) { Message = "Pick at least one repository."; return Task.CompletedTask; }
        Revalidate();
        Step = 2;
        return Task.CompletedTask;
    }

    private Task Close()
    {
        Done?.Invoke();
        return Task.CompletedTask;
    }

    /// <summary>Bound to Escape: stops after the repository being imported;
    /// once every import has ended there is nothing left to stop, so it just
    /// closes like Close.</summary>
    [RelayCommand]
    private void Cancel()
    {
        if (Running) { cts?.Cancel(); Message = "Stopping after the current repository…"; return; }
        Done?.Invoke();
    }

    // ——— step 3: make the depot, then send each repository ———

    public async Task StartImport()
    {
        Message = "";
        Revalidate();
        string depotName = TargetDepot;
        if (!Regex.IsMatch(depotName, @"^[A-Za-z0-9][A-Za-z0-9._-]*$"))
        { Message = "Give the depot a name (letters, digits, '.', '-', '_')."; return; }
        var picked = Repos.Where(r => r.Picked).ToList();
        // The "exists" warning is allowed through on purpose; every other problem on a picked row
        // stops the import.
        var bad = picked.FirstOrDefault(r => r.Problem != "" && !r.Problem.StartsWith("exists"));
        if (bad != null) { Message = bad.Name + ": " + bad.Problem; return; }
        if (picked.Count == 0) { Message = "Pick at least one repository."; return; }
        // Make the destination only now, when the repositories are known to
        // be able to go into it. A cancelled or empty wizard must
        // not leave a depot behind.
        try
        {
            if (IsNewDepot)
            {
                // The depot list is fetched again because the one from Load can be out of date by
                // now.
                if ((await server.Depots()).Any(d => d.Name == depotName))
                { Message = "//" + depotName + " already exists: pick it from the list instead."; return; }
                await server.DepotCreate(depotName, NewDepotDescription.Trim());
            }
        }
        catch (EvviLixException e) { Message = e.Message; return; }

        // From here the wizard stays on screen until every repository has
        // an outcome of its own.
        Step = 3;
        Running = true;
        cts = new CancellationTokenSource();
        int done = 0;
        // Every picked row is marked waiting first, so the whole queue shows before the first
        // import begins.
        foreach (var r in picked) { r.State = "waiting"; r.Status = "waiting"; }
        foreach (var r in picked)
        {
            // Cancellation is checked between repositories. The rest are marked skipped instead of
            // the loop breaking, so every picked row ends with an outcome.
            if (cts.IsCancellationRequested) { r.State = "skipped"; r.Status = "not imported (stopped)"; continue; }
            SelectedRepo = r;
            ProgressText = $"Importing {done + 1} of {picked.Count}: {r.Name}";
            await ImportOne(r, depotName, cts.Token);
            done++;
            // Progress counts finished repositories, whatever their outcome. For example, 2 of 3
            // gives 66.7.
            Progress = 100.0 * done / picked.Count;
        }
        int imported = picked.Count(r => r.State == "done"), failed = picked.Count(r => r.State == "failed");
        ProgressText = $"Imported {imported} of {picked.Count} into //{depotName}"
            + (failed > 0 ? $" · {failed} failed (select one to see why)" : "");
        Running = false;
        Finished = true;
    }

    /// <summary>Builds the bundle locally (or has the server clone from
    /// Forgejo), lets the server import it, and reports the outcome in the
    /// <see cref="GitRepoRowVm"/> shown on step 3.</summary>
    private async Task ImportOne(GitRepoRowVm r, string depotName, CancellationToken ct)
    {
        // The process id plus a GUID keeps the file unique across wizards and processes. The
        // finally below deletes it.
        var bundle = Path.Combine(Path.GetTempPath(),
            $"evvilix-import-{Environment.ProcessId}-{Guid.NewGuid():N}.bundle");
        try
        {
            ImportJob job;
            if (r.IsForgejo)
                job = await StartForgejoJob(r, depotName, ct);
            else
            {
                r.State = "bundling"; r.Status = "packing history (git bundle)…";
                // --all bundles every ref, remote-tracking refs included. RunGitChecked returns
                // null on success and the error text otherwise.
                var built = await Task.Run(() => RunGitChecked(r.Path, "bundle", "create", "-q", bundle, "--all"), ct);
                if (built != null) throw new EvviLixException("invalid", built);
                // Shown in whole KB. For example, 5,000,000 bytes shows as 4,882 KB.
                var kb = new FileInfo(bundle).Length / 1024;
                r.State = "uploading"; r.Status = $"uploading {kb:N0} KB…";
                job = await server.ImportGit("//" + depotName + "/" + r.Name, r.Path,
                    IncludeRemotes, r.DefaultBranch, NewDepotDescription.Trim(), bundle, ct);
            }
            r.State = "importing"; r.Status = "importing on the server…";
            // The server is polled every 400 ms until the job leaves queued and running. The log
            // is refreshed on each pass.
            while (job.State is "queued" or "running")
            {
                await Task.Delay(400);
                job = await server.ImportJob(job.Id);
                r.Log = string.Join("\n", job.Log);
                // While running, the newest log line doubles as the row's status.
                if (job.State == "running" && job.Log.LastOrDefault() is { } note) r.Status = note.Trim();
            }
            r.Log = string.Join("\n", job.Log);
            if (job.State == "done")
            { r.State = "done"; r.Status = $"{job.Changes} changes · {job.Branches} branch{(job.Branches == 1 ? "" : "es")}"; Imported.Add(job.Repo); }
            else { r.State = "failed"; r.Status = job.Error; }
        }
        catch (OperationCanceledException) { r.State = "skipped"; r.Status = "not imported (stopped)"; }
        catch (EvviLixException e) { r.State = "failed"; r.Status = e.Message; r.Log += (r.Log == "" ? "" : "\n") + e.Message; }
        catch (Exception e) { r.State = "failed"; r.Status = e.Message; }
        finally { try { File.Delete(bundle); } catch { } }
    }

    /// <summary>Runs git, returning standard output, or "" on any failure.
    /// Quiet: several call sites probe optional refs whose absence is normal.</summary>
    private static string RunGit(string? dir, params string[] args)
    {
        try
        {
            var psi = new ProcessStartInfo("git")
            {
                RedirectStandardOutput = true, RedirectStandardError = true,
                UseShellExecute = false, CreateNoWindow = true,
            };
            // -C makes git act as if started in that folder. ArgumentList passes each argument as
            // one item, so paths with spaces need no quoting.
            if (dir != null) { psi.ArgumentList.Add("-C"); psi.ArgumentList.Add(dir); }
            foreach (var a in args) psi.ArgumentList.Add(a);
            using var p = Process.Start(psi)!;
            var output = p.StandardOutput.ReadToEndAsync();
            // Standard error is drained even though it is never read, so git cannot block on a
            // full stderr pipe. Both streams are read asynchronously before WaitForExit for the
            // same reason.
            p.StandardError.ReadToEndAsync();
            p.WaitForExit();
            return p.ExitCode == 0 ? output.Result : "";
        }
        catch { return ""; }
    }

    /// <summary>Runs git where failure has a cause worth reporting: null on
    /// success, otherwise the command and its stderr.</summary>
    private static string? RunGitChecked(string dir, params string[] args)
    {
        try
        {
            var psi = new ProcessStartInfo("git")
            {
                RedirectStandardOutput = true, RedirectStandardError = true,
                UseShellExecute = false, CreateNoWindow = true,
            };
            psi.ArgumentList.Add("-C"); psi.ArgumentList.Add(dir);
            foreach (var a in args) psi.ArgumentList.Add(a);
            using var p = Process.Start(psi)!;
            // Standard output is drained and discarded for the same reason. Only stderr is kept,
            // for the message.
            p.StandardOutput.ReadToEndAsync();
            var err = p.StandardError.ReadToEndAsync();
            p.WaitForExit();
            // args[0] is the git subcommand, so a failed bundle reads "git bundle: " followed by
            // git's own stderr.
            return p.ExitCode == 0 ? null : "git " + args[0] + ": " + err.Result.Trim();
        }
        catch (Exception e) { return "cannot run git: " + e.Message; }
    }

    // ——— Forgejo ———

    /// <summary>Called when the server answers with a certificate hash the
    /// client does not have recorded: must show what was confirmed about it
    /// and return whether to continue. Without a handler, the certificate
    /// is declined.</summary>
    internal Func<string, string, Task<bool>>? AskCertificate { get; set; }

    /// <summary>Remembers the last server address across instances of the
    /// wizard, so opening it twice does not start from an empty field.
    /// Never the token.</summary>
    private static string lastForgejoUrl = "";
    /// <summary>What the last successful connect ran against, so the owner
    /// dropdown can list again on change.</summary>
    private string? connectedUrl;

    /// <summary>Replacing the owner list programmatically must not look like
    /// a choice and connect by itself.</summary>
    private bool settingOwners;

    [ObservableProperty] private bool fromForgejo;
    public bool FromFolder { get => !FromForgejo; set => FromForgejo = !value; }
    [ObservableProperty] private string forgejoUrl = lastForgejoUrl;
    [ObservableProperty] private string forgejoToken = "";
    /// <summary>Only Everything until a connect succeeds; then also the
    /// owners the server lists for the token.</summary>
    public ObservableCollection<string> ForgejoOwners { get; } = new() { AllOwners };
    [ObservableProperty] private string forgejoOwner = AllOwners;
    [ObservableProperty] private string forgejoStatus = "Not connected.";

    /// <summary>The token and accepted certificate of the last successful
    /// connect, so the imports use what was confirmed there.</summary>
    private string connectedToken = "", connectedCertificate = "";

    /// <summary>What the owners dropdown shows before connecting: the list
    /// comes from the server, so until then there is only the default.</summary>
    public const string AllOwners = "Everything the token can see";

    partial void OnFromForgejoChanged(bool value)
    {
        OnPropertyChanged(nameof(FromFolder));
        Message = "";
        Repos.Clear();
        OnPropertyChanged(nameof(PickedText));
        OnPropertyChanged(nameof(PickedCount));
        // Switching back to the folder source rescans, because the Forgejo rows were cleared.
        if (!value && Directory.Exists(Folder)) _ = Scan();
    }

    partial void OnForgejoOwnerChanged(string value)
    {
        // A changed owner relists only after a successful connect, never during one, and never
        // while the list is refilled in code.
        if (!settingOwners && connectedUrl != null && !Busy) _ = ConnectForgejo();
    }

    [RelayCommand]
    public async Task ConnectForgejo()
    {
        Message = "";
        if (ForgejoUrl.Trim() == "") { Message = "Enter the Forgejo server's address, e.g. https://forge.example.com"; return; }
        Busy = true;
        ForgejoStatus = "Connecting…";
        try
        {
            // The Everything entry maps to an empty owner.
            var owner = ForgejoOwner is null or AllOwners ? "" : ForgejoOwner;
            var url = ForgejoUrl.Trim();
            var token = ForgejoToken.Trim();
            // Whatever was connected to before is gone: an attempt that
            // fails must not leave the old owners' repositories on screen.
            var cert = url == connectedUrl ? connectedCertificate : "";
            connectedUrl = null;
            connectedToken = connectedCertificate = "";
            Repos.Clear();
            OnPropertyChanged(nameof(PickedText));
            OnPropertyChanged(nameof(PickedCount));
            Revalidate();
            var listing = await server.ForgejoBrowse(url, token, owner, CancellationToken.None, cert);
            var challenge = listing.Certificate;
            if (!string.IsNullOrEmpty(challenge))
            {
                if (AskCertificate == null || !await AskCertificate(listing.Url, challenge))
                {
                    ForgejoStatus = "Certificate declined. Disconnected.";
                    return;
                }
                cert = challenge;
                // The second browse carries the accepted hash. If the server still answers with a
                // challenge, the certificate changed between the two calls, and the connect fails
                // instead of asking again.
                listing = await server.ForgejoBrowse(url, token, owner, CancellationToken.None, cert);
                if (!string.IsNullOrEmpty(listing.Certificate))
                    throw new EvviLixException("invalid", "Forgejo certificate changed. Connect again.");
            }

            // The server's normalised address replaces what was typed. Imports, the owner
            // reconnect and the remembered address all use it.
            connectedUrl = listing.Url;
            connectedToken = token;
            connectedCertificate = cert;
            // Static, so it outlives this wizard instance. The token is never kept this way.
            lastForgejoUrl = listing.Url;
            ForgejoUrl = listing.Url;
            // Refilling the owner list sets ForgejoOwner. Without this flag, OnForgejoOwnerChanged
            // would start another connect from inside this one. The finally clears the flag even
            // if the refill throws.
            settingOwners = true;
            try
            {
                // The selection is captured before the list is cleared, so it can be restored if
                // the server still lists that owner.
                var chosen = ForgejoOwner;
                ForgejoOwners.Clear();
                ForgejoOwners.Add(AllOwners);
                foreach (var o in listing.Owners) ForgejoOwners.Add(o.Name);
                ForgejoOwner = chosen is not null && ForgejoOwners.Contains(chosen) ? chosen : AllOwners;
            }
            finally { settingOwners = false; }

            Repos.Clear();
            // Two repositories under different owners can have the same name:
            // each then gets its owner's name in front.
            var taken = listing.Repos.GroupBy(r => SuggestName(r.Name), StringComparer.OrdinalIgnoreCase)
                .Where(g => g.Count() > 1).Select(g => g.Key).ToHashSet(StringComparer.OrdinalIgnoreCase);
            foreach (var r in listing.Repos)
            {
                var name = SuggestName(r.Name);
                if (taken.Contains(name)) name = SuggestName(r.Owner + "-" + r.Name);
                var row = new GitRepoRowVm(this, r.FullName, name)
                {
                    ForgejoFullName = r.FullName, DefaultBranch = r.DefaultBranch, Facts = Facts(r),
                };
                // Empty repositories are listed but unpicked, and Revalidate and PickAll skip them
                // through the "empty" status.
                if (r.Empty) { row.Picked = false; row.Status = "empty"; }
                Repos.Add(row);
            }
            ForgejoStatus = $"{listing.Repos.Count} repositor{(listing.Repos.Count == 1 ? "y" : "ies")} on {listing.Url} · Forgejo {listing.Version}"
                + (listing.Login == "" ? " · no token: public repositories only" : " · signed in as " + listing.Login)
                + (listing.Truncated ? " · list cut at 5,000" : "");
            if (listing.Repos.Count == 0) Message = "The server lists no repositories for this token.";
            OnPropertyChanged(nameof(PickedText));
            OnPropertyChanged(nameof(PickedCount));
            Revalidate();
        }
        catch (EvviLixException e)
        {
            ForgejoStatus = "Not connected.";
            // An older server passes the certificate failure through
            // verbatim; newer ones answer with the hash to continue with.
            Message = e.Message.Contains("certificate verify failed", StringComparison.OrdinalIgnoreCase)
                ? "The EvviLix server rejected the Git server’s certificate without offering approval. Update the EvviLix server image or correct the Git server’s certificate, then reconnect."
                : e.Message;
        }
        finally { Busy = false; }
    }

    private static string Facts(ForgejoRepo r)
    {
        var parts = new List<string>();
        if (r.Empty) parts.Add("empty");
        else
        {
            if (r.DefaultBranch != "") parts.Add("default " + r.DefaultBranch);
            // For example, 1536 shows as "1.5 MB" and 900 as "900 KB".
            parts.Add(r.SizeKb >= 1024 ? $"{r.SizeKb / 1024.0:N1} MB" : $"{r.SizeKb:N0} KB");
        }
        if (r.Private) parts.Add("private");
        if (r.Fork) parts.Add("fork");
        if (r.Mirror) parts.Add("mirror");
        if (r.Archived) parts.Add("archived");
        return string.Join(" · ", parts);
    }

    private async Task<ImportJob> StartForgejoJob(GitRepoRowVm r, string depotName, CancellationToken ct)
    {
        r.State = "uploading"; r.Status = "the server is cloning from Forgejo…";
        // The token and certificate confirmed at the last successful connect are used, not the
        // fields as they stand now. Edits made after connecting therefore do not reach the import.
        var jobs = await server.ForgejoImport(connectedUrl ?? ForgejoUrl.Trim(), connectedToken,
            depotName, NewDepotDescription.Trim(),
            new List<ForgejoImportItem> { new(r.ForgejoFullName, r.Name, r.DefaultBranch) }, ct,
            connectedCertificate);
        // Exactly one item is sent, so the first job is the one for this row.
        return jobs[0];
    }
}
