/*
 * Runs the tracker side of the shell. It loads the work items, baselines and where-fixed matrix
 * for the open repository, and shows the case file of one item. Server calls fill observable
 * collections that the views bind to. Each loader clears its collection, refills it from the
 * returned rows, and reselects the previous choice by number or name. Every case-file mutation
 * sends an ItemEdit through UpdateCase, which then reloads the case. Commands run their work
 * inside Guard and collect input through the Ask form callback; a null answer ends the command
 * with no change made.
 */
using System.Collections.ObjectModel;
using System.IO;
using Avalonia;
using Avalonia.Media;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using EvviLix.Client;
using EvviLix.UI.ViewModels;

namespace EvviLix.UI.Shell;

public sealed partial class ShellViewModel : ObservableObject
{
    // The conflict-resolution prompt for an agent working a pull-request review: it names the
    // conflicts and gives the exact commands to merge, resolve and submit.
    public static string ResolvePrompt(Review r, PrStatus st) =>
        $"Pull request R{r.Number} of this thread ({st.Source}) into {st.Into} cannot merge: "
        + $"{st.Into} changed the same lines in "
        + string.Join("; ", st.Conflicts.Select(ConflictText)) + ".\n"
        + "In this checkout: run `evvilix merge " + st.Into + "`, then for each conflicted "
        + "file (`evvilix resolve` lists them) edit it so both sides' intent is kept and run "
        + "`evvilix resolve --merged <path>`. Keep version numbers consistent: if both sides "
        + "set a version, use one value everywhere it appears (for example Cargo.toml, "
        + "Cargo.lock, Directory.Build.props and the README). Build and run the relevant tests, "
        + "then submit everything with `evvilix submit -m \"Merge " + st.Into + " into "
        + st.Source + " (R" + r.Number + ")\"`. Report the change number and what you decided "
        + "in each conflict.";

    /// <summary>
    /// Returns the desktop main window, or null when there is no current application or its
    /// lifetime is not the classic desktop kind.
    /// </summary>
    static Avalonia.Controls.Window? MainWindow() =>
        (Application.Current?.ApplicationLifetime as Avalonia.Controls.ApplicationLifetimes
            .IClassicDesktopStyleApplicationLifetime)?.MainWindow;

    // Navigate to the review's home and load its thread.
    // The screen-switching itself lives in the window: it knows which screens are in play
    // (the review screen appears only while a review is open here) and may be mid-teardown.
    public async Task OpenReviewScreen(ulong number)
    {
        // The review is fetched first so its target repository and branch are known; if the fetch
        // throws, no pane is closed and nothing navigates.
        var r = await Server.Review(number);
        CaseOpen = false;
        DeskOpen = false;
        // The review number is stored before Navigate runs, so it is already set while navigation
        // and the screen request proceed.
        pendingReview = number;
        Navigate(r.Target.Repo, r.Target.Branch);
        ReviewScreenRequested?.Invoke();
    }

    /// <summary>
    /// Raised by OpenReviewScreen after navigating; with no subscriber the shell navigates but no
    /// screen switch is requested.
    /// </summary>
    public event Action? ReviewScreenRequested;

    // ---- Work items ---------------------------------------------------------

    public ObservableCollection<ItemRowVm> WorkItems { get; } = [];
    /// <summary>
    /// LoadItems sends null for the first entry, meaning no kind filter; every other entry is sent
    /// as written.
    /// </summary>
    public List<string> ItemKindFilters { get; } =
        ["All kinds", "bug", "feature", "task", "requirement", "risk", "release"];
    /// <summary>
    /// LoadItems sends Unresolved and Done as lowercase values and All as no filter. Every other
    /// entry is sent unchanged, e.g. "Seconded".
    /// </summary>
    public List<string> ItemStateFilters { get; } = ["Unresolved", "Open", "Seconded", "Scheduled", "Duplicate", "Verified", "Done", "All"];
    public ObservableCollection<MatrixRowVm> MatrixRows { get; } = [];
    /// <summary>
    /// The setter raises no change notification, so MatrixChanged is what carries each new column
    /// list to listeners.
    /// </summary>
    public List<MatrixColumn> MatrixColumns { get; private set; } = [];
    public event Action<List<MatrixColumn>>? MatrixChanged;
    public ObservableCollection<BaselineRowVm> Baselines { get; } = [];
    public ObservableCollection<KeyValue> CaseFields { get; } = [];
    public ObservableCollection<LedgerRowVm> CaseChanges { get; } = [];
    public ObservableCollection<ReviewRowVm> CaseReviews { get; } = [];
    public ObservableCollection<ItemRowVm> CaseChildren { get; } = [];
    public ObservableCollection<CaseDocVm> CaseDocs { get; } = [];
    public ObservableCollection<FixedCellVm> CaseFixed { get; } = [];
    public ObservableCollection<CommentRowVm> CaseHistory { get; } = [];

