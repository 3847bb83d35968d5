/*
 * Relay-command handlers on the shell view model turn user actions into RPC calls,
 * workspace-history moves and tab changes. Each async RPC command follows the same path: it
 * returns early when Client or the needed selection is null, copies the selection into a local,
 * awaits one client call, reads optional keys from the returned result with literal fallbacks,
 * appends one line to the feed, and then refreshes. Any exception, including one from the refresh,
 * is caught and becomes a "… failed" feed line instead of propagating. Workspace browsing shares
 * two list-based stacks with SelectedWorkspaceVersion: every move pushes the point being left onto
 * the opposite stack, then updates the buttons and starts an unawaited view refresh. The tab
 * commands keep _selectedTab and the IsSelected flags of the whole tab tree in agreement.
 */
using System.Reflection;
using System.Text.Json;
using Avalonia.Media;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using EvviLix.Ipc;
using EvviLix.Kernel.Core.Binders;
using EvviLix.Ui.Binder;
using EvviLix.UI.Shared;

namespace EvviLix.UI.Shell;

public sealed partial class ShellViewModel : ObservableObject
{
    /// <summary>
    /// Only swaps the temporary screen; there is no client check, so this works with no connection.
    /// </summary>
    [RelayCommand]
    private void ShowShelves()
        => TemporaryScreenMode = ShellTemporaryScreen.Shelves;

    [RelayCommand]
    private void ShowReviews()
        => TemporaryScreenMode = ShellTemporaryScreen.Review;

    [RelayCommand]
    private async Task Shelve()
    {
        // Without a client the command does nothing and writes nothing to the feed.
        if (Client is null)
            return;

        try
        {
            var result = await Client.ShelveAsync(ShelveMessage.Trim());
            // A missing shelfId key gives "?", but a key that holds null gives null, which prints
            // as nothing in the feed line.
            var id = result.TryGetValue("shelfId", out var idObj) ? idObj?.ToString() : "?";
            // The message is cleared only after the call succeeds, so a failed shelve keeps the
            // typed text for another try.
            ShelveMessage = string.Empty;
            AppendFeed($"Shelved pending changes as {id}{GetStatusSuffix(result)}");
            // This sits inside the try, so if the refresh throws, "Shelve failed" is appended
            // after the success line.
            await RefreshAsync();
        }
        catch (Exception ex)
        {
            AppendFeed($"Shelve failed: {ex.Message}");
        }
    }

    [RelayCommand]
    private async Task Unshelve()
    {
        if (Client is null || SelectedShelf is null)
            return;

        // The selection is copied before the await because the property can be reassigned while
        // the call runs; the local keeps the id and FileCount in the message tied to the shelf
        // that was actually sent.
        var shelf = SelectedShelf;
        var shelfId = shelf.Id;
        try
        {
            // Confirmed-by-definition: no prompt. Unshelve creates a draft
            // under SHELVED/<id>, the studio's FsWatcher routes the
            // appeared draft to BACKGROUND, the user reviews + confirms
            // from the regular workspace UX. The per-file picker that
            // used to prompt here is still reachable via the CLI
            // `unshelve --file <path>` flow.
            var result = await Client.UnshelveAsync(shelfId);
            // The local stash entry is removed only when the call returns without throwing, so a
            // failed unshelve leaves the list unchanged.
            RemoveShelfStashEntry(shelfId);
            var status = GetStatusSuffix(result);
            // FileCount 1 gives "1 change draft." and 3 gives "3 changes draft.".
            AppendFeed($"Unshelved stash {shelfId}{status} · {shelf.FileCount} change{(shelf.FileCount == 1 ? "" : "s")} draft.");
            await RefreshAsync();
        }
        catch (Exception ex)
        {
            AppendFeed($"Unshelve failed: {ex.Message}");
        }
    }

