/*
 * Wiki page commands and pull request handling for the shell view model. The wiki commands drop
 * drafts, leave editing, browse, compare and restore revisions, and delete pages, each through
 * Server calls. The pull request code loads a request's merge status into CurrentPr, builds the
 * summary text, and exposes flags that decide which merge button shows; NotifyMerge must run
 * whenever CurrentPr, CurrentReview or prChat changes, because those flags are computed and raise
 * no notifications of their own. Merging confirms through Ask, records the merge, then refreshes
 * the request, the review list and linked agent chats.
 */
namespace EvviLix.UI.Shell;

using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using System.Text.Json;
using EvviLix.Client;
using EvviLix.UI.Views;

// Wiki page commands, and pull requests: opening, merging, and resolving their conflicts.
public sealed partial class ShellViewModel
{
    // ── Wiki: drafts, history and deletion ──

    [RelayCommand] private void WikiDiscardDraft()
    {
        // Outside edit mode there is no draft to drop, so the command does nothing.
        if (!IsWikiEdit) return;
        wikiDrafts.Remove(wikiDraftKey);
        // For an existing page the edit is rebased on the revision now shown, so a later save is
        // checked against it rather than an older base; a new page (no slug) has no base to
        // update.
        if (wikiEditSlug is not null && WikiCurrent is not null) wikiEditBase = WikiCurrent.Rev;
        WikiConflict = null;
        WikiHasDraft = false;
        // A page with no slug has never been saved, so its banner stays "New page".
        WikiBanner = wikiEditSlug is null ? "New page" : "";
        // The fields go back to the values captured when editing began, not to whatever the draft
        // held.
        WikiEditTitle = wikiStartTitle;
        WikiEditText = wikiStartText;
        WikiEditComment = "";
        Say("Draft discarded: this is the page as last saved", false);
    }

    /// <summary>
    /// Guard wraps the async body, so a failing server call is handled there instead of escaping
    /// the command.
    /// </summary>
    [RelayCommand] private Task WikiCancel() => Guard(async () =>
    {
        // Only unsaved changes need confirming; a clean editor closes at once.
        if (WikiDirty)
        {
            // A blank title falls back to "this page" in the prompt.
            var name = WikiEditTitle.Trim().Length > 0 ? WikiEditTitle.Trim() : "this page";
            // Ask returns null when the user cancels, which leaves the editor open and the draft
            // kept.
            if (await Ask(new FormSpec("Discard your changes to " + name + "?",
                    "What you wrote since the page was last saved is dropped, along with its draft. The saved page is not changed.",
                    "Discard changes", [])) is null) return;
        }
        // The draft is removed only in edit mode, but its key is cleared in every case so no later
        // edit reuses it.
        if (IsWikiEdit) wikiDrafts.Remove(wikiDraftKey);
        wikiDraftKey = "";
        WikiMode = "view";
        // With a page open it is reloaded as the latest revision (null rev); otherwise the page
        // list is reloaded.
        if (WikiCurrent is { } p) await OpenWikiPage(p.Slug, null);
        else await LoadWikiPages(null);
    });

    [RelayCommand] private void WikiShowHistory()
    {
        if (WikiCurrent is null) { Say("Open a page first", true); return; }
        // Toggles: from history it goes back to view, from any other mode it goes to history.
        WikiMode = IsWikiHistory ? "view" : "history";
    }

    [RelayCommand] private Task WikiOpenRev() => Guard(async () =>
    {
        if (WikiCurrent is not { } p || SelectedWikiRev is not { } rev) { Say("Select a revision", true); return; }
        // Opens the page at the selected revision's number instead of the latest.
        await OpenWikiPage(p.Slug, rev.R.Rev);
    });