    // The triage desk lists this repository's items; the standalone tracker lists the
    // whole server. All actions reload against that scope.
    public ObservableCollection<ItemRowVm> DeskItems { get; } = [];

    /// <summary>
    /// Each load awaits the one before it, so an exception in LoadItems stops the baselines and
    /// matrix from reloading.
    /// </summary>
    async Task LoadWork()
    {
        await LoadItems();
        await LoadBaselines();
        await LoadMatrix();
    }

    async Task LoadItems()
    {
        // With no repository open there is no scope to query, so the list keeps whatever rows it
        // had.
        if (Repo == null) return;
        // The number is read before Clear, because clearing removes the selected row.
        var keep = SelectedWorkItem?.I.Number;
        var kind = ItemKindFilter == "All kinds" ? null : ItemKindFilter;
        var state = ItemStateFilter == "Unresolved" ? "unresolved"
            : ItemStateFilter == "Done" ? "done"
            : ItemStateFilter == "All" ? null : ItemStateFilter;
        // ItemsMine filters by the current user's name. Blank or whitespace-only search text
        // becomes null, so no search filter is applied.
        var rows = await Server.Items(kind, state,
            ItemsMine ? User.Name : null,
            Repo.Path, ItemSearch.Trim().Length > 0 ? ItemSearch.Trim() : null);
        WorkItems.Clear();
        foreach (var i in rows) WorkItems.Add(new ItemRowVm(i));
        RefreshItemAgents();
        EnsureItemAgentTimer();
        // Reselects by number; if the item is absent from the new rows, FirstOrDefault leaves the
        // selection null.
        if (keep != null)
            SelectedWorkItem = WorkItems.FirstOrDefault(x => x.I.Number == keep);
        // Reapply the exact choice; clear only a selection that no longer exists.
        if (SelectedWorkItem == null && CentreTab == ItemsTab)
            SyncIssuePane(null, null);
    }

    async Task LoadBaselines()
    {
        if (Repo == null) return;
        // Same keep-and-reselect pattern as LoadItems, but keyed on the baseline name.
        var keep = SelectedBaseline?.Name;
        Baselines.Clear();
        foreach (var b in await Server.Baselines(Repo.Path)) Baselines.Add(new BaselineRowVm(b));
        if (keep != null) SelectedBaseline = Baselines.FirstOrDefault(b => b.Name == keep);
    }

    async Task LoadMatrix()
    {
        if (Repo == null) return;
        var m = await Server.Matrix(Repo.Path);
        MatrixColumns = m.Columns;
        MatrixRows.Clear();
        foreach (var r in m.Rows) MatrixRows.Add(new MatrixRowVm(r));
        // Columns of kind "branch" count as branches and all others as baselines. Example: 3 rows
        // and columns [branch, branch, baseline] give "3 items over 2 branches and 1 baselines".
        MatrixHeader = m.Rows.Count == 0
            ? $"No work items with changes in {Repo.Path} yet. Link changes with "
              + "\"Fixes: #n\" in a change description, or from the Case file."
            : $"{m.Rows.Count} items over {m.Columns.Count(c => c.Kind == "branch")} branches and "
              + $"{m.Columns.Count(c => c.Kind != "branch")} baselines. Computed from merge and "
              + "integration records, so back-ports by cherry-pick show as partial.";
        // Raised after the rows are refilled, with the same list now held by MatrixColumns.
        MatrixChanged?.Invoke(m.Columns);
    }