    [RelayCommand]
    private async Task SubmitShelf()
    {
        if (Client is null || SelectedShelf is null)
            return;

        var shelf = SelectedShelf;
        try
        {
            var result = await Client.SubmitShelfAsync(shelf.Id);
            RemoveShelfStashEntry(shelf.Id);
            // Without filesSubmitted the count falls back to shelf.FileCount as text. Both
            // branches of that fallback give the same string, for example "1" or "4".
            var files = result.TryGetValue("filesSubmitted", out var filesObj) ? filesObj?.ToString() : (shelf.FileCount == 1 ? "1" : shelf.FileCount.ToString());
            var reviewId = result.TryGetValue("reviewCaseRelPath", out var reviewObj) ? reviewObj?.ToString() : "(none)";
            // Plurality is decided by comparing the text with "1": "1" gives "change", "4" gives
            // "changes", and a null value also gives "changes".
            AppendFeed($"Submitted stash {shelf.Id}: {files} change{(files == "1" ? string.Empty : "s")} submitted · review {reviewId}{GetStatusSuffix(result)}");
            await RefreshAsync();
        }
        catch (Exception ex)
        {
            AppendFeed($"Submit failed: {ex.Message}");
        }
    }

    [RelayCommand]
    private async Task DeleteShelf()
    {
        if (Client is null || SelectedShelf is null)
            return;

        var shelf = SelectedShelf;
        var shelfId = shelf.Id;
        try
        {
            var result = await Client.DeleteShelfAsync(shelfId);
            RemoveShelfStashEntry(shelfId);
            // A missing deleted key is shown as "1", so the line reads "1 pending change".
            var deleted = result.TryGetValue("deleted", out var deletedObj) ? deletedObj?.ToString() : "1";
            AppendFeed($"Deleted stash {shelfId}: {deleted} pending change{(deleted == "1" ? string.Empty : "s")}{GetStatusSuffix(result)}");
            await RefreshAsync();
        }
        catch (Exception ex)
        {
            AppendFeed($"Delete shelf failed: {ex.Message}");
        }
    }

    [RelayCommand]
    private async Task RequestReview()
    {
        if (Client is null || SelectedDraftForReview is null)
            return;

        var draft = SelectedDraftForReview;
        try
        {
            // The message is trimmed and the reviewer text is parsed by ParsePeople. Both inputs
            // are cleared only after the request succeeds.
            var result = await Client.RequestReviewAsync(draft.Id, ReviewMessage.Trim(), ParsePeople(ReviewReviewers));
            ReviewMessage = string.Empty;
            ReviewReviewers = string.Empty;
            // GetValueOrDefault yields null for a missing reviewId, and the ?? turns that into
            // "(no number)".
            AppendFeed($"Review opened for {DisplayPath(draft.LeftBinderPath)} as {result.GetValueOrDefault("reviewId") ?? "(no number)"}");
            await RefreshAsync();
        }
        catch (Exception ex)
        {
            AppendFeed($"Request Review failed: {ex.Message}");
        }
    }

    [RelayCommand]
    private async Task Approve()
    {
        if (Client is null || SelectedReview is null)
            return;

        var review = SelectedReview;
        try
        {
            var result = await Client.ApproveReviewAsync(review.Id);
            // Review-state actions label the new state through the resolver and refresh with
            // RefreshAfterActionAsync, while the shelf and draft commands above use RefreshAsync.
            var state = ReviewActionStateLabelResolver.Resolve(result);
            AppendFeed($"Review {review.DisplayTitle} moved to {state}");
            await RefreshAfterActionAsync();
        }
        catch (Exception ex)
        {
            AppendFeed($"Approve failed: {ex.Message}");
        }
    }

    // -- Workspace-browse back / forward --

