using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Text.Json;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Avalonia;
using Avalonia.Media;
using EvviLix.Client;
using EvviLix.UI.Binder;
using EvviLix.UI.ViewModels;
using EvviLix.UI.Views;

namespace EvviLix.UI.Shell;

/// <summary>
/// The application shell (spec: binder-centred design):
///
///   binder tree │ centre (Changes | Diff | + viewer tabs) │ closeable bottom palette
///              ├────────────────────────────────────────────┤
///              │ commit ledger (agent repositories only)    │
///
/// Ledger and bottom palette share the lower area, so a repository with
/// an agent (Changes + Ledger) shows one full-width row, and Library/
/// Plain shows the palette spanning the same width. Opening a file adds a
/// document tab in the centre header; the grid/code lens switcher only
/// appears while the active tab is a grid. Diff and Files live in the
/// closeable, resizable bottom palette (GridSplitter on its top edge).
/// </summary>
public sealed partial class ShellViewModel : ObservableObject
{
    // ---- Repositories, branches and merges --------------------------

    [RelayCommand]
    private Task NewRepository(string depot = null) => Guard(async () =>
    {
        var depots = (await Server.Depots()).Select(d => d.Name).ToList();
        if (depots.Count == 0)
        {
            Say("Create a depot first (Depot ▸ New depot…)", true);
            return;
        }
        var v = await Ask(new FormSpec(
            "New repository",
            "A repository holds files and branches. It starts with a main branch. Choose Library for documents or Source for code; you can switch lenses at any time.",
            "Create",
            [
                new FormField("Depot", depot ?? depots.First(), depots, null, false, false, false, false),
                new FormField("Name", "", null, "e.g. flight-ctl", false, false, false, false),
                new FormField("Default lens", "Source", ["Source", "Library"], null, false, false, false, false),
            ]));
        if (v == null) return;

        // Repository paths take the form "//depot/name". A Library is created from the depot path
        // and the name separately.
        var path = "//" + v[0] + "/" + v[1].Trim();
        if (v[2] == "Library")
            await Server.CreateLibrary("//" + v[0], v[1].Trim());
        else
            await Server.RepoCreate(path);
        Say("Created " + path + " with branch main"
            + (binderDef.Source.StartsWith("generated") ? "" : ". Add it to binder.toml to place it in a section."), false);
        // Start rebuilds the binder, so the new node is only found after it completes.
        await Start();

        // Reveal and select the new repository in the binder.
        var node = Binder.SelectMany(p => p.Children).SelectMany(s => s.Children)
            .FirstOrDefault(n => n.Repo == path);
        if (node != null)
        {
            // Every section holding the node is expanded, so the selection is visible.
            foreach (var section in Binder.SelectMany(p => p.Children).Where(sec => sec.Children.Contains(node)))
                section.IsExpanded = true;
            SelectedNode = node;
        }
    });

    [RelayCommand]
    private Task NewBranch(BinderNodeVm target = null) => Guard(async () =>
    {
        // A lockstep workspace branches all its repositories together.
        if (target == null && Repo != null && Workspace?.MappingFor(Repo.Path) is { Lockstep: true }
            && await NewLockstepBranch())
            return;

        // This is reached for a non-lockstep workspace, or when NewLockstepBranch returns false:
        // the branch is then created in a single repository.
        var repo = target?.Repo ?? Repo?.Path;
        if (repo == null)
        {
            Say("Select a repository first", true);
            return;
        }
        var parents = (await Server.Branches(repo)).Select(b => b.Name).ToList();
        if (parents.Count == 0)
        {
            Say("No parent branch available", true);
            return;
        }
        // The order of preference is the target's own branch, then the current branch (only when
        // no target was given), then main, then the first branch. A repository entry passed as
        // target has no branch, so the current branch of some other repository is never used as
        // parent.
        var from = target?.Branch
            ?? (target == null ? Branch?.Name : null)
            ?? (parents.Contains("main") ? "main" : parents[0]);
        var v = await Ask(new FormSpec(
            "New branch",
            "Creates a managed branch of " + repo + ". It starts as a lazy copy of its parent at the parent's head.",
            "Create",
            [
                new FormField("Name", "", null, "e.g. feature/can-fd or release/1.1", false, false, false, false),
                new FormField("Type", "dev", ["dev", "release", "task"], null, false, false, false, false),
                new FormField("From", from, parents, null, false, false, false, false),
            ]));
        if (v == null) return;

        var created = await Server.BranchCreate(repo, v[0].Trim(), v[1], v[2], null);
        // Branches lists the shown repository's branches only, so another repository's branch is
        // not added there.
        Say("Created branch " + created.Name + " from " + v[2], false);
        if (Repo?.Path == repo)
            Branches.Add(created);

        // Binder entries of this repository list their branches again.
        foreach (var entry in Binder.SelectMany(p => p.Children).SelectMany(s => s.Children)
                     .Where(n => n.Repo == repo && n.Branch == null))
        {
            // Collapsed entries reload on their next expansion; expanded ones reload now.
            entry.Loaded = false;
            if (entry.IsExpanded)
                await LoadBranches(entry);
        }
    });