    [RelayCommand] void ShowItems() => CentreTab = ItemsTab;
    [RelayCommand] void ShowMatrix() => CentreTab = WhereFixedTab;
    [RelayCommand] void ShowBaselines() => CentreTab = BaselinesTab;

    [RelayCommand] Task SearchItems() => Guard(LoadItems);

    [RelayCommand]
    Task NewItem() => Guard(async () =>
    {
        var us = await Server.Users();
        var assignees = us.Select(u => u.Name).ToList();
        // The scope defaults to the open repository path; an empty scope means the whole server,
        // as the field hint says.
        var scopeDefault = Repo?.Path ?? "";
        // The change selected in the ledger, if any, is linked when the item is created.
        var link = LedgerChange?.C.Number;
        // From the library the desk runs against the open document: bind it at creation, so
        // the case file opens with the requirement/specification already attached.
        var doc = IsLibrary && SelectedFile is { IsDir: false } lf && Repo != null
            ? Repo.Path + "/" + lf.Path : null;
        // Ask must be set before this command runs, because the ! does not check it. The field
        // order here fixes the indexes read below: 0 kind, 1 title, 2 severity, 3 assignee, 4
        // scope, 5 found-in, 6 description.
        var input = await Ask!(new FormSpec("New issue",
            "One tracker for bugs, features, tasks, requirements, risks and releases. "
            + "Link changes by writing \"Fixes: #n\" in a change description."
            + (link != null ? $" The selected change @{link} will be linked." : "")
            + (doc != null ? " The selected document will be bound." : ""), "Create",
            [
                new FormField("Kind", "bug", ItemKinds.ToList()),
                new FormField("Title", "", null, "e.g. Watchdog not kicked during flash erase"),
                new FormField("Severity", "", ["", "critical", "major", "minor", "cosmetic"]),
                new FormField("Assignee", "", ["", .. assignees]),
                new FormField("Scope", scopeDefault, null,
                    "//depot/repo, //depot, or empty for the whole server"),
                new FormField("Found in", "", null, "baseline or version, e.g. FC7-0.9"),
                new FormField("Description", "", null)]));
        if (input == null) return;
        // Title, scope and found-in are trimmed, but the description keeps its whitespace. An
        // empty severity or assignee comes from the blank list entry.
        var edit = new ItemEdit
        {
            Kind = input[0], Title = input[1].Trim(),
            Severity = input[2], Assignee = input[3],
            Scope = input[4].Trim(), FoundIn = input[5].Trim(), Body = input[6],
        };
        if (link != null) edit.AddChanges.Add(link.Value);
        if (doc != null) edit.AddDocs.Add(doc);
        var it = await Server.ItemCreate(edit);
        Say($"Created #{it.Number} {it.Title}");
        // The state filter is reset to Unresolved before the reload. The new item is then selected
        // by number, but if the kind or search filters exclude it, the selection ends up null.
        ItemStateFilter = "Unresolved";
        await LoadItems();
        CentreTab = ItemsTab;
        SelectedWorkItem = WorkItems.FirstOrDefault(x => x.I.Number == it.Number);
    });

    [RelayCommand] Task OpenCase(ItemRowVm? row) => Guard(async () =>
    {
        if (row == null) return;
        await ShowCase(row.I.Number);
        // CaseOpen is set only after ShowCase completes, so a failed load leaves the case file
        // closed.
        CaseOpen = true;
    });

    [RelayCommand]
    void OpenMatrixCase(MatrixRowVm? row)
    {
        // An explicit row wins; otherwise the matrix selection is used, and with neither nothing
        // happens.
        var r = row ?? SelectedMatrixRow;
        if (r != null) Guard(async () => { await ShowCase(r.R.Item); CaseOpen = true; });
    }

    [RelayCommand]
    void CloseCase()
    {
        CaseOpen = false;
        // Closing returns to the triage desk when a desk node is selected; otherwise the work
        // lists reload and the support panes resync.
        if (SelectedNode?.Kind == NodeKind.Desk) DeskOpen = true;
        else _ = Guard(async () => { await LoadWork(); if (ShowIssuePane) SyncSupportPanes(); });
    }