    [RelayCommand]
    private void BackToCurrentVersion()
    {
        // From live there is nothing to leave, so the stacks stay untouched.
        if (!IsInWorkspaceBrowseMode) return;
        // Jump fully out of browse mode to live. Clear the forward stack
        // because we're leaving the timeline entirely; the user should
        // start a fresh browse if they want to re-walk anywhere.
        _workspaceBackStack.Clear();
        _workspaceForwardStack.Clear();
        // This is the only refresh call in the file that passes resetSelection: true.
        SelectedWorkspaceVersion = null;
        UpdateWorkspaceBrowseButtons();
        // The refresh task is discarded, so the command returns before the view reloads and this
        // method never sees any exception from it.
        _ = RefreshWorkspaceViewAsync(resetSelection: true);
    }

    /// <summary>
    /// Wired to the toolbar's New Version (next) button. Walks one step
    /// forward through the browse path; if the forward stack is
    /// empty, jumps to the newest committed point (or live, if there are
    /// no committed points at all). It is a no-op while live.
    /// </summary>
    [RelayCommand]
    private void NewerVersion()
    {
        if (!IsInWorkspaceBrowseMode) return;
        // The lists act as stacks whose top is the last element. For example, with back [A],
        // current B and forward [C], this gives back [A, B], current C and forward [].
        if (_workspaceForwardStack.Count > 0)
        {
            var forwardEntry = _workspaceForwardStack.Last();
            _workspaceForwardStack.RemoveAt(_workspaceForwardStack.Count - 1);
            if (SelectedWorkspaceVersion is { } current)
                _workspaceBackStack.Add(current);
            SelectedWorkspaceVersion = forwardEntry;
            UpdateWorkspaceBrowseButtons();
            _ = RefreshWorkspaceViewAsync();
            return;
        }
        // No forward history -> jump to newest, or live if there are no
        // committed POINTs yet.
        if (WorkspaceVersions.Count > 0)
        {
            if (SelectedWorkspaceVersion is { } current)
                _workspaceBackStack.Add(current);
            // Jumping to newest drops any forward path, because that path no longer follows from
            // the new position.
            _workspaceForwardStack.Clear();
            SelectedWorkspaceVersion = WorkspaceVersions[0];
            UpdateWorkspaceBrowseButtons();
            _ = RefreshWorkspaceViewAsync();
            return;
        }
        // With no committed points, this goes through BackToCurrentVersion, which also clears both
        // stacks.
        BackToCurrentVersion();
    }

    /// <summary>
    /// Wired to the toolbar's Older Version (previous) button. Walks one
    /// step further back through the browse path.
    ///
    /// <para>
    /// When there's no back history but the user is at LIVE and the
    /// workspace has committed points, the browse path starts: we enter browse
    /// mode AT the newest committed point (the most recent fully-committed
    /// version, e.g. vN since vN+1 is the live working tip). The
    /// Older Version button enables once the workspace has at least one
    /// committed version.
    /// </para>
    ///
    /// <para>
    /// Push the point we're moving away from onto the forward stack so
    /// "newest" can jump back without losing position.
    /// </para>
    /// </summary>
    [RelayCommand]
    private void OlderVersion()
    {
        // An empty back stack means there is no recorded point to step back to.
        if (_workspaceBackStack.Count == 0)
        {
            // From live with no history yet: enter browse mode AT the newest
            // committed point. If there are no committed points yet, do
            // nothing. Push live onto the forward stack so "newer" still
            // works after this first hop into browse.
            if (!IsInWorkspaceBrowseMode)
            {
                if (WorkspaceVersions.Count == 0) return;
                // Example: live with versions [v3, v2, v1] gives forward [Live] and selected v3,
                // so a later NewerVersion pops Live.
                _workspaceForwardStack.Add(WorkspaceViewVm.Live);
                SelectedWorkspaceVersion = WorkspaceVersions[0];
                UpdateWorkspaceBrowseButtons();
                _ = RefreshWorkspaceViewAsync();
                return;
            }
            return; // already deepest we can go (e.g. at the oldest point)
        }
        // This mirrors NewerVersion: pop the back top and push the current point onto the forward
        // stack.
        var backEntry = _workspaceBackStack.Last();
        _workspaceBackStack.RemoveAt(_workspaceBackStack.Count - 1);
        if (SelectedWorkspaceVersion is { } current)
            _workspaceForwardStack.Add(current);
        SelectedWorkspaceVersion = backEntry;
        UpdateWorkspaceBrowseButtons();
        _ = RefreshWorkspaceViewAsync();
    }