    [RelayCommand] private Task WikiCompareRev() => Guard(async () =>
    {
        if (WikiCurrent is not { } p || SelectedWikiRev is not { } rev || WikiScope is not { } scope) { Say("Select a revision", true); return; }
        // Compares the selected revision with the one just before it; for revision 5 the diff runs
        // from 4 to 5.
        var diff = await Server.WikiDiff(scope.Scope, p.Slug, rev.R.Rev - 1u, rev.R.Rev);
        ShowDiffs($"{p.Title} · revision {rev.R.Rev - 1u} → {rev.R.Rev} · {rev.R.Author}"
                  + (rev.R.Comment.Length > 0 ? " · " + rev.R.Comment : ""), [diff]);
    });

    [RelayCommand] private Task WikiRestoreRev() => Guard(async () =>
    {
        if (WikiCurrent is not { } p || SelectedWikiRev is not { } rev || WikiScope is not { } scope) { Say("Select a revision", true); return; }
        // The latest revision is fetched before asking, so its number becomes the base the server
        // checks the save against.
        var current = await Server.WikiPage(scope.Scope, p.Slug, null);
        if (await Ask(new FormSpec($"Restore revision {rev.R.Rev}",
                $"Saves revision {rev.R.Rev} of {p.Title} as a new revision. Nothing is lost: the current text stays in the history.",
                "Restore", [])) is null) return;
        // The restore is a normal save of the old title and text with the final flag false; the
        // same WikiSave with true deletes.
        var saved = await Server.WikiSave(scope.Scope, p.Slug, rev.R.Title, rev.R.Text, $"Restored revision {rev.R.Rev}", current.Rev, false);
        Say($"Restored {saved.Title} to revision {rev.R.Rev} (now revision {saved.Rev})", false);
        // The list is reloaded with the saved slug so that page stays selected.
        await LoadWikiPages(saved.Slug);
    });

    [RelayCommand] private Task WikiDelete() => Guard(async () =>
    {
        if (WikiCurrent is not { } p || WikiScope is not { } scope) { Say("Open a page first", true); return; }
        if (await Ask(new FormSpec("Delete " + p.Title,
                "Removes the page from the wiki. Its history is kept, and saving a page with the same title brings it back.",
                "Delete", [])) is null) return;
        // Deletion is a save with empty title and text and the delete flag set, based on the
        // revision shown.
        await Server.WikiSave(scope.Scope, p.Slug, "", "", "Deleted", p.Rev, true);
        Say("Deleted " + p.Title + " (history kept)", false);
        await LoadWikiPages(null);
    });

    // ── Pull request: what the action does on the server ──
    // Merging a request is one change on the server, and it refuses when the branches both changed the
    // same thing. When it refuses, the clean route is to merge the target into the branch first; the app
    // does not do that on its own.

    /// <summary>The open review is a pull request.</summary>
    public bool IsPr => CurrentReview?.IsPr == true;

    /// <summary>
    /// Mergeable only while the server reports no conflicts and no merge, and the review is neither
    /// closed, merged, rejected nor still a draft.
    /// </summary>
    public bool CanMergePr => CurrentPr is { Mergeable: true, Merged: null }
                              && CurrentReview is { State: not ("closed" or "merged" or "rejected") }
                              && CurrentReview.State != "draft";
    /// <summary>Some required check of the review policy fails.</summary>
    public bool PolicyBlocks => CurrentPr is { } p && (p.Checks?.Any(c => c.Required && !c.Ok) == true);
    /// <summary>
    /// Passing needs an approved review as well as no failing required check.
    /// </summary>
    public bool PolicyPasses => CurrentPr is not null && !PolicyBlocks && CurrentReview?.State == "approved";
    /// <summary>Merge is the button that fits: the policy passes.</summary>
    public bool CanMergeApproved => CanMergePr && PolicyPasses;
    /// <summary>Merge without approval: the policy does not pass and is not blocked.</summary>
    public bool CanMergeUnapproved => CanMergePr && !PolicyPasses && !PolicyBlocks;
    /// <summary>Approve and merge: the policy needs you to approve first.</summary>
    public bool CanApproveAndMerge => CanMergePr && !PolicyPasses && CanVote
        && CurrentReview is { } rr && rr.Reviewers.Any(v => v.User == User.Name && v.Vote != "approve");
    /// <summary>Merge anyway: an administrator, past a blocking policy.</summary>
    public bool CanForceMerge => CanMergePr && PolicyBlocks && IsAdmin;

