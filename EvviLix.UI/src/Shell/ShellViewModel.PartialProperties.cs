/*
 * These are the change hooks for the shell view model's partial properties. The toolkit's
 * generated setter calls the matching On…Changed method only when the new value differs from the
 * old one. Each hook then raises notifications for the computed properties that depend on it and
 * starts any follow-up work. Choosing a left tab resets workspace state, saves the tabs, rebuilds
 * navigation and then starts a load that depends on the tab's kind. Editor, wiki and
 * list-selection hooks pass edits and selections on to shared helpers, and a zoom change is
 * written to a file.
 */
using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using EvviLix.Client;

namespace EvviLix.UI.Shell;

public sealed partial class ShellViewModel : ObservableObject
{
    [ObservableProperty]
    public partial LeftTabVm? SelectedLeftTab { get; set; }

    partial void OnSelectedLeftTabChanged(LeftTabVm? value)
    {
        // Tabs are matched by reference, so a null value deselects every tab, and a tab that is
        // equal but not the same instance is not marked selected.
        foreach (var t in LeftTabs) t.IsSelected = ReferenceEquals(t, value);
        OnPropertyChanged(nameof(IsMyWorkTab));
        OnPropertyChanged(nameof(IsServerTab));
        OnPropertyChanged(nameof(IsWorkspaceTab));
        OnPropertyChanged(nameof(ShowWorkspacePending));
        // For example, going from a workspace tab with root A to one with root B leaves
        // Workspace.Root as A, which differs from B, so the state is cleared. Reselecting a tab
        // with the same root keeps the loaded workspace. Any tab kind other than Workspace always
        // clears it.
        if (!IsWorkspaceTab || Workspace?.Root != value?.Root)
        {
            // Moving between tabs must rebuild the tree; a stale one shows another project's changes under this name.
            Workspace = null;
            WsStatus = null;
            Pending.Clear();
            SelectedPending = null;
            MappingRows.Clear();
            StatusWorkspace = "";
            ApplyWorkspaceState();
        }
        // A workspace opens on changes when there are any, otherwise on its description to fill in.
        if (CentreTab == PendingTab && !ShowWorkspacePending) CentreTab = FilesTab;
        SelectSupportTabs();
        SaveTabs();
        RebuildNav();
        // The bookkeeping above runs even while selectingTab is set. Only the navigation and load
        // below are skipped, so selecting a tab from code does not start a second load.
        if (value == null || selectingTab) return;
        switch (value.Kind)
        {
            case LeftTabKind.MyWork:
                // If the desk node exists and is not yet selected, selecting it is enough.
                // Otherwise, including when no desk node exists, the desk pane is opened directly
                // and its data loaded here.
                var desk = Binder.FirstOrDefault(n => n.Kind == NodeKind.Desk);
                if (desk != null && !ReferenceEquals(SelectedNode, desk)) SelectedNode = desk;
                else { AdminOpen = false; CaseOpen = false; DeskOpen = true; tabLoad = Guard(LoadDesk); }
                break;
            case LeftTabKind.Server:
                SelectedNode = Binder.FirstOrDefault(n => n.Kind == NodeKind.Program);
                break;
            case LeftTabKind.Workspace:
                // The task is kept in tabLoad. The lookup uses the cached Workspaces list first
                // and refreshes it from disk at most once when the root is missing.
                tabLoad = Guard(async () =>
                {
                    var w = Workspaces.FirstOrDefault(w => w.Root == value.Root);
                    if (w == null)
                    {
                        await RefreshWorkspaces(false);
                        w = Workspaces.FirstOrDefault(w => w.Root == value.Root);
                    }
                    // The user may have clicked elsewhere while the list was fetched; do not move them again.
                    if (!ReferenceEquals(SelectedLeftTab, value)) return;
                    // A root that is still absent after the refresh means the saved tab is stale,
                    // so the user is told and the tab is closed.
                    if (w == null) { Say($"Workspace {value.Title} is no longer on this computer", true); CloseTab(value); return; }
                    await ChooseWorkspaceAsync(w);
                });
                break;
        }
    }

    [ObservableProperty]
    public partial bool WsThreadsExpanded { get; set; }

    partial void OnWsThreadsExpandedChanged(bool value)
    {
        OnPropertyChanged(nameof(WsThreadsChevron));
        OnPropertyChanged(nameof(HasWorkspaceArchivedThreads));
        OnPropertyChanged(nameof(ShowWsArchivedThreads));
    }

    [ObservableProperty]
    public partial string EdTitle { get; set; } = "";

    /// <summary>
    /// Plain text fields report an edit with false. The combo fields below go through ComboEdited
    /// instead.
    /// </summary>
    partial void OnEdTitleChanged(string value) => FieldEdited(false);

    [ObservableProperty]
    public partial string EdBody { get; set; } = "";