    [RelayCommand]
    private async Task RestoreTicketVersion()
    {
        if (Client is null || SelectedCaseFile is null)
            return;
        // Restoring applies only while a case snapshot is the selection.
        if (!IsCaseSnapshotSelection)
            return;

        // Both paths lose their leading slashes and are compared ignoring case. So "/a/B.md" and
        // "a/b.md" count as the same file, and no request is sent.
        var snapshotRelPath = CaseSnapshotRelPath.TrimStart('/');
        var targetRelPath = SelectedCaseFile.RelPath.TrimStart('/');
        if (string.Equals(snapshotRelPath, targetRelPath, StringComparison.OrdinalIgnoreCase))
            return;

        try
        {
            var result = await Client.RestoreCaseSnapshotAsync(snapshotRelPath, targetRelPath);
            // Without ticketName the feed names the restored target by its relative path.
            var ticketName = result.TryGetValue("ticketName", out var ticketNameObj) ? ticketNameObj?.ToString() : targetRelPath;
            AppendFeed($"Restored {ticketName} from snapshot {DisplayPath(snapshotRelPath)}.");
            await RefreshAsync();
        }
        catch (Exception ex)
        {
            AppendFeed($"Restore version failed: {ex.Message}");
        }
    }

    [RelayCommand]
    private async Task AddReviewer()
    {
        // Whitespace-only input is ignored before any call is made. The name is trimmed, and the
        // input is cleared only after success.
        if (Client is null || SelectedReview is null || string.IsNullOrWhiteSpace(AddReviewerInput))
            return;

        var review = SelectedReview;
        try
        {
            var username = AddReviewerInput.Trim();
            var result = await Client.AddReviewerAsync(review.Id, username);
            AddReviewerInput = string.Empty;
            AppendFeed($"Added reviewer {username} to review");
            await RefreshAsync();
        }
        catch (Exception ex)
        {
            AppendFeed($"Add reviewer failed: {ex.Message}");
        }
    }

    [RelayCommand]
    private async Task RerequestReview()
    {
        if (Client is null || SelectedReview is null)
            return;

        var review = SelectedReview;
        try
        {
            var result = await Client.RerequestReviewAsync(review.Id);
            // The fallback labels differ by action: "In Review" here and in reopen, "Pending" for
            // mark-ready, and "InProgress" for make-draft.
            var state = result.TryGetValue("reviewState", out var stateObj) ? stateObj?.ToString() : "In Review";
            AppendFeed($"Review {review.Namespace} requested again and returned to {state}");
            await RefreshAfterActionAsync();
        }
        catch (Exception ex)
        {
            AppendFeed($"Re-request failed: {ex.Message}");
        }
    }

    [RelayCommand]
    private async Task MarkReviewReady()
    {
        if (Client is null || SelectedReview is null)
            return;

        var review = SelectedReview;
        try
        {
            var result = await Client.MarkReviewReadyAsync(review.Id);
            var state = result.TryGetValue("reviewState", out var stateObj) ? stateObj?.ToString() : "Pending";
            AppendFeed($"Review {review.Namespace} marked ready and returned to {state}");
            await RefreshAfterActionAsync();
        }
        catch (Exception ex)
        {
            AppendFeed($"Mark ready failed: {ex.Message}");
        }
    }