    /// <summary>
    /// Without a loaded request the label names "main".
    /// </summary>
    public string MergeIntoLabel => "Merge into " + (CurrentPr?.Into ?? "main") + "…";
    public string ApproveAndMergeLabel => "Approve and merge into " + (CurrentPr?.Into ?? "main") + "…";
    /// <summary>
    /// Conflicts show only while the request is unmerged, not mergeable, has at least one conflict
    /// listed, and the review is still open.
    /// </summary>
    public bool PrHasConflicts => CurrentPr is { Merged: null, Mergeable: false, Conflicts.Count: > 0 }
                                   && CurrentReview is { State: not ("closed" or "merged") };
    /// <summary>
    /// The agent route also needs a chat found by FindPrChat on this computer.
    /// </summary>
    public bool CanAskAgentToResolve => PrHasConflicts && prChat.HasValue;

    private void NotifyMerge()
    {
        // Every merge-related computed property is raised here together, so the buttons and labels
        // stay in step after one state change.
        foreach (var n in new[] { nameof(CanMergePr), nameof(CanMergeApproved), nameof(CanMergeUnapproved),
                         nameof(CanApproveAndMerge), nameof(CanForceMerge), nameof(PolicyPasses), nameof(PolicyBlocks),
                         nameof(MergeIntoLabel), nameof(ApproveAndMergeLabel), nameof(PrHasConflicts),
                         nameof(CanAskAgentToResolve) })
            OnPropertyChanged(n);
    }

    /// <summary>
    /// A conflict line from the server that starts with "//" is shown from after its first space;
    /// any other line is shown as it is.
    /// </summary>
    private static string ConflictText(string c)
    {
        // Lines not starting with "//" are returned unchanged.
        if (!c.StartsWith("//", StringComparison.Ordinal)) return c;
        // Since the line starts with "//", any space found is at index 2 or later, so "// a.cs"
        // gives "a.cs"; a line with no space stays whole.
        var sp = c.IndexOf(' ');
        return sp > 0 ? c[(sp + 1)..] : c;
    }

    /// <summary>The agent chats that work in this request's branch; only those can resolve its conflicts from here.</summary>
    private (WorkspaceChats Store, WorkspaceChat Chat)? prChat;

    /// <summary>
    /// Returns null in the browser or when the review does not target a branch.
    /// </summary>
    private (WorkspaceChats Store, WorkspaceChat Chat)? FindPrChat(Review r)
    {
        // Only branch targets have a thread of chats to search.
        if (OperatingSystem.IsBrowser() || r.Target.Kind != "branch") return null;
        var chats = ChatsOnThread(r.Target.Branch);
        // Chats tied to this review number come first; the Concat falls back to any chat on the
        // branch's thread. The cast to a nullable tuple makes FirstOrDefault return null, not a
        // default tuple, when there are none.
        return chats
            .Where(c => c.chat.Review == r.Number)
            .Concat(chats)
            .Select(c => ((WorkspaceChats, WorkspaceChat)?)c)
            .FirstOrDefault();
    }