    [RelayCommand]
    private Task Merge() => Guard(async () =>
    {
        if (!NeedWorkspace()) return;

        if (Workspace.IsMulti)
        {
            var ws = Workspace;
            // The lockstep branch itself is not a merge source.
            var choices = (await Agent.BranchChoices(ws.Root)).Branches
                .Where(b => b != ws.Lockstep).ToList();
            if (choices.Count == 0)
            {
                Say("There is no other branch to merge from", true);
                return;
            }
            var mv = await Ask(new FormSpec(
                "Merge into workspace (lockstep)",
                "Merges a branch into every lockstep repo of " + ws.Name + " that has it. Clean merges are applied; conflicts are listed for you to resolve. One submit then lands the merge in every repo as one change.",
                "Merge",
                [new FormField("Merge from", choices[0], choices, null, false, false, false, false)]));
            if (mv == null) return;

            JsonElement result = await Agent.Merge(ws.Root, mv[0]);
            // A reply without a "conflicts" array counts as clean.
            int conflicts = result.TryGetProperty("conflicts", out var list) ? list.GetArrayLength() : 0;
            Say("Merging " + mv[0] + " into " + ws.Lockstep
                + (conflicts > 0 ? $": {conflicts} conflicts to resolve" : ": clean") + ", then submit", false);
            SubmitDescription = "Merge " + mv[0] + " into " + ws.Lockstep;
            await LoadWorkspace();
            // The centre switches to the Changes tab, where the pending merge is reviewed.
            CentreTab = PendingTab;
            return;
        }

        // The current branch is not offered as its own merge source.
        var others = Branches.Where(b => b.Name != Branch.Name).Select(b => b.Name).ToList();
        if (others.Count == 0)
        {
            Say("There is no other branch to merge from", true);
            return;
        }
        var v = await Ask(new FormSpec(
            "Merge into workspace",
            "Merges another branch into your workspace on " + Branch.Name + ". Clean merges are applied; conflicts are listed for you to resolve. Submit to record the merge.",
            "Merge",
            [new FormField("Merge from", others.First(), others, null, false, false, false, false)]));
        if (v == null) return;

        await Agent.Merge(Workspace.Root, v[0]);
        Say($"Merging {v[0]} into {Branch.Name}: review the pending change, resolve conflicts, then submit", false);
        SubmitDescription = "Merge " + v[0] + " into " + Branch.Name;
        await LoadWorkspace();
        CentreTab = PendingTab;
    });

    [RelayCommand]
    private void NotYet(string what) =>
        Say(what + " is designed (spec §23) and arrives in a later stage of this build; it is not available yet", true);

    // ---- Background tasks registry --------------------------------
    // Every potentially long-running operation (import, bundle read, etc.)
    // is registered here so the indicator can show an aggregate view and
    // so more than one can run at once. A task's Progress, State and
    // Title changes are forwarded through BackgroundChanged so the pill,
    // aggregate % and per-task progress bar stay in step.

    /// <summary>The background-task registry, fed by AddBackgroundTask.</summary>
    public ObservableCollection<BackgroundTaskVm> BackgroundTasks { get; } = [];

    /// <summary>Raised once a newer build has been started, so the window can close.</summary>
    public event Action RelaunchRequested;

