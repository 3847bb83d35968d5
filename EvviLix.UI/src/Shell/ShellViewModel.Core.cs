/*
 * Runs the desktop shell's core: status reporting, the startup sequence, the artifact listener and
 * publishing dialogs, and the layout flags that decide which panes show. Work passed to Guard sets
 * Busy, turns any exception into a red status line through Say, and clears Busy afterwards.
 * Dialogs go through the Ask delegate, and each flow here treats a null answer as cancel. Layout
 * properties are computed from CentreTab, Lens and the open overlays, and bindings only refresh
 * when NotifyContext or ContextChanged runs. ContextChanged also reselects the support tabs and
 * refills the detail and diff panes for the new tab.
 */
using System.Collections.ObjectModel;
using System.Text.Json;

using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;

using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using EvviLix.Client;
using EvviLix.UI.Controls;
using EvviLix.UI.ViewModels;
using EvviLix.UI.Views;

namespace EvviLix.UI.Shell;

public sealed partial class ShellViewModel : ObservableObject
{
    /// <summary>Shows a form and returns the answers. Null means cancelled.</summary>
    public Func<FormSpec, Task<string[]?>> Ask { get; set; } = _ => Task.FromResult<string[]?>(null);
    public Func<Task<(string Name, byte[] Bytes)?>>? PickFile { get; set; }
    public ServerClient Server { get; }
    public AgentClient Agent { get; }
    public UserRec User { get; }
    public string ServerName { get; }
    public string ServerVersion { get; }

    /// <summary>
    /// With BinderTitle "Docs" and ScopeText "main" this reads "Docs  ·  main  ·  EvviLix".
    /// </summary>
    public string Title => BinderTitle + "  ·  " + ScopeText + "  ·  EvviLix";
    /// <summary>Depot path of the current location, for the crumb bar; empty when there is none.</summary>
    public string CurrentDepotPath => Repo is null ? ""
        : "//" + Repo.Depot + "/" + Repo.Name + (string.IsNullOrEmpty(Dir) ? "" : "/" + Dir)
          + (SelectedFile is { } f ? "/" + f.Name : "");

    public ObservableCollection<BinderNodeVm> Binder { get; }
    public ObservableCollection<BranchRec> Branches { get; }
    /// <summary>
    /// Lens is compared as exact text, so a value other than "library" or "source" makes both flags
    /// false, and LensText then shows "Lens: Source".
    /// </summary>
    public bool IsLibrary => Lens == "library";
    public bool IsSource => Lens == "source";
    public string LensText => IsLibrary ? "Lens: Library" : "Lens: Source";
    public string EditionLabel => IsLibrary ? "Edition" : "Branch";

    public ObservableCollection<FileRowVm> Files { get; }
    public ObservableCollection<LedgerRowVm> Ledger { get; }
    public ObservableCollection<VersionRowVm> Versions { get; }
    public ObservableCollection<DocBlock> Redline { get; }
    public ObservableCollection<FileLogRowVm> FileHistory { get; }
    public ObservableCollection<DiffLineVm> Diff { get; }
    public ObservableCollection<PendingRowVm> Pending { get; }
    public bool HasWorkspace => Workspace is not null;
    public bool NoWorkspace => Workspace is null;
    public ObservableCollection<KeyValue> Details { get; }
    public ObservableCollection<BoundRowVm> Bound { get; }
    /// <summary>
    /// False outside the Files tab even when Bound has rows; NotifyContext raises it on every tab
    /// change.
    /// </summary>
    public bool HasBound => Bound.Count > 0 && CentreTab == FilesTab;
    public ObservableCollection<KeyValue> SectionInfo { get; }
    public AdminViewModel Admin { get; }
    public bool IsAdmin => User.IsAdmin;