    /// <summary>
    /// Loads the server status of the request, then rebuilds CurrentPr, the summary, the merge
    /// flags and, on the reviews tab, the diff.
    /// </summary>
    private async Task ShowPr(Review r)
    {
        // A review or diff opened while the status loads makes this one stale.
        var request = diffRequest;
        // diffRequest is read before the await and compared after it, so a reply for an older
        // selection is dropped.
        var st = await Server.PrStatus(r.Number);
        if (request != diffRequest) return;
        CurrentPr = st;
        ShowReviewProcess(CurrentReview);
        // When the server says the branch is merged but the local review does not, the review is
        // fetched again so its state matches.
        if (st.Merged is not null && r.State != "merged") CurrentReview = await Server.Review(r.Number);
        prChat = FindPrChat(r);
        // Three outcomes: merged names the target and the merge reference; not mergeable either
        // lists the conflicting files or, with none, says nothing is left; otherwise the change
        // and file counts are given, in the singular when there is one.
        PrSummary = st.Merged is { } m ? $"Merged into {st.Into} as @{m}."
            : !st.Mergeable
                ? st.Conflicts.Count > 0
                    ? $"Can't merge yet: {st.Into} changed the same lines as this branch in {st.Conflicts.Count} {(st.Conflicts.Count == 1 ? "file" : "files")}:\n"
                        + string.Join("\n", st.Conflicts.Select(c => "• " + ConflictText(c)))
                        + "\nResolve the conflicts yourself, or ask the agent that made the branch to. Then merge."
                    : "Nothing left to merge."
                : $"Merges cleanly: {st.Changes.Count} {(st.Changes.Count == 1 ? "change" : "changes")}, {st.Files.Count} {(st.Files.Count == 1 ? "file" : "files")}.";
        // IsPr depends on CurrentReview, which may have been replaced above.
        OnPropertyChanged(nameof(IsPr));
        NotifyMerge();
        // The diffs are only drawn when the reviews tab is in front.
        if (CentreTab == ReviewsTab) ShowDiffs($"R{r.Number} · pull request {st.Source} → {st.Into} · {st.Changes.Count} changes", st.Files);
    }

    [RelayCommand] private Task NewPullRequest() => Guard(async () =>
    {
        if (Repo is null || Branch is null) { Say("Open a repository first (Server tab)", true); return; }
        var names = Branches.Select(b => b.Name).ToList();
        // A request needs two different branches, so one branch is not enough.
        if (names.Count < 2) { Say(Repo.Path + " has one branch: create a branch first", true); return; }
        // Offer the open branch, or the first one other than main when main is open.
        var source = Branch.Name != "main" ? Branch.Name : names.FirstOrDefault(n => n != "main") ?? names[0];
        // The target defaults to the source's parent branch, or main when the source has none.
        var into = Branches.FirstOrDefault(b => b.Name == source)?.ParentName ?? "main";
        // If that branch does not exist, the first branch other than the source is used.
        if (!names.Contains(into)) into = names.First(n => n != source);
        // The current user is left out of the suggested reviewers; up to four names appear in the
        // hint.
        var users = (await Server.Users()).Where(u => u.Name != User.Name).Select(u => u.Name).ToList();
        var f = await Ask(new FormSpec("New pull request",
            "Asks reviewers to approve merging one branch of " + Repo.Path + " into another. When it is approved (or whenever you "
            + "decide), Merge does it on the server in one change. If both branches changed the same lines, merge in a workspace "
            + "instead; the pull request then shows as merged.",
            "Open",
            [new FormField("Merge", source, names),
             new FormField("Into", into, names),
             new FormField("Title", "", null, "default: Merge <branch> into <target>"),
             new FormField("Reviewers", "", null, string.Join(", ", users.Take(4)) + "  (comma-separated; owners of the changed files are added)"),
             new FormField("Description", "", null, "What changed and how it was tested (Markdown)"),
             new FormField("Open as a draft", "false", null, "reviewers are asked when you mark it ready", false, false, true)]));
        if (f is null) return;
        // The answers come back by field order: 0 source, 1 target, 2 title, 3 reviewers, 4
        // description, 5 draft.
        if (f[0] == f[1]) { Say("Pick two different branches", true); return; }
        // Reviewers can be separated by commas, semicolons or spaces; empty pieces are dropped.
        var reviewers = f[3].Split([',', ';', ' '], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).ToList();
        var title = f[2].Trim().Length > 0 ? f[2].Trim() : "Merge " + f[0] + " into " + f[1];
        var draft = f[5] == "true";
        var target = new ReviewTarget("branch", Repo.Path, f[0], Into: f[1]);
        var r = await Server.ReviewCreate(title, f[4].Trim(), target, reviewers, draft: draft);
        // The confirmation lists the reviewers the server returned, which may differ from those
        // typed.
        var added = r.Reviewers.Select(x => x.User).ToList();
        Say($"Opened {(draft ? "draft " : "")}pull request R{r.Number}: {f[0]} → {f[1]}"
            + (added.Count > 0 ? ", reviewers " + string.Join(", ", added) : ", no reviewers yet"), false);
        // The filter is set before LoadReviews so the reload uses it, and the new request is then
        // selected by its number.
        ReviewFilter = draft ? "All" : "Open";
        await LoadReviews();
        CentreTab = ReviewsTab;
        SelectedReview = Reviews.FirstOrDefault(x => x.R.Number == r.Number);
    });