    partial void OnEdBodyChanged(string value) => FieldEdited(false);
    [ObservableProperty]
    public partial string? EdKind { get; set; }

    /// <summary>
    /// The lambda lets ComboEdited write an item's Kind back into EdKind. Such a write calls this
    /// hook again only if the value actually changes.
    /// </summary>
    partial void OnEdKindChanged(string? value) => ComboEdited(value, it => EdKind = it.Kind);
    [ObservableProperty]
    public partial string? EdState { get; set; }

    partial void OnEdStateChanged(string? value) => ComboEdited(value, it => EdState = it.State);
    [ObservableProperty]
    public partial string? EdSeverity { get; set; }

    partial void OnEdSeverityChanged(string? value) => ComboEdited(value, it => EdSeverity = it.Severity);
    [ObservableProperty]
    public partial string? EdAssignee { get; set; }

    partial void OnEdAssigneeChanged(string? value) => ComboEdited(value, it => EdAssignee = it.Assignee);

    [ObservableProperty]
    public partial string EdFoundIn { get; set; } = "";

    partial void OnEdFoundInChanged(string value) => FieldEdited(false);

    [ObservableProperty]
    public partial string EdLabels { get; set; } = "";

    partial void OnEdLabelsChanged(string value) => FieldEdited(false);

    [ObservableProperty]
    public partial bool CaseSaving { get; set; }

    partial void OnCaseSavingChanged(bool value)
    {
        OnPropertyChanged(nameof(CaseHasUnsavedEdits));
        UpdateSaveState();
    }

    /// <summary>
    /// The attribute makes the generated setter also raise CaseBodyReadOnly, so only
    /// EnhanceDescriptionText needs raising by hand.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(CaseBodyReadOnly))]
    public partial bool CaseEnhancing { get; set; }

    partial void OnCaseEnhancingChanged(bool value) =>
        OnPropertyChanged(nameof(EnhanceDescriptionText));

    [ObservableProperty]
    public partial TicketVersion? SelectedTicketVersion { get; set; }

    /// <summary>
    /// Choosing an entry in the version list hands it straight to ShowTicketVersion, null included.
    /// </summary>
    partial void OnSelectedTicketVersionChanged(TicketVersion? value) => ShowTicketVersion(value);

    [ObservableProperty]
    public partial bool ViewingVersion { get; set; }

    partial void OnViewingVersionChanged(bool value)
    {
        OnPropertyChanged(nameof(CaseHasUnsavedEdits));
        OnPropertyChanged(nameof(CaseBodyReadOnly));
        UpdateSaveState();
    }

    [ObservableProperty]
    public partial bool RecordingPaused { get; set; }

    partial void OnRecordingPausedChanged(bool value) =>
        OnPropertyChanged(nameof(RecordPauseText));

    // A change to the picker is an intent — the server owns the list, so the page list is re-read
    // rather than filtered locally.
    [ObservableProperty]
    public partial WikiScopeVm? WikiScope { get; set; }

    partial void OnWikiScopeChanged(WikiScopeVm? value)
    {
        // Clearing the picker does nothing, so the current page list stays until a real scope is
        // chosen.
        if (value == null) return;
        LeaveWikiEdit();
        // A scope change leaves edit mode first, then reloads the list with no page preselected.
        Guard(() => LoadWikiPages(null));
    }

    [ObservableProperty]
    public partial WikiInfo? SelectedWikiPage { get; set; }

    partial void OnSelectedWikiPageChanged(WikiInfo? value)
    {
        // Ignore the reset the list itself does while it is being repopulated.
        if (value == null || wikiListing) return;
        LeaveWikiEdit();
        Guard(() => OpenWikiPage(value.Slug, null));
    }

    [ObservableProperty]
    public partial WikiPage? WikiCurrent { get; set; }

    partial void OnWikiCurrentChanged(WikiPage? value) => OnPropertyChanged(nameof(HasWikiPage));

    [ObservableProperty]
    public partial string WikiMode { get; set; } = "view";

    partial void OnWikiModeChanged(string value)
    {
        OnPropertyChanged(nameof(IsWikiView));
        OnPropertyChanged(nameof(IsWikiEdit));
        OnPropertyChanged(nameof(IsWikiHistory));
        // The bottom context pane is only rebuilt while the wiki tab is on screen. Mode changes on
        // a hidden tab wait until it is shown.
        if (CentreTab == WikiTab) ContextChanged();
    }

    [ObservableProperty]
    public partial string WikiEditTitle { get; set; } = "";

    partial void OnWikiEditTitleChanged(string value) => WikiEdited();

    [ObservableProperty]
    public partial string WikiEditText { get; set; } = "";

    partial void OnWikiEditTextChanged(string value) => WikiEdited();

    [ObservableProperty]
    public partial string WikiEditComment { get; set; } = "";