    [RelayCommand]
    private async Task MakeReviewDraft()
    {
        if (Client is null || SelectedReview is null)
            return;

        var review = SelectedReview;
        try
        {
            var result = await Client.MakeReviewDraftAsync(review.Id);
            var state = result.TryGetValue("reviewState", out var stateObj) ? stateObj?.ToString() : "InProgress";
            AppendFeed($"Review {review.Namespace} moved back to {state}");
            await RefreshAfterActionAsync();
        }
        catch (Exception ex)
        {
            AppendFeed($"Make draft failed: {ex.Message}");
        }
    }

    [RelayCommand]
    private async Task EditReviewPolicy()
    {
        if (Client is null || SelectedReview is null)
            return;

        var review = SelectedReview;
        try
        {
            // The policy values are fixed here (Unanimous, RequireAllReviewers false,
            // AllowAuthorApprove true); no UI input feeds them.
            var result = await Client.SetReviewPolicyAsync(review.Id, ApprovalPolicy.Unanimous, RequireAllReviewers: false, AllowAuthorApprove: true);
            AppendFeed($"Review policy updated for {review.Namespace}");
            await RefreshAfterActionAsync();
        }
        catch (Exception ex)
        {
            AppendFeed($"Edit policy failed: {ex.Message}");
        }
    }

    [RelayCommand]
    private async Task CompareIterations()
    {
        if (Client is null || SelectedReview is null)
            return;

        try
        {
            // An IterationCount of 0 or less compares 1 with 1, and a count of 4 compares 1 with
            // 4. No refresh follows, only the feed line.
            var latest = SelectedReview.IterationCount > 0 ? SelectedReview.IterationCount : 1;
            var result = await Client.CompareIterationsAsync(SelectedReview.Id, 1, latest);
            AppendFeed($"Compared review iterations 1 → {latest}");
        }
        catch (Exception ex)
        {
            AppendFeed($"Compare iterations failed: {ex.Message}");
        }
    }

    [RelayCommand]
    private async Task Reject()
    {
        if (Client is null || SelectedReview is null)
            return;

        var review = SelectedReview;
        try
        {
            // The reject message is trimmed but may be empty, unlike the comment body, which must
            // hold non-whitespace text.
            var result = await Client.RejectReviewAsync(review.Id, RejectMessage.Trim());
            RejectMessage = string.Empty;
            AppendFeed($"Review {review.DisplayTitle} moved to {ReviewActionStateLabelResolver.Resolve(result)}");
            await RefreshAfterActionAsync();
        }
        catch (Exception ex)
        {
            AppendFeed($"Reject failed: {ex.Message}");
        }
    }

    [RelayCommand]
    private async Task CommentReview()
    {
        // A blank comment body stops the command before any call.
        if (Client is null || SelectedReview is null || string.IsNullOrWhiteSpace(CommentBody))
            return;

        var review = SelectedReview;
        try
        {
            var result = await Client.AddReviewCommentAsync(review.Id, CommentBody.Trim());
            CommentBody = string.Empty;
            AppendFeed($"Review comment added to {review.DisplayTitle}: state {ReviewActionStateLabelResolver.Resolve(result)}");
            await RefreshAfterActionAsync();
        }
        catch (Exception ex)
        {
            AppendFeed($"Comment failed: {ex.Message}");
        }
    }

    [RelayCommand]
    private async Task CloseReview()
    {
        if (Client is null || SelectedReview is null)
            return;

        var review = SelectedReview;
        try
        {
            //Close currently means finalize the review, not merge.
            var result = await Client.CloseReviewAsync(review.Id);
            var state = ReviewActionStateLabelResolver.Resolve(result);
            // Without mergeState the feed reports "Hidden".
            var mergeState = result.TryGetValue("mergeState", out var mergeStateObj) ? mergeStateObj?.ToString() : "Hidden";
            AppendFeed($"Review {review.DisplayTitle} moved to {state} (merge state {mergeState})");
            await RefreshAfterActionAsync();
        }
        catch (Exception ex)
        {
            AppendFeed($"Close failed: {ex.Message}");
        }
    }