    /// <summary>
    /// Fetches the case and the user list first. The optional wanted check runs after both awaits,
    /// so a caller can abandon a request that went stale before any state is touched.
    /// </summary>
    async Task ShowCase(ulong n, Func<bool>? wanted = null)
    {
        var cf = await Server.Case(n);
        var users = await Server.Users();
        if (wanted != null && !wanted()) return;
        // The draft comment is cleared only when switching to a different item, so reloading the
        // same item keeps the draft.
        if (CurrentCase != null && CurrentCase.Item.Number != n) CaseText = "";
        // Builds the assignee choices: a blank entry, then the user names, plus the item's current
        // assignee if that name is not a user. Union also drops duplicates. Example: users [u1,
        // u2] with assignee u3 give ["", u1, u2, u3].
        CaseAssignees = ["", .. users.Select(u => u.Name)
            .Union(cf.Item.Assignee.Length == 0 ? [] : [cf.Item.Assignee])];
        CurrentCase = cf;
        LoadCaseVersions(cf);
        var i = cf.Item;
        CaseChanges.Clear();
        foreach (var c in cf.Changes) CaseChanges.Add(new LedgerRowVm(c));
        CaseReviews.Clear();
        foreach (var r in cf.Reviews) CaseReviews.Add(new ReviewRowVm(r));
        CaseChildren.Clear();
        foreach (var c in cf.Children) CaseChildren.Add(new ItemRowVm(c));
        CaseDocs.Clear();
        foreach (var d in cf.Docs) CaseDocs.Add(new CaseDocVm(d));

        // Fixes by scope: the item's own row of the where-fixed matrix, one cell per
        // column of the columns it reaches (its own scope's branches and baselines).
        CaseFixed.Clear();
        // The case matrix's first row is this item's own row; with no rows, the cells list is
        // empty. The loop stops at the shorter list, so 4 columns and 3 cells give 3 pairs.
        var row = cf.Matrix.Rows.FirstOrDefault()?.Cells ?? [];
        for (var k = 0; k < cf.Matrix.Columns.Count && k < row.Count; k++)
            CaseFixed.Add(new FixedCellVm(cf.Matrix.Columns[k], row[k]));

        LoadCaseAttachments(i);
        RefreshItemRow(i);
    }

    // Every case-file mutation routes through here.
    async Task UpdateCase(ItemEdit e, string done)
    {
        // The case is captured before the awaits, so the reload and the message use the item that
        // was edited even if CurrentCase changes meanwhile.
        var cf = CurrentCase;
        if (cf == null) { Say("Open a work item first", error: true); return; }
        await Server.ItemUpdate(cf.Item.Number, e);
        await ReloadCaseKeeping(cf.Item.Number, Of(cf.Item));
        Say($"#{cf.Item.Number}: {done}");
    }

    [RelayCommand]
    Task CaseSetState(string state) => Guard(async () =>
    {
        // A non-blank draft is sent as a comment along with the state. If UpdateCase throws, the
        // draft is not cleared.
        await UpdateCase(new ItemEdit { State = state,
            Comment = CaseText.Trim().Length > 0 ? CaseText.Trim() : null }, "state " + state);
        CaseText = "";
    });

    [RelayCommand]
    Task CaseComment() => Guard(async () =>
    {
        if (CaseText.Trim().Length == 0) { Say("Write a comment first", error: true); return; }
        await UpdateCase(new ItemEdit { Comment = CaseText.Trim() }, "comment added");
        CaseText = "";
    });

    [RelayCommand]
    Task CaseLinkChange() => Guard(async () =>
    {
        if (CurrentCase == null) return;
        var input = await Ask!(new FormSpec("Link a change",
            "Links a submitted change to this item (the same as writing \"Refs: #n\" in its "
            + "description). The where-fixed matrix follows the change through merges and "
            + "cherry-picks.", "Link",
            [new FormField("Change", "", null, "e.g. @42")]));
        if (input == null) return;
        // Accepts "42" or "@42". TrimStart removes every leading @, so "@@42" parses too, while
        // text or a negative number is rejected.
        if (!ulong.TryParse(input[0].Trim().TrimStart('@'), out var ch))
        { Say("Not a change number", error: true); return; }
        var e = new ItemEdit();
        e.AddChanges.Add(ch);
        await UpdateCase(e, "linked change @" + ch);
    });