    partial void OnWikiEditCommentChanged(string value) => WikiEdited();

    [ObservableProperty]
    public partial string WikiBanner { get; set; } = "";

    partial void OnWikiBannerChanged(string value) => OnPropertyChanged(nameof(HasWikiBanner));

    [ObservableProperty]
    public partial string WikiFilter { get; set; } = "";

    /// <summary>
    /// Unlike a scope change, the filter keeps the open page's slug so it can stay selected, or
    /// passes null when no page is open.
    /// </summary>
    partial void OnWikiFilterChanged(string value) => ListWikiPages(WikiCurrent?.Slug);

    [ObservableProperty]
    public partial WikiPage? WikiConflict { get; set; }

    partial void OnWikiConflictChanged(WikiPage? value)
    {
        OnPropertyChanged(nameof(WikiHasConflict));
        // Their changes show in the bottom pane while the conflict is open.
        if (CentreTab == WikiTab) ContextChanged();
    }

    [ObservableProperty]
    public partial PrStatus? CurrentPr { get; set; }

    /// <summary>
    /// Both a cleared and a newly loaded pull request status refresh the merge-related state.
    /// </summary>
    partial void OnCurrentPrChanged(PrStatus? value) => NotifyMerge();

    [ObservableProperty]
    public partial ItemRowVm? SelectedWorkItem { get; set; }

    partial void OnSelectedWorkItemChanged(ItemRowVm? value)
    {
        // The syncingItemRow flag skips selections made by the sync itself. The pane only follows
        // the list while the Items tab is showing.
        if (value != null && !syncingItemRow && CentreTab == ItemsTab)
            SyncIssuePane(value.I.Number, value.I.UpdatedNs);
    }

    [ObservableProperty]
    public partial string ItemKindFilter { get; set; } = "All kinds";

    partial void OnItemKindFilterChanged(string value) => Guard(LoadItems);

    [ObservableProperty]
    public partial string ItemStateFilter { get; set; } = "Unresolved";

    partial void OnItemStateFilterChanged(string value) => Guard(LoadItems);

    [ObservableProperty]
    public partial MatrixRowVm? SelectedMatrixRow { get; set; }

    partial void OnSelectedMatrixRowChanged(MatrixRowVm? value)
    {
        // Matrix rows carry no update stamp, so null is passed where item rows pass UpdatedNs.
        if (value != null && CentreTab == WhereFixedTab) SyncIssuePane(value.R.Item, null);
    }

    [ObservableProperty]
    public partial BaselineRowVm? SelectedBaseline { get; set; }

    partial void OnSelectedBaselineChanged(BaselineRowVm? value)
    {
        // Baseline rows are only shown while the Baselines tab is the centre tab.
        if (value != null && CentreTab == BaselinesTab) ShowBaseline(value);
    }

    [ObservableProperty]
    public partial bool CaseOpen { get; set; }

    partial void OnCaseOpenChanged(bool value)
    {
        WorkOpenChanged();
        // Opening a case closes the admin and desk panes. Closing it leaves them as they were.
        if (value) { AdminOpen = false; DeskOpen = false; }
    }

    [ObservableProperty]
    public partial CaseFile? CurrentCase { get; set; }

    partial void OnCurrentCaseChanged(CaseFile? value) => OnPropertyChanged(nameof(HasCase));

    /// <summary>
    /// Items start filtered to the current user's work, and flipping the filter reloads through
    /// Guard(LoadItems).
    /// </summary>
    [ObservableProperty]
    public partial bool ItemsMine { get; set; } = true;

    partial void OnItemsMineChanged(bool value) => Guard(LoadItems);

    /// <summary>
    /// The initializer reads the saved zoom, so a value written by the hook below is restored at
    /// startup.
    /// </summary>
    [ObservableProperty]
    public partial double UiZoom { get; set; } = LoadZoom();

    partial void OnUiZoomChanged(double value)
    {
        OnPropertyChanged(nameof(ZoomResetText));
        // For example, a value of 1.25 formats as "Zoom 125%".
        Say($"Zoom {value * 100:0}%  (Ctrl + / Ctrl − / Ctrl 0)");
        // In the browser, zoom lasts only for the session and nothing is written to disk.
        if (OperatingSystem.IsBrowser()) return;
        // IO and permission failures are swallowed, so the new zoom still applies but is not
        // remembered.
        try
        {
            // CreateDirectory does nothing when the folder already exists, so this is fine on
            // every change.
            Directory.CreateDirectory(Path.GetDirectoryName(ZoomFile)!);
            // The invariant culture writes 1.25 rather than 1,25 in every locale.
            File.WriteAllText(ZoomFile, value.ToString(CultureInfo.InvariantCulture));
        }
        catch (IOException) { } catch (UnauthorizedAccessException) { }
    }

}