    [RelayCommand]
    private async Task ReopenReview()
    {
        if (Client is null || SelectedReview is null)
            return;

        var review = SelectedReview;
        try
        {
            var result = await Client.ReopenReviewAsync(review.Id);
            var state = result.TryGetValue("reviewState", out var stateObj) ? stateObj?.ToString() : "In Review";
            AppendFeed($"Review {review.Namespace} reopened as {state}");
            await RefreshAfterActionAsync();
        }
        catch (Exception ex)
        {
            AppendFeed($"Reopen failed: {ex.Message}");
        }
    }

    [RelayCommand]
    private void SelectTab(LeftTabVm? tab)
    {
        // A null tab from the binding is ignored.
        if (tab is null)
            return;
        // The deselection walks the whole tree, including children, so only the chosen tab stays
        // flagged.
        DeselectAll(Tabs);
        tab.IsSelected = true;
        // The backing field is set directly, so PropertyChanged and the two notification helpers
        // are raised by hand.
        _selectedTab = tab;
        OnPropertyChanged(nameof(SelectedTab));
        NotifySelectedTabChanged();
        RaiseTransientMessageDraftChanged();
    }

    [RelayCommand]
    private void CloseTab(LeftTabVm? tab)
    {
        if (tab is null)
            return;

        var index = Tabs.IndexOf(tab);
        if (index < 0)
            return;

        // Whether the closed tab was selected is checked before removal, because after RemoveAt it
        // can no longer be found.
        var wasSelected = ReferenceEquals(_selectedTab, tab);
        Tabs.RemoveAt(index);

        if (wasSelected)
        {
            DeselectAll(Tabs);
            _selectedTab = null;
            if (Tabs.Count > 0)
            {
                // Closing the selected B in [A, B, C] leaves [A, C], and index 1 now picks C.
                // Closing the selected C at index 2 leaves [A, B], and it falls back to B. Closing
                // an unselected tab changes no selection and raises nothing.
                var nextIndex = index < Tabs.Count ? index : Tabs.Count - 1;
                _selectedTab = Tabs[nextIndex];
                _selectedTab.IsSelected = true;
            }
            OnPropertyChanged(nameof(SelectedTab));
            NotifySelectedTabChanged();
            RaiseTransientMessageDraftChanged();
        }
    }

    /// <summary>
    /// Recurses through Children so nested tabs are cleared too.
    /// </summary>
    private void DeselectAll(IEnumerable<LeftTabVm> tabs)
    {
        foreach (var tab in tabs)
        {
            tab.IsSelected = false;
            if (tab.Children.Count > 0)
                DeselectAll(tab.Children);
        }
    }


    [RelayCommand]
    private void NextTab()
    {
        if (Tabs.Count <= 1)
            return;
        var idx = Tabs.IndexOf(SelectedTab ?? Tabs.FirstOrDefault() ?? new LeftTabVm(LeftTabKind.Binder, "", ""));
        // A selected tab not found in Tabs is treated as index 0.
        if (idx < 0) idx = 0;
        // Wraps around: with 3 tabs, index 2 goes to 0.
        SelectTab(Tabs[(idx + 1) % Tabs.Count]);
    }

    [RelayCommand]
    private void PrevTab()
    {
        if (Tabs.Count <= 1)
            return;
        var idx = Tabs.IndexOf(SelectedTab ?? Tabs.FirstOrDefault() ?? new LeftTabVm(LeftTabKind.Binder, "", ""));
        if (idx < 0) idx = 0;
        // Count is added because C# % keeps the sign of the dividend. Index 0 with 3 tabs gives (0
        // - 1 + 3) % 3 = 2.
        SelectTab(Tabs[(idx - 1 + Tabs.Count) % Tabs.Count]);
    }