    [RelayCommand]
    Task CaseBindDocument() => Guard(async () =>
    {
        if (CurrentCase == null) return;
        // The default is the selected file in the open repository, written as a depot path, or
        // empty when no file is selected.
        var path = Repo != null && SelectedFile is { IsDir: false } f ? Repo.Path + "/" + f.Path : "";
        var input = await Ask!(new FormSpec("Bind a document",
            "Binds a requirement, ICD, test procedure or other document to this item. The Case "
            + "file shows its current version, published version and check-out.", "Bind",
            [new FormField("Document", path, null, "//depot/repo/path/to/document.docx")]));
        if (input == null) return;
        var e = new ItemEdit();
        e.AddDocs.Add(input[0].Trim());
        await UpdateCase(e, "document bound");
    });

    [RelayCommand]
    Task CaseNotNeeded() => Guard(async () =>
    {
        if (CurrentCase == null) return;
        // Offers only branch columns whose cell is "missing", as repo@branch without duplicates.
        // The first one is preselected.
        var branches = CaseFixed.Where(c => c.Cell == "missing" && c.Kind == "branch")
            .Select(c => c.C.Repo + "@" + c.C.Branch).Distinct().ToList();
        if (branches.Count == 0) { Say("No branch is missing this fix", error: true); return; }
        var input = await Ask!(new FormSpec("Fix not needed",
            "Marks a branch where this fix is deliberately not needed (e.g. the code did not exist "
            + "there). The matrix shows it as 'not needed' instead of missing.", "Mark",
            [new FormField("Branch", branches[0], branches),
             new FormField("Reason", "", null)]));
        if (input == null) return;
        // A comment is added only when a reason is given.
        var e = new ItemEdit { Comment = input[1].Trim().Length > 0
            ? "Not needed on " + input[0] + ": " + input[1].Trim() : null };
        e.AddNotNeeded.Add(input[0]);
        await UpdateCase(e, "not needed on " + input[0]);
    });

    [RelayCommand]
    void OpenCaseReview(ReviewRowVm? r)
    {
        if (r == null) return;
        CaseOpen = false;
        // Unlike OpenReviewScreen, this fetches nothing and raises no screen request; it navigates
        // using the row's own target.
        pendingReview = r.R.Number;
        Navigate(r.R.Target.Repo, r.R.Target.Branch);
    }

    // ---- Baselines and releases ---------------------------------------------

    [RelayCommand] Task NewBaseline() => Guard(() => CreateBaseline("baseline"));

    /// <summary>
    /// Creates a release rather than a plain baseline; the form text describes a release as a
    /// baseline with a release work item.
    /// </summary>
    [RelayCommand] Task NewRelease() => Guard(() => CreateBaseline("release"));

    /// <summary>
    /// Creates a baseline of the given kind. Both a repository and a branch are required, since the
    /// baseline pins the branch's state.
    /// </summary>
    async Task CreateBaseline(string kind)
    {
        if (Repo == null || Branch == null) { Say("Open a repository first", error: true); return; }
        // With no ledger selection, at is null and the head is pinned; the server reports the
        // pinned change in b.Change.
        var at = LedgerChange?.C.Number;
        var input = await Ask!(new FormSpec(kind == "release" ? "New release" : "New baseline",
            (kind == "release"
                ? "A release is a baseline with a release work item for its notes, sign-off and "
                  + "artifacts. "
                : "A baseline names an exact state of a branch, like a Perforce label or a git "
                  + "tag. ")
            + $"It pins {Repo.Path} ▸ {Branch.Name} at {(at != null ? $"change @{at}" : "its head")}"
            + " and never moves.", "Create",
            [new FormField("Name", "", null, "e.g. FC7-1.0.0"),
             new FormField("Description", "", null)]));
        if (input == null) return;
        var b = await Server.BaselineCreate(input[0].Trim(), Repo.Path, Branch.Name, at, kind,
            input[1].Trim());
        // b.Item is reported only when the server returns one, which the release form text says a
        // release gets.
        Say($"Created {kind} {b.Name} at @{b.Change}"
            + (b.Item is { } ri ? $" with release item #{ri}" : ""));
        // The matrix is reloaded too, because the header counts non-branch columns as baselines.
        await LoadBaselines();
        await LoadMatrix();
        CentreTab = BaselinesTab;
        SelectedBaseline = Baselines.FirstOrDefault(x => x.Name == b.Name);
    }