    /// <summary>
    /// False while the admin, desk or case overlay is open. Whatever changes those must call
    /// WorkOpenChanged, because ShowRightPane and CentreColumnSpan depend on this value.
    /// </summary>
    public bool WorkOpen => !AdminOpen && !DeskOpen && !CaseOpen;
    /// <summary>
    /// Lets code outside the class run work under the same busy flag and error reporting as the
    /// commands here.
    /// </summary>
    public System.Threading.Tasks.Task GuardPublic(System.Func<System.Threading.Tasks.Task> work) =>
        Guard(work);
    public void SayPublic(string text, bool error = false) => Say(text, error);
    private void WorkOpenChanged()
    {
        OnPropertyChanged(nameof(WorkOpen));
        OnPropertyChanged(nameof(ShowRightPane));
        OnPropertyChanged(nameof(CentreColumnSpan));
    }

    [RelayCommand]
    private void OpenAdmin()
    {
        // A non-administrator gets an error status and nothing opens. When the binder has an Admin
        // node, selecting that node opens administration; otherwise the overlay flag is set
        // directly.
        if (!IsAdmin) { Say("Administration is for server administrators", true); return; }
        if (Binder.FirstOrDefault(n => n.Kind == NodeKind.Admin) is { } administration)
            SelectedNode = administration; else AdminOpen = true;
    }

    [RelayCommand]
    private Task ChangePassword() => Guard(async () =>
    {
        // The answers come back in field order: current password, new password, repeat.
        var answers = await Ask(new("Change password",
            $"Changes the password of {User.Name} on {ServerName}. At least 8 characters.",
            "Change", new List<FormField>
            {
                new("Current password", ""){Password=true}, new("New password", ""){Password=true},
                new("Repeat new password", ""){Password=true},
            }));
        if (answers is null) return;
        // Only the match of the two new entries is checked here; a failing server call is reported
        // by Guard.
        if (answers[1] != answers[2]) { Say("The new passwords do not match", true); return; }
        await Server.PasswordChange(answers[0], answers[1]);
        Say("Password changed");
    });

    private void Say(string text, bool error = false)
    {
        StatusText = text;
        // Each call replaces the previous status, and the error flag only picks the brush.
        StatusBrush = error ? Native.Error : Native.Ink;
    }

    /// <summary>
    /// An EvviLixException whose Kind is "unreachable" gets a "Cannot reach the server" prefix, and
    /// other kinds show their message alone. Busy is cleared in the finally block, so it drops even
    /// when the work throws.
    /// </summary>
    private async Task Guard(Func<Task> work)
    {
        Busy = true;
        try { await work(); }
        catch (EvviLixException exception)
        {
            Say(exception.Kind == "unreachable" ? "Cannot reach the server: " + exception.Message : exception.Message, true);
        }
        catch (Exception exception)
        {
            Say(exception.Message, true);
            // The full exception is written only when EVVILIX_UI_DEBUG is exactly "1".
            if (Brand.Env("EVVILIX_UI_DEBUG") == "1") Console.Error.WriteLine(exception);
        }
        finally { Busy = false; }
    }

    /// <summary>
    /// All six steps are added before any runs, so the startup list shows the whole sequence from
    /// the start. StartupComplete is set in the finally block, so startup ends even when a step
    /// throws.
    /// </summary>
    [RelayCommand]
    public Task Start() => Guard(async () =>
    {
        StartupSteps.Clear();
        StartupComplete = false;
        // The binder is read first because restoring the last view depends on it.
        var reading = AddStep("Reading the server's repositories and binder");
        var agent = AddStep("Starting the workspace service on this computer");
        var mounting = AddStep("Mounting document libraries");
        var tools = AddStep("Loading external diff and merge tools");
        var workspaces = AddStep("Listing this computer's workspaces");
        var open = AddStep("Opening the last view");
        try
        {
            Say("Loading binder…");
            EnsureFixedTabs();
            await Step(reading, ReadBinder);
            await Step(agent, async () =>
            {
                // The later steps depend on this result: when it is false, listing workspaces is
                // skipped and the status explains why workspace commands are off.
                AgentOnline = await Agent.IsUp();
                if (!AgentOnline)
                    agent.Detail = OperatingSystem.IsBrowser() ? "web client: workspaces need the desktop app"
                        : "the evvilix executable was not found: workspace commands are off";
            });
            await Step(mounting, StartMounts);
            await Step(tools, LoadExternalTools);
            Say(AgentOnline ? "Ready"
                : OperatingSystem.IsBrowser() ? "Ready · web client: workspace commands (sync, submit, shelve, merge) need the desktop app"
                : "Ready · workspace commands are off: the evvilix executable was not found beside the desktop app");
            if (AgentOnline) await Step(workspaces, () => RefreshWorkspaces(false));
            else workspaces.Skip("no workspace service");
            await Step(open, async () =>
            {
                // Cleared before RestoreTabs, so the only load awaited below is one started by
                // this restore.
                tabLoad = null;
                await RestoreTabs(false);
                open.Title = "Opening " + (SelectedLeftTab?.Title ?? "My work");
                if (tabLoad is { } load) await load;
            });
            // Polling starts only after the last view has been opened. The review hook on the chat
            // window is set only outside the browser.
            StartPolling();
            if (!OperatingSystem.IsBrowser())
                AgentChatWindow.ShowReview = number => Guard(() => OpenReviewScreen(number));
            RefreshSoon(false, true);
        }
        finally { StartupComplete = true; }
    });