    /// <summary>
    /// MergePr and MergeWithoutApproval both call Merge with approveFirst false.
    /// </summary>
    [RelayCommand] private Task MergePr() => Guard(() => Merge(approveFirst: false));
    [RelayCommand] private Task MergeWithoutApproval() => Guard(() => Merge(approveFirst: false));
    [RelayCommand] private Task ApproveAndMerge() => Guard(() => Merge(approveFirst: true));
    [RelayCommand] private Task ForceMergePr() => Guard(() => Merge(approveFirst: false, force: true));

    /// <summary>Merge the open pull request on the server, once the user confirms.</summary>
    private async Task Merge(bool approveFirst, bool force = false)
    {
        // Both the review and its loaded status are needed; the status supplies branches and
        // counts for the dialog.
        if (CurrentReview is not { IsPr: true } r || CurrentPr is not { } st) { Say("Select a pull request", true); return; }
        // When approving first, your approval is recorded before the merge is asked for.
        var approving = approveFirst;
        // The policy is read once here, so the dialog and the choice of action use the same value.
        var policyPasses = PolicyPasses;
        var details = $"Merges {st.Source} into {st.Into} on the server as one change "
                      + $"({st.Changes.Count} {(st.Changes.Count == 1 ? "change" : "changes")}, {st.Files.Count} {(st.Files.Count == 1 ? "file" : "files")}).";
        // Policy passes gives the plain merge dialog. Otherwise, approving gives approve and
        // merge; force gives the administrator override listing each failing required check;
        // anything else gives merge without approval with each reviewer's vote.
        var (title, description, ok) = !policyPasses
            ? !approving
                ? force
                ? ($"Merge R{r.Number} as administrator",
                   details + " The review policy blocks it:\n"
                   + string.Join("\n", (st.Checks ?? []).Where(c => !c.Ok && c.Required).Select(c => "✗ " + c.Text))
                   + "\nAs an administrator you can merge anyway; the override is recorded on the pull request.",
                   "Merge anyway")
                : ($"Merge R{r.Number} without approval",
                   $"{details} R{r.Number} is not approved: {string.Join(", ", r.Reviewers.Select(h => h.User + " " + h.Vote))}. "
                   + "The merge is recorded on the pull request.", "Merge without approval")
            : ($"Approve and merge R{r.Number}",
               $"Records your approval of R{r.Number}, then " + char.ToLowerInvariant(details[0]) + details[1..]
               + (r.Reviewers.Any(i => i.User != User.Name && i.Vote != "approve") ? " Other reviewers have not approved yet." : ""),
               "Approve and merge")
            : ($"Merge R{r.Number} into {st.Into}", details, "Merge");
        // The one field is the merge description, prefilled from the branches and the request
        // title.
        var f = await Ask(new FormSpec(title, description, ok, [new FormField("Description", $"Merge {st.Source} into {st.Into} (R{r.Number}: {r.Title})")]));
        if (f is null) return;
        // The approval is sent first, with the current review text as its comment, so it is on the
        // request before the merge is asked for.
        if (approving) await Server.ReviewAct(r.Number, "approve", ReviewText.Trim());
        // The merge answer replaces CurrentReview, and its Merged value is the reference reported
        // to the user.
        CurrentReview = await Server.ReviewAct(r.Number, new ReviewActionBody("merge", f[0].Trim(), Force: force));
        ReviewText = "";
        Say($"R{r.Number} merged into {st.Into} as @{CurrentReview.Merged}", false);
        // Chats are marked before ShowPr reloads the status.
        MarkChatsMerged(CurrentReview);
        await ShowPr(CurrentReview);
        await LoadReviews();
        // The desk reloads only when it is open.
        if (DeskOpen) await LoadDesk();
    }