    [RelayCommand]
    Task ReleaseNotes() => Guard(async () =>
    {
        if (Repo == null) return;
        if (Baselines.Count == 0) { Say("Create a baseline first", error: true); return; }
        var names = Baselines.Select(b => b.Name).ToList();
        // The default From is the name after To in list order. Example: names [v3, v2, v1] with To
        // v2 give From v1; when To is last, From is empty and the title omits the arrow.
        var to = SelectedBaseline?.Name ?? names[0];
        var from = names.SkipWhile(n => n != to).Skip(1).FirstOrDefault() ?? "";
        var input = await Ask!(new FormSpec("Release notes",
            "Lists the work items fixed in the later baseline and not in the earlier one, from "
            + "merge and integration records, with the changes in between.", "Generate",
            [new FormField("From", from, ["", .. names]),
             new FormField("To", to, names)]));
        if (input == null) return;
        var notes = await Server.Notes(Repo.Path, input[0], input[1]);
        // The notes are drawn in the diff pane. Blank lines are dropped, and lines starting with #
        // get a shaded background.
        if (!ShowLedger) CentreTab = BaselinesTab;
        ClearDiff();
        DiffTitle = $"Release notes {(input[0].Length > 0 ? input[0] + " → " : "")}{input[1]}: "
            + $"{notes.Items.Count} items, {notes.Changes.Count} changes";
        foreach (var line in notes.Text.Split('\n').Where(l => l.Trim().Length > 0))
            Diff.Add(new DiffLineVm("", "", "", line,
                line.StartsWith('#') ? Brush.Parse("#E8ECF0") : Brushes.Transparent,
                Native.Ink));
        BottomTab = HistoryTab;
        Say($"Release notes: {notes.Items.Count} items, {notes.Changes.Count} changes");
    });

    /// <summary>
    /// The value must not be null: the null-forgiving ! does no check, so a null throws on first
    /// use.
    /// </summary>
    void ShowBaseline(BaselineRowVm? value)
    {
        Details.Clear();
        DetailsTitle = (value!.Kind == "release" ? "Release" : "Baseline") + " " + value.Name;
        Details.Add(new KeyValue("Pins", $"{value.B.Repo} ▸ {value.Branch} at {value.Change}"));
        Details.Add(new KeyValue("Created", value.By + ", " + value.When));
        if (value.Description.Length > 0)
            Details.Add(new KeyValue("Description", value.Description));
        if (value.Item.Length > 0)
            Details.Add(new KeyValue("Release item", value.Item, Native.Signal));
        RightTab = 1;
    }

    [RelayCommand]
    void OpenDeskItem(ItemRowVm? row)
    {
        // Falls back to the desk's selected item, and reports an error when there is neither.
        row ??= DeskSelectedItem;
        if (row == null) { Say("Select a work item", error: true); return; }
        Guard(async () => { await ShowCase(row.I.Number); CaseOpen = true; });
    }

    // The work items bound to a document, fetched on demand.
    async Task<List<WorkItem>> ItemsBinding(string depotPath) =>
        (await Server.Items(null, null, null, null, null)).Where(i => i.Docs.Contains(depotPath)).ToList();

    // The opened workspace a column or record line represents: a sidebar workspace node
    // carries it in the nav item, the repo and branch workspace tables carry it directly,
    // and an explicit argument (a row's context menu) wins.
    EvviLix.Client.AgentWorkspace? WorkspaceOf(object? target) => target switch
    {
        NavWsVm w => w.W,
        WorkspaceRowVm w => w.W,
        EvviLix.Client.AgentWorkspace a => a,
        _ => Workspace,
    };
}