    public bool HasCase => CurrentCase != null;
    public ObservableCollection<ArtifactListenerRow> ArtifactListeners { get; } = new();
    public bool HasArtifactListeners =>
        lastScan?.Listeners.Count > 0 && scanRoot == Workspace?.Root;
    public string ArtifactListenersHeader => ArtifactListeners.Count == 0 ? "Artifact listeners"
        : $"Artifact listeners · {ArtifactListeners.Count}";
    /// <summary>
    /// Rescans listeners for the current workspace root. Without a workspace it clears the rows and
    /// the cached scan.
    /// </summary>
    public async Task RefreshArtifacts(bool force = false)
    {
        var root = Workspace?.Root;
        if (root is null)
        {
            SetArtifactListeners([]);
            scanRoot = null;
            lastScan = null;
            return;
        }
        // Each call takes a new generation number. If another refresh has started, or the
        // workspace has changed, by the time the scan returns, the result is dropped. For example,
        // call A takes 5 and call B takes 6; A returns later, finds 5 ≠ 6, and leaves B's rows in
        // place.
        var generation = ++scanGeneration;
        var scan = await Agent.ScanArtifacts(root);
        if (Workspace?.Root != root || generation != scanGeneration) return;
        // An unforced refresh leaves the rows untouched when the listeners and counts equal the
        // previous scan of the same root.
        if (!force && scanRoot == root && lastScan is not null
            && lastScan.Listeners.SequenceEqual(scan.Listeners) && CountsEqual(lastScan.Counts, scan.Counts)) return;
        lastScan = scan; scanRoot = root;
        // Each row's count is looked up by listener Id and is 0 when the scan has no counts or no
        // entry for that Id.
        SetArtifactListeners(scan.Listeners.Select(l => new ArtifactListenerRow(root, l, scan.Counts?.GetValueOrDefault(l.Id) ?? 0))
            .OrderBy(r => r.Name, GridSort.Text));
    }
    /// <summary>
    /// Replaces every row and then raises the header, which shows the row count.
    /// </summary>
    private void SetArtifactListeners(IEnumerable<ArtifactListenerRow> rows)
    {
        ArtifactListeners.Clear();
        foreach (var row in rows) ArtifactListeners.Add(row);
        OnPropertyChanged(nameof(ArtifactListenersHeader));
    }
    public Func<ArtifactListenerRow, Task>? ShowArtifactMatches { get; set; }
    /// <summary>
    /// Does nothing when no handler is set. Errors from the handler go to the status line directly,
    /// without Guard, so Busy is not touched.
    /// </summary>
    public async Task OpenArtifactListener(ArtifactListenerRow row)
    {
        if (ShowArtifactMatches is null) return;
        try { await ShowArtifactMatches(row); }
        catch (Exception exception) { Say(exception.Message, true); }
    }
    public async Task<ArtifactReceipt> PublishListenerFile(ArtifactListenerRow row, ArtifactFile file, string version)
    {
        // Each publish gets a fresh request id. Errors propagate to the caller, and the forced
        // refresh runs only after a successful publish.
        var receipt = await Agent.PublishArtifact(
            row.Root, file.Path, row.Listener.Destination, version, Guid.NewGuid().ToString("N"));
        Say($"Published {receipt.Destination}/{receipt.Version}");
        await RefreshArtifacts(true);
        return receipt;
    }
    /// <summary>Workspace-relative path of a repository file, when its folder on this computer is within that workspace.</summary>
    public string? LocalArtifactPath(FileRowVm file)
    {
        // Gives null unless the workspace tab is active, the workspace maps the repository, and
        // the mapping is for the selected branch. With mapping folder "proj" and file path
        // "bin/app.zip" the result is "proj/bin/app.zip"; with an empty folder it is
        // "bin/app.zip".
        if (!IsWorkspaceTab || Repo is null || Workspace?.MappingFor(Repo.Path) is not { } mapping
            || mapping.Branch != Branch?.Name) return null;
        return mapping.Folder.Length == 0 ? file.Path : mapping.Folder + "/" + file.Path;
    }
    public async Task RemoveArtifactListener(ArtifactListenerRow row)
    {
        // A form with no fields works as a confirmation, and null means the user declined.
        if (await Ask(new("Remove artifact listener", $"Stop watching {row.Where} for “{row.Name}”? Files and published versions are kept.",
            "Remove", [])) is null) return;
        await Agent.RemoveListener(row.Root, row.Listener);
        await RefreshArtifacts(true);
    }
    /// <summary>Adds a listener on a folder of the workspace at root, or edits an existing one; the form
    /// previews the files it would match.</summary>
    public async Task EditArtifactListener(string root, string folder = "", ArtifactListener? existing = null)
    {
        // An edit keeps the existing listener's id; a new listener gets a fresh one.
        var form = new ListenerForm { id = existing?.Id ?? Guid.NewGuid().ToString("N"), owner = this, root = root };
        // Every writable collection of every depot, as "depot/collection", the text ListenerForm.Build splits.
        var destinations = new List<string>();
        // Asks for collections one depot at a time, in the order the server lists the depots.
        foreach (var depot in await Server.Depots())
            destinations.AddRange((await Server.ArtifactCollections(depot.Name)).Select(c => depot.Name + "/" + c));
        if (destinations.Count == 0) { Say("Ask an administrator to create an artifact collection first", true); return; }
        // A new listener publishes to the depot of the workspace's repository when it has a collection.
        var depotHere = Workspaces.FirstOrDefault(w => w.Root == root)?.Repo?.Split('/').ElementAtOrDefault(2);
        // An existing listener's destination that is no longer listed is placed first among the
        // choices, so the form still shows it.
        var current = existing is { } e ? e.Destination.Depot + "/" + e.Destination.Collection
            : destinations.FirstOrDefault(d => d.StartsWith(depotHere + "/")) ?? destinations[0];
        var values = await Ask(new FormSpec(existing is null ? "New artifact listener" : "Edit artifact listener",
            $"Watches a folder of {root} for build outputs and offers each match for publishing to an artifact stream.", "Save",
            [
                new("Name", existing?.Name ?? ""),
                new("Folder", existing?.Folder ?? folder, null, "relative to the workspace; empty: the whole workspace"),
                new("Files", existing?.Pattern ?? "*", null, "a pattern such as *.zip or bin/*.exe"),
                new("Collection", current, destinations.Contains(current) ? destinations : [current, .. destinations]),
                new("Stream", existing?.Destination.Stream ?? ""),
            ])
        {
            Preview = form.Preview,
            // A new listener's stream follows its name until the stream is typed.
            SuggestLastField = existing is null ? v => v[0].Trim() : null,
        });
        if (values is null) return;
        // Only runs after the form is confirmed; a cancelled form saves nothing.
        await Agent.SaveListener(root, form.Build(values));
        await RefreshArtifacts(true);
        Say("Saved artifact listener " + values[0].Trim());
    }
    /// <summary>
    /// Reads each version of the stream as dot-separated numbers and picks the highest by the
    /// first, second and third part, then adds one to the third. With 1.2.3 and 1.10.0 the result
    /// is "1.10.1". With no history it is "1.0.0", and when the third part is already at
    /// ulong.MaxValue the suggestion is empty.
    /// </summary>
    private static string Suggested(List<ArtifactReceipt> history, string stream)
    {
        var n = history.Where(r => r.Stream == stream).Select(r => r.Version.Split('.').Select(ulong.Parse).ToArray())
            .OrderByDescending(v => v[0]).ThenByDescending(v => v[1]).ThenByDescending(v => v[2]).FirstOrDefault();
        return n is null ? "1.0.0" : n[2] == ulong.MaxValue ? "" : $"{n[0]}.{n[1]}.{n[2] + 1}";
    }
    public async Task SendArtifact(FileRowVm file)
    {
        // The repository, branch, depot and root are captured once, so a selection change while
        // dialogs are open does not alter the publish. A file found in the workspace on this
        // computer is published by the agent; otherwise the server copies the committed entry.
        if (Repo is null || Branch is null) return;
        var repo = Repo.Path;
        var branch = Branch.Name;
        var depot = Repo.Depot;
        var localPath = LocalArtifactPath(file);
        var root = Workspace?.Root;
        var source = localPath is null
            ? $"{repo}/{file.Path} on {branch} @{file.Entry.Change}" : Path.Combine(root!, localPath);
        var collections = await Server.ArtifactCollections(depot);
        if (collections.Count == 0) { Say("Ask an administrator to create an artifact collection in //" + depot + ".", true); return; }
        var prior = localPath is null ? null : await Agent.LastArtifact(root!, localPath);
        var history = new List<ArtifactReceipt>();
        foreach (var name in collections)
            history.AddRange(await Server.ArtifactHistory(depot, name));
        // The agent's last publish of this local file is reused only when it went to this depot
        // and its collection still exists. Otherwise the user's most recent publish in this depot
        // is used, and failing that any publish with the same filename.
        var last = prior is not null && prior.Depot == depot && collections.Contains(prior.Collection)
            ? prior
            : history.Where(r => r.Publisher == User.Name).MaxBy(r => r.TimeNs)
              ?? history.FirstOrDefault(r => r.Filename == file.Name);
        var collection = last?.Collection ?? collections[0];
        var stream = last?.Stream ?? Path.GetFileNameWithoutExtension(file.Name);
        // values[0] is the collection and values[1] the stream. The form gets the same function to
        // refill the version field from the current choices.
        Func<string[], string> suggest = values =>
            Suggested(history.Where(r => r.Collection == values[0]).ToList(), values[1]);
        var note = "";
        while (true)
        {
            var answers = await Ask(new("Send to artifact stream", $"{note}Source: {source}\nDestination depot: //{depot}", "Publish",
            [
                new FormField("Collection", collection, collections),
                new FormField("Stream", stream),
                new FormField("Suggested version", suggest([collection, stream])),
            ])
            {
                SuggestLastField = suggest
            });
            if (answers is null) return;
            (collection, stream) = (answers[0], answers[1]);
            var destination = new ArtifactDestination(depot, collection, stream);
            // An empty version field is passed on as null.
            var typed = answers[2].Length == 0 ? null : answers[2];
            // Each attempt, retries included, gets a new request id.
            var request = Guid.NewGuid().ToString("N");
            try
            {
                var receipt = localPath is null
                    ? await Server.CopyArtifact(destination, repo, branch, file.Entry, typed, request)
                    : await Agent.PublishArtifact(root!, localPath, destination, typed, request);
                await ShowArtifactReceipt(receipt);
                return;
            }
            catch (EvviLixException e) when (e.Message.Contains("version already published"))
            {
                // After a "version already published" failure, the chosen collection's history is
                // reloaded, so the next suggestion moves past the taken version. The note heads
                // the next form.
                history.RemoveAll(r => r.Collection == collection);
                history.AddRange(await Server.ArtifactHistory(depot, collection));
                note = $"{typed} is already published. Choose another version.\n";
            }
        }
    }
    private async Task ShowArtifactReceipt(ArtifactReceipt receipt)
    {
        Say($"Published {receipt.Destination}/{receipt.Version}");
        await RefreshArtifacts(true);
        // The field-less form works as a confirmation, and any non-null answer opens the receipt's
        // link when OpenUrl is set.
        if (await Ask(new("Artifact published", $"{receipt.Destination}/{receipt.Version}\n{receipt.Filename}\n{receipt.Digest}", "Open version", [])) is not null)
            OpenUrl?.Invoke(receipt.Link(Server.BaseUrl));
    }