    [RelayCommand]
    private async Task OpenWorkspacePicker()
    {
        // The activity picker is closed first so the two pickers are never open together, and then
        // the workspace list loads.
        ActivityPickerOpen = false;
        WorkspacePickerOpen = true;
        await LoadWorkspacePickerAsync();
    }

    [RelayCommand]
    private void ShowPending()
        => TemporaryScreenMode = ShellTemporaryScreen.Pending;

    [RelayCommand]
    private void OpenMyWorkRow(MyWorkRowVm? row)
        => Navigation.OpenMyWorkRow(row);

    [RelayCommand]
    private void ToggleWsThreads()
        => WsThreadsExpanded = !WsThreadsExpanded;

    [RelayCommand]
    private void ToggleWsArchived()
        => WsArchivedExpanded = !WsArchivedExpanded;

    /// <summary>
    /// Open (or focus, if already open) a chat tab scoped to the given
    /// thread. Reuses the same per-thread chat tab infrastructure as
    /// switching to the node the thread lives on, just sourced from
    /// the sidebar instead.
    /// </summary>
    [RelayCommand]
    private void OpenThreadChats(string? threadId)
    {
        if (string.IsNullOrWhiteSpace(threadId))
            return;
        // Thread ids match ignoring case. An unknown thread, or one with no node path, makes this
        // a no-op.
        var thread = WsThreads.FirstOrDefault(t =>
            string.Equals(t.ThreadId, threadId, StringComparison.OrdinalIgnoreCase));
        if (thread is null || string.IsNullOrWhiteSpace(thread.NodeRelPath))
            return;
        // A node carrying only RelPath is enough to pass the thread's location to OpenChatsTab.
        var fakeNode = new BinderNodeVm { RelPath = thread.NodeRelPath };
        OpenChatsTab(fakeNode, thread);
    }

    [RelayCommand]
    private async Task SwitchToBranch(WsBranchVm? branch)
    {
        if (Client is null || branch is null)
            return;
        // Two guards skip switching: a case-insensitive name match with the current branch, and
        // the branch's own IsCurrent flag.
        var current = WorkspaceStatus?.CurrentBranch;
        if (string.Equals(current, branch.Name, StringComparison.OrdinalIgnoreCase))
            return;
        if (branch.IsCurrent)
            return;
        // Workspace versions are ObjectStore branches now; switching
        // branches is the same commit-snapshot semantics that the retired
        // index.json model used - the new branch's most recent committed
        // working tree gets restored on disk.
        try
        {
            var response = await Client.WorkspaceSwitchAsync(branch.Name);
            AppendFeed($"Switched to version '{branch.Name}'.");
            // The switch response is deserialized with the shared Json options and applied as the
            // workspace status before the full refresh, so the status is updated even if that
            // refresh fails.
            var parsed = new WorkspaceStatusVm(DeserializeRpc<WorkspaceStatusDto>(response.Result, Json));
            SetWorkspaceStatus(parsed);
            await RefreshAsync();
        }
        catch (Exception ex)
        {
            AppendFeed("Switch version failed: " + ex.Message);
        }
    }

    [RelayCommand]
    private async Task SwitchWorkspaceToNode(BinderNodeVm? node)
    {
        if (node is null)
            return;

        // An empty normalized path means the workspace root, which is reported and not switched
        // to.
        var target = HistoryNavigation.NormalizeRelPath(node.RelPath);
        if (target.Length == 0)
        {
            AppendFeed("Workspace switch target points at the workspace root.");
            return;
        }
        // When the path is not found in Nodes, or names a file, control falls through to
        // SwitchWorkspaceView.
        var selection = WorkspaceTreeVm.FindByRelPath(Nodes, target);
        if (selection?.IsDirectory == true)
        {
            // Folders are workspace selections, not binder members. The tree chamber above
            // keeps browsing; activating a folder re-roots to its workspace root timeline.
            await SwitchWorkspaceTreeSelection(selection);
            return;
        }

        await SwitchWorkspaceView(target);
    }
}