    // ---- Dev mode -------------------------------------------------

    /// <summary>True when there is a dev build worth relaunching into. Drives the title-bar Relaunch button.</summary>
    public bool HasDevMode => DevWatcher != null;

    /// <summary>True while the title-bar indicator has something to show.</summary>
    public bool ShowBackgroundIndicator => DevWatcher != null || BackgroundTasks.Count > 0;

    public bool HasReadyBuild => ReadyBuild != null;
    public string ReadyBuildTitle => ReadyBuild is { } b
        ? $"EvviLix {b.Version} @{b.Change} is built"
        : "";
    /// <summary>
    /// Trailing periods are trimmed before one is added, so a title "Fix build." ends with exactly
    /// one period.
    /// </summary>
    public string ReadyBuildDetail => ReadyBuild is { } b
        ? (b.Title.Length > 0
            ? "Latest on main: " + b.Title.TrimEnd('.') + "."
            : "Built from the latest change on main.")
          + " Relaunch to switch to it; you stay signed in."
        : "";

    /// <summary>The task currently running (the first in the list), or null.</summary>
    public BackgroundTaskVm RunningTask => BackgroundTasks.FirstOrDefault(t => t.IsRunning);
    public bool HasRunningTask => RunningTask != null;
    public double RunningProgress => RunningTask?.Progress ?? 0;
    public string RunningVersion => DevMode.Running() is var (v, c)
        ? c == null ? v : $"{v} @{c}"
        : "";

    public string BackgroundSummary
    {
        get
        {
            var task = RunningTask;
            // Progress is a 0–1 fraction, and the int cast truncates: 0.999 shows as 99%.
            if (task != null)
                return $"{task.Title} · {(int)(task.Progress * 100)}%";
            // The order sets precedence: a running task hides a ready build, which in turn hides
            // the plain dev version.
            if (ReadyBuild != null)
                return $"Dev · {ReadyBuild.Version} @{ReadyBuild.Change} ready";
            if (DevWatcher != null)
                return $"Dev · {RunningVersion}";
            return BackgroundTasks.Count > 0 ? "Background tasks" : "";
        }
    }

    /// <summary>Starts watching the repository's main branch for builds available to launch. Does nothing unless this is a compiled binary run inside a dev workspace (see DevMode.Start) — the browser build, and the binary started directly rather than through `just app`, are not offered it.</summary>
    public void StartDevMode()
    {
        // Repeated calls start only one watcher, and the browser build never starts one.
        if (DevWatcher != null || OperatingSystem.IsBrowser()) return;
        DevWatcher = new DevMode(this);
        DevWatcher.Start();
    }