    public bool ShowIssuePane => CentreTab is ItemsTab or WhereFixedTab;
    public bool ShowLedger => CentreTab is PendingTab or FilesTab or BaselinesTab or StrataTab;
    public bool ShowBottomTabs => ShowLedger || CentreTab is ShelvesTab or ReviewsTab
        || (CentreTab == WikiTab && (IsWikiHistory || WikiHasConflict));
    public bool ShowBottomPane => ShowIssuePane || ShowBottomTabs;
    /// <summary>
    /// The centre spans 3 rows when no bottom pane shows and 1 row when one does.
    /// </summary>
    public int CentreRowSpan => ShowBottomPane ? 1 : 3;
    public bool ShowVersionsTab => IsLibrary && CentreTab == FilesTab;
    public bool ShowCompareTab => IsLibrary && CentreTab is FilesTab or ReviewsTab;
    public string DiffTabHeader => !ShowLedger ? "Files changed" : "History";
    /// <summary>
    /// Beside the ledger, the diff takes column 2 with a span of 1; otherwise it fills columns 0 to
    /// 2.
    /// </summary>
    public int DiffColumn => ShowLedger ? 2 : 0;
    public int DiffColumnSpan => ShowLedger ? 1 : 3;
    public bool ShowRightPane => WorkOpen && (ShowLedger || CentreTab is ShelvesTab or ReviewsTab);
    /// <summary>Centre and detail side by side; the detail column exists only while the pane shows.</summary>
    public int CentreColumnSpan => ShowRightPane ? 1 : 3;
    public bool ShowFileHistoryTab => IsSource && CentreTab == FilesTab;
    public bool ShowDetailsTab => ShowLedger || CentreTab == ShelvesTab;
    public bool ShowSectionTab => CentreTab == FilesTab;
    public bool ShowReviewTab => CentreTab == ReviewsTab;