    private void MarkChatsMerged(Review r)
    {
        // Nothing is marked when the review has no merge reference, or in the browser.
        if (r.Merged is not { } commit || OperatingSystem.IsBrowser()) return;
        // Each chat linked to this review and not yet marked is marked with the merge reference
        // and target, main when none is set; ToList copies the matches before marking.
        foreach (var store in AgentNavigator.Sessions(this))
            foreach (var c in store.Chats.Where(c => c.Review == r.Number && !c.Merged.HasValue).ToList())
                store.MarkMerged(c, commit, r.Target.Into ?? "main");
    }

    /// <summary>Merge the target into the request's branch here and settle the files that conflict.</summary>
    [RelayCommand] private Task ResolvePrConflicts() => Guard(async () =>
    {
        // The resolution runs in a local checkout of the request's source branch, chosen below.
        if (CurrentReview is not { IsPr: true } r || CurrentPr is not { } st) { Say("Select a pull request", true); return; }
        // The request's own branch: the agent chat's checkout, or the open workspace on that branch.
        string? root;
        // An agent chat's checkout is preferred, but not while the agent runs there, since both
        // would change the same files.
        if (prChat is { } pc && pc.Chat.Checkout is not null)
        {
            if (pc.Store.IsRunning(pc.Chat)) { Say("The agent chat \"" + pc.Chat.Title + "\" is working in this thread: wait for it to finish", true); return; }
            root = pc.Chat.Checkout.Root;
        }
        else if (Workspace is { IsMulti: false } w && w.Branch == st.Source && w.Repo == st.Repo)
            root = w.Root;
        else
        { Say("Open a workspace on " + st.Source + " to resolve the conflicts there (no agent chat on this computer works in it)", true); return; }
        // The callback runs when the window finishes the merge; it reshows the request only if the
        // same review is still selected.
        var win = new ResolveConflictsWindow(Agent, root, st.Source, st.Into, r.Title, ExternalToolsAvailable, ExternalMergeName, async () =>
        {
            Say($"Merged {st.Into} into {st.Source}: R{r.Number} can be merged now", false);
            if (CurrentReview?.Number == r.Number) await ShowPr(CurrentReview);
        });
        // The window is owned by the main window when there is one.
        if (MainWindow() is { } o) win.Show(o); else win.Show();
    });

    [RelayCommand] private void AskAgentToResolve()
    {
        // Needs a pull request with loaded status and a chat found by FindPrChat.
        if (CurrentReview is not { IsPr: true } r || CurrentPr is not { } st || prChat is not { } pc)
        { Say("No agent chat on this computer works in this pull request's branch", true); return; }
        // A running agent is not sent a second prompt; its chat window is opened instead.
        if (pc.Store.IsRunning(pc.Chat))
        { AgentChatWindow.Open(pc.Store, pc.Chat); Say("The agent is already working: wait for it to finish", true); return; }
        // The resolve prompt is sent to at most the first participant of the chat.
        AgentChatWindow.OpenAndSend(pc.Store, pc.Chat,
            [.. pc.Chat.Participants.Keys.Take(1)], ResolvePrompt(r, st));
        Say($"Asked the agent chat \"{pc.Chat.Title}\" to resolve R{r.Number}'s conflicts", false);
    }
}