    public void AddBackgroundTask(BackgroundTaskVm task)
    {
        // Newest first, so RunningTask (the first running entry) is the most recently added one.
        BackgroundTasks.Insert(0, task);
        // Keep the most recent few — finished ones stay visible, but
        // the panel doesn't grow unbounded over a long session.
        while (BackgroundTasks.Count > 8)
        {
            // New tasks go in at index 0, so the oldest finished task is the last non-running one.
            // If every task is still running nothing is removed, and the list may grow past 8.
            var oldest = BackgroundTasks.LastOrDefault(t => !t.IsRunning);
            if (oldest == null) break;
            BackgroundTasks.Remove(oldest);
        }
        // Only these three properties affect the summary, pill and progress bar. Other changes are
        // ignored.
        task.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName is nameof(BackgroundTaskVm.Progress)
                               or nameof(BackgroundTaskVm.State)
                               or nameof(BackgroundTaskVm.Title))
                BackgroundChanged();
        };
        BackgroundChanged();
    }

    private void BackgroundChanged()
    {
        OnPropertyChanged(nameof(BackgroundSummary));
        OnPropertyChanged(nameof(ShowBackgroundIndicator));
        OnPropertyChanged(nameof(RunningTask));
        OnPropertyChanged(nameof(HasRunningTask));
        OnPropertyChanged(nameof(RunningProgress));
    }

    public void DevBuildReady(DevBuild build)
    {
        ReadyBuild = build;
        ToastOpen = true;
    }

    [RelayCommand]
    private void ToggleBackground() => BackgroundOpen = !BackgroundOpen;

    [RelayCommand]
    private void DismissToast() => ToastOpen = false;

    [RelayCommand]
    private void DevBuildNow()
    {
        DevWatcher?.BuildNow();
        DevModeState = "Building the head of main at the next check (within a few seconds)…";
    }

    [RelayCommand]
    private void OpenBuildsFolder()
    {
        try
        {
            // Creating the folder first means the shell can open it even before any build exists.
            Directory.CreateDirectory(DevMode.BuildsRoot);
            Process.Start(new ProcessStartInfo(DevMode.BuildsRoot) { UseShellExecute = true });
        }
        catch (Exception e) when (e is IOException or System.ComponentModel.Win32Exception)
        {
            Say(e.Message, true);
        }
    }

    [RelayCommand]
    private async Task Relaunch()
    {
        await Guard(async () =>
        {
            var build = ReadyBuild;
            if (build == null) return;
            // A build whose file is gone is dropped, so it is no longer offered.
            if (!File.Exists(build.App))
            {
                Say($"The build is gone: {build.App}", true);
                ReadyBuild = null;
                return;
            }

            // Agents run as child processes of this window and write files
            // straight into the repository. Relaunching would stop them
            // mid-edit. Confirm rather than refuse: the change is recoverable
            // (spool), but the user should know it is pending.
            int running = AgentNavigator.Sessions(this).Sum(ws => ws.Chats.Count(ws.IsRunning));
            // Ask returns null when the dialog is cancelled; this check only runs while agents are
            // working.
            if (running > 0 && await Ask(new FormSpec(
                    "Relaunch while agents work?",
                    $"{running} coding agent{(running == 1 ? " is" : "s are")} still working in this app. "
                    + $"Relaunching closes this app and stops {(running == 1 ? "it" : "them")}.",
                    "Relaunch anyway", [])) == null)
                return;

            // The handoff is written before the new process starts and is passed after
            // --dev-resume, which keeps the user signed in.
            var handoff = Server.WriteHandoff();

            var psi = new ProcessStartInfo(build.App)
            {
                UseShellExecute = false,
                WorkingDirectory = Path.GetDirectoryName(build.App)!
            };
            psi.ArgumentList.Add("--dev-resume");
            psi.ArgumentList.Add(handoff);
            // Shed the CLAUDE_* markers a terminal session leaves behind: a
            // child Claude Code refuses to launch inside another one's
            // session, and the new window's agents would all be dead.
            foreach (var key in psi.Environment.Keys.Where(k =>
                k.StartsWith("CLAUDE", StringComparison.OrdinalIgnoreCase)).ToList())
                psi.Environment.Remove(key);
            Process.Start(psi);

            // The watcher stops only after the new process has started; the event then lets the
            // window close.
            DevWatcher?.Stop();
            RelaunchRequested?.Invoke();
        });
    }

    // ---- Review -------------------------------------------------
    /// <summary>The current diff's files for the navigation control: the whole
    /// diff first (one combined view), then one entry per changed file.</summary>
    public ObservableCollection<DiffFileVm> DiffFiles { get; } = [];

    /// <summary>True when there is a commit summary to show above ▸.</summary>
    public bool HasDiffSummary => DiffSummary.Length > 0;

    /// <summary>What <see cref="DiffFiles"/> shows after applying
    /// <see cref="DiffFileFilter"/> (the "All" entry always stays). DiffFiles
    /// keeps the full list so switching the filter never re-parses diffs.</summary>
    public ObservableCollection<DiffFileVm> DiffFilesShown { get; } = [];

    /// <summary>True when there is more than one file to step through.</summary>
    public bool HasDiffFiles => DiffFiles.Count > 1;

    /// <summary>"File 3 of 12" while one file is shown, "12 files" for All.</summary>
    public string DiffFilePosition
    {
        get
        {
            // This counts every file, not only the filtered ones. With the third of 12 selected it
            // reads "File 3 of 12". A selection missing from DiffFiles would read "File 0 of 12".
            var files = DiffFiles.Where(f => !f.IsAll).ToList();
            if (SelectedDiffFile is null || SelectedDiffFile.IsAll)
                return $"{files.Count} files";
            return $"File {files.IndexOf(SelectedDiffFile) + 1} of {files.Count}";
        }
    }

    /// <summary>True when the bottom palette (and its Diff tab) is shown but
    /// the commit ledger does not share the bottom area.</summary>
    public bool DiffWithoutLedger => ShowBottomTabs && !ShowLedger;

    /// <summary>Raised after a replacement's diff (and the selected file, if
    /// the replacement kept it) has been shown.</summary>
    public event Action DiffReplaced;

    // Every diff shown is the RIGHT side of an exact FileDiff: its blob
    // ids are what opens the file in the branch viewer or hands the
    // comparison to the user's tool (spec §14.A, §15), so the record
    // itself is the render model.

    private void ClearDiff()
    {
        diffRequest++;
        Diff.Clear();
        DiffFiles.Clear();
        DiffFilesShown.Clear();
        // This clears the backing field rather than the property, so no selection-change handling
        // runs mid-clear. Listeners are told by hand just below.
        selectedDiffFile = null;
        DiffSummary = "";
        ClearExternalTarget();
        OnPropertyChanged(nameof(SelectedDiffFile));
        OnPropertyChanged(nameof(HasDiffFiles));
        OnPropertyChanged(nameof(DiffFilePosition));
    }

    private void ShowDiffFiles(string title, IReadOnlyList<FileDiff> diffs)
    {
        // A progressive replacement (see ShowDiff) must keep the user's place:
        // remember which file was selected, and keep the same file selected
        // once it has been parsed, if it is in the new list.
        var keep = SelectedDiffFile?.D.Path;
        ClearDiff();
        DiffTitle = title;
        // Only more than one file gets an "All" entry: a single file's diff
        // IS the whole diff, so a second identical entry adds nothing.
        if (diffs.Count > 1)
            DiffFiles.Add(new DiffFileVm { D = diffs[0], IsAll = true, Count = diffs.Count });
        // Every file gets its own entry, including the one the All entry borrows as D. Three diffs
        // give four entries: All plus three files.
        foreach (var d in diffs)
            DiffFiles.Add(new DiffFileVm { D = d });
        RefilterDiffFiles();
        OnPropertyChanged(nameof(HasDiffFiles));

        // The fallback picks the first real file, never All. An empty diff list leaves the
        // selection null.
        var selected = DiffFiles.FirstOrDefault(f => !f.IsAll && f.D.Path == keep)
            ?? DiffFiles.FirstOrDefault(f => !f.IsAll);
        SelectedDiffFile = selected;
    }

    /// <summary>Recomputes DiffFilesShown from the filter box and restores the
    /// selection if the filter still shows it.</summary>
    private void RefilterDiffFiles()
    {
        var filter = DiffFileFilter.Trim();
        var keep = SelectedDiffFile;
        DiffFilesShown.Clear();
        // All always passes. The filter is trimmed and matched case-insensitively as a substring
        // of the path, and an empty filter shows every file.
        foreach (var f in DiffFiles)
            if (filter.Length == 0 || f.IsAll || f.D.Path.Contains(filter, StringComparison.OrdinalIgnoreCase))
                DiffFilesShown.Add(f);

        // Clearing DiffFilesShown can change SelectedDiffFile through the list bound to it. The
        // selection is put back only when it changed and the filter still lists it; otherwise the
        // new value stands.
        if (keep != null && DiffFilesShown.Contains(keep) && !ReferenceEquals(SelectedDiffFile, keep))
        {
            // This writes the field, not the property, so restoring a selection does not re-run
            // what a property set would trigger. The two notifications below stand in for it.
            selectedDiffFile = keep;
            OnPropertyChanged(nameof(SelectedDiffFile));
            OnPropertyChanged(nameof(DiffFilePosition));
        }
    }

    private void AddFileLines(FileDiff d, int max, bool header)
    {
        if (header)
        {
            Diff.Add(new DiffLineVm("", "", "",
                d.Action.ToUpperInvariant() + "  " + d.Path + (d.Binary
                    ? $"   (binary, {d.OldSize:N0} → {d.NewSize:N0} bytes)"
                    : $"   +{d.Added} −{d.Removed}"),
                Brush.Parse("#E8ECF0"), Native.Ink));
        }
        // Binary files get only the header, which shows both sizes. Text hunks are limited by max.
        if (!d.Binary)
            foreach (var l in DiffLineVm.From(d.Hunks, max))
                Diff.Add(l);
    }

    /// <summary>Selects the next file of the filtered list.</summary>
    [RelayCommand]
    private void NextDiffFile() => StepDiffFile(+1);

    /// <summary>Selects the previous file of the filtered list.</summary>
    [RelayCommand]
    private void PrevDiffFile() => StepDiffFile(-1);

    private void StepDiffFile(int step)
    {
        var files = DiffFilesShown.Where(f => !f.IsAll).ToList();
        if (files.Count == 0) return;
        var cur = SelectedDiffFile;
        // With nothing or All selected, stepping starts just outside the list, so Next lands on
        // the first file and Prev on the last. With 5 files and All selected, Prev gives 5 − 1 =
        // 4, the fifth file. A selection the filter has hidden has an IndexOf of −1, so Next goes
        // to the first shown file and Prev gives −2 and reports the first file.
        int index = cur == null || cur.IsAll ? (step > 0 ? -1 : files.Count) : files.IndexOf(cur);
        index += step;
        if (index < 0 || index >= files.Count)
        {
            Say(step > 0 ? "Last file of this diff" : "First file of this diff", false);
            return;
        }
        SelectedDiffFile = files[index];
        BottomTab = HistoryTab;
    }

    // ---- External diff & merge tools (spec §14.A, §15) ----------
    /// <summary>False on the browser seam, where the host has no process
    /// tools; the buttons then explain that instead.</summary>
    public bool ExternalToolsAvailable { get; }

    /// <summary>Display name of the configured diff tool ("external tool"
    /// until one is known).</summary>
    public string ExternalDiffName => ToolsReport?.Diff?.Name ?? "external tool";

    /// <summary>Display name of the configured merge tool.</summary>
    public string ExternalMergeName => ToolsReport?.Merge?.Name ?? "external tool";

    /// <summary>"Open in VS Code" — names the tool, so what the button will
    /// open is never a surprise.</summary>
    public string OpenExternalDiffText => "Open in " + ExternalDiffName;

    /// <summary>"Merge in VS Code…" (the ellipsis marks that a whole external
    /// window follows).</summary>
    public string MergeExternalText => "Merge in " + ExternalMergeName + "…";

    /// <summary>Enabled when there is something to compare.</summary>
    public bool CanOpenExternalDiff =>
        ExternalToolsAvailable && (SelectedDiffFile != null || extLocal != null || extRevision != null);

    /// <summary>Tells the toolbar that what it can open has changed.</summary>
    private void ExternalTargetChanged() => OnPropertyChanged(nameof(CanOpenExternalDiff));

    private void SetExternalLocal(string root, string path)
    {
        extLocal = (root, path);
        ExternalTargetChanged();
    }

    private void SetExternalRevision(FileDiff d, string before, string after)
    {
        extRevision = (d, before, after);
        ExternalTargetChanged();
    }

    private void ClearExternalTarget()
    {
        extLocal = null;
        extRevision = null;
        ExternalTargetChanged();
    }

    /// <summary>Looks up the configured tools once the session is live (spec §15.3).</summary>
    private async Task LoadExternalTools()
    {
        if (!ExternalToolsAvailable) return;
        try { ToolsReport = await ExternalTools.Report(); }
        catch (EvviLixException) { /* the buttons simply keep the built-in name */ }
    }

    /// <summary>Opens the current diff — or the file driving it — in the tool.</summary>
    [RelayCommand]
    private async Task OpenExternalDiff()
    {
        await Guard(async () =>
        {
            if (!ExternalToolsAvailable)
            {
                Say("External tools need the desktop app", true);
                return;
            }

            // The diff view and the diff modes open a FileDiff selection;
            // the diff's own two-sided blob ids cover exactly that commit.
            if (SelectedDiffFile is { } sel)
            {
                // The text before the first " · " of the title labels both sides, for example
                // "main · 3 files" gives "main".
                var context = DiffTitle.Split(" · ")[0].Trim();
                var files = sel.IsAll
                    ? DiffFiles.Where(f => !f.IsAll).ToList()
                    : [sel];
                // Each file opens its own comparison in the tool, so an All selection over 20
                // files is refused rather than opening that many windows.
                if (files.Count > 20)
                {
                    Say($"{files.Count} files: pick one file in the list to open it in {ExternalDiffName}", true);
                    return;
                }
                foreach (var f in files)
                    await ExternalTools.DiffBlobs(Server, f.D.Path, f.D.OldBlob, f.D.NewBlob,
                        f.D.Path + "  before " + context, f.D.Path + "  " + context);
                Say(files.Count == 1
                       ? "Opened " + files[0].D.Path + " in " + ExternalDiffName
                       : $"Opened {files.Count} files in {ExternalDiffName}",
                    false);
            }
            else if (extLocal is (var root, var path))
            {
                // a changed file in a working tree
                await ExternalTools.DiffLocal(root, path);
                Say("Opened " + path + " in " + ExternalDiffName, false);
            }
            else if (extRevision is (var d, var before, var after))
            {
                await ExternalTools.DiffBlobs(Server, d.Path, d.OldBlob, d.NewBlob, before, after);
                Say("Opened " + d.Path + " in " + ExternalDiffName, false);
            }
            else
                Say("Nothing to compare: select a changed file first", true);
        });
    }

    /// <summary>Merges the selected conflicted file in the external tool
    /// (spec §15.2): EvviLix snapshots the five inputs, opens the tool,
    /// and re-reads the result when it closes. Marker scanning stays the
    /// fallback for resolutions done outside the tool.</summary>
    [RelayCommand]
    private async Task MergeExternal()
    {
        if (!ExternalToolsAvailable)
        {
            Say("External tools need the desktop app", true);
            return;
        }
        if (!NeedWorkspace() || SelectedPending is not { State: "conflict" } p)
        {
            Say("Select a conflicted file", true);
            return;
        }
        // NeedWorkspace returned true above, so Workspace is set here.
        var root = Workspace!.Root;
        Say($"Merging {p.Path} in {ExternalMergeName}: save the result and close the window to finish", false);
        try
        {
            var r = await ExternalTools.Merge(root, p.Path);
            // The second argument marks an error, so an unresolved merge is shown as one. A null
            // result reports "nothing to merge" as plain information.
            Say(r?.Message ?? p.Path + ": nothing to merge", r is { Resolved: false });
            // The reload runs under Guard, so a failure there is reported on its own and does not
            // reach the catch below.
            await Guard(LoadWorkspace);
        }
        catch (EvviLixException e) { Say(e.Message, true); }
    }

    /// <summary>Opens the external-tools form, prefilled from what the tools see (spec §15.3);
    /// saving sets ToolsReport, so the toolbar names follow at once.</summary>
    [RelayCommand]
    private Task ConfigureExternalTools() => Guard(EditExternalToolsAsync);

    // ---- Import git repository (desktop only) -------------------

    /// <summary>Wired by the combined shell to show the import dialog; null in
    /// browser mode, which never reaches it.</summary>
    public Func<ImportGitVm, Task> ShowImportGitDialog { get; set; }

    [RelayCommand]
    private Task ImportGit() => Guard(async () =>
    {
        if (OperatingSystem.IsBrowser())
        {
            Say("Importing needs the desktop app: it reads git repositories on this computer", true);
            return;
        }
        if (!IsAdmin) { Say("Only administrators can import repositories", true); return; }

        var vm = new ImportGitVm(Server);
        await vm.Load();
        await ShowImportGitDialog(vm);
        if (vm.Imported.Count == 0) return; // user cancelled, or nothing chosen

        // With 6 imports the list reads "a, b, c, d, …", and the ending switches between
        // "repository" and "repositories".
        Say($"Imported {vm.Imported.Count} repositor{(vm.Imported.Count == 1 ? "y" : "ies")}: "
            + string.Join(", ", vm.Imported.Take(4))
            + (vm.Imported.Count > 4 ? ", …" : ""), false);
        await Start();
    });
}