    public bool ShowMarking => HasMarking && CentreTab == FilesTab;
    /// <summary>
    /// Null unless the ledger shows and the bottom tab is History.
    /// </summary>
    private LedgerRowVm? LedgerChange => !ShowLedger || BottomTab != HistoryTab ? null : SelectedChange;

    /// <summary>
    /// Every computed layout property above must be named here, or its binding goes stale after a
    /// tab change.
    /// </summary>
    private void NotifyContext()
    {
        foreach (var p in new[]
        {
            nameof(ShowIssuePane),
            nameof(ShowLedger), nameof(ShowBottomTabs), nameof(ShowBottomPane), nameof(CentreRowSpan), nameof(ShowVersionsTab),
            nameof(ShowCompareTab), nameof(DiffTabHeader), nameof(DiffColumn), nameof(DiffColumnSpan),
            nameof(ShowRightPane), nameof(CentreColumnSpan), nameof(ShowFileHistoryTab), nameof(ShowDetailsTab), nameof(ShowSectionTab), nameof(ShowReviewTab),
            nameof(ShowMarking), nameof(HasBound), nameof(DiffWithoutLedger),
        }) OnPropertyChanged(p);
    }

    private void SelectSupportTabs()
    {
        BottomTab = ShowVersionsTab ? VersionsTab : HistoryTab;
        // The right tab becomes 3 on Reviews, 0 when file history shows (Source lens on Files),
        // and 1 otherwise.
        RightTab = ShowReviewTab ? 3 : ShowFileHistoryTab ? 0 : 1;
    }
    private void ContextChanged()
    {
        NotifyContext();
        SelectSupportTabs();
        // When the issue pane leaves view while the case is not open full size and not showing a
        // version, unsaved case edits are committed.
        if (!ShowIssuePane && !CaseOpen && CurrentCase is not null
            && !ViewingVersion && CaseHasUnsavedEdits)
            CommitCaseFields();
        SyncSupportPanes();
    }

    private void ClearDetails(string title) { Details.Clear(); DetailsTitle = title; }
    private void ClearDiffPane(string hint) { ClearDiff(); DiffTitle = hint; }

    /// <summary>
    /// Fills the detail and diff panes for the current tab. The Guard calls here start work without
    /// awaiting it.
    /// </summary>
    private void SyncSupportPanes()
    {
        switch (CentreTab)
        {
            case ItemsTab: SyncIssuePane(SelectedWorkItem?.I.Number, SelectedWorkItem?.I.UpdatedNs); return;
            case WhereFixedTab: SyncIssuePane(SelectedMatrixRow?.R.Item); return;
            case ShelvesTab:
                if (SelectedShelf is { } shelf) ShowShelf(shelf);
                else { ClearDetails("Shelves"); ClearDiffPane("Select a shelf to see its files"); }
                return;
            case ReviewsTab:
                if (SelectedReview is { } review)
                    Guard(() => ShowReview(review.R.Number));
                else
                {
                    CurrentReview = null;
                    ClearDiffPane("Select a review or pull request to see its changes");
                }
                return;
            case WikiTab: ClearDiffPane("Select a revision, then Compare with previous"); return;
            // A selected non-folder file on the Files tab shows that file instead of the change
            // history.
            case FilesTab when SelectedFile is { IsDir: false } liveFile && Repo is not null && Branch is not null:
                Guard(() => ShowFile(liveFile)); return;
            case PendingTab or FilesTab or BaselinesTab or StrataTab:
                break;
            default:
                return;
        }
        if (CentreTab == BaselinesTab && SelectedBaseline is { } changeBaseline)
            ShowBaseline(changeBaseline);
        if (SelectedChange is { } marked)
        {
            // The third argument is false only when a baseline is selected on the Baselines tab,
            // the same case in which the details below are left alone.
            LoadChangeDiff(marked, false, CentreTab != BaselinesTab || SelectedBaseline is null);
            return;
        }
        if (CentreTab != BaselinesTab || SelectedBaseline is null)
            ClearDetails(Repo?.Path ?? "");
        ClearDiffPane("");
    }

    /// <summary>
    /// Does nothing while the case is open full size. Each call takes a new request number and
    /// hands it to ReloadCase with the item number.
    /// </summary>
    private void SyncIssuePane(ulong? n, long? updatedNs = null)
    {
        if (CaseOpen) return;
        var request = ++issueRequest;
        Guard(() => ReloadCase(request, n, updatedNs));
    }

    /// <summary>
    /// Replaces the row of the same number only when its UpdatedNs differs, and an unknown number
    /// changes nothing. The row is reselected if it was selected. The flag is raised around the
    /// replacement and lowered in finally even on a throw.
    /// </summary>
    private void RefreshItemRow(WorkItem it)
    {
        for (var i = 0; i < WorkItems.Count; i++)
            if (WorkItems[i].I.Number == it.Number)
            {
                if (WorkItems[i].I.UpdatedNs == it.UpdatedNs) return;
                var selected = SelectedWorkItem?.I.Number == it.Number;
                syncingItemRow = true;
                try
                {
                    WorkItems[i] = new ItemRowVm(it);
                    if (selected) SelectedWorkItem = WorkItems[i];
                }
                finally { syncingItemRow = false; }
                return;
            }
    }

    [RelayCommand]
    private void OpenCaseFull()
    {
        // Without a loaded case, an error status is shown instead of opening the case.
        if (CurrentCase is not null) CaseOpen = true; else Say("Select an issue first", true);
    }
}
