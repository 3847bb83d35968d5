using System.Collections.ObjectModel;
using Avalonia.Controls;
using Avalonia.Platform.Storage;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using EvviLix.Client;
using EvviLix.UI.ViewModels;

namespace EvviLix.UI.Shell;

/// <summary>
/// Reviews and shelves (Chapters 25 and 26): comments and threads, a review's status,
/// iterations, viewed files, the review policy, and the lists of shelves and reviews.
/// </summary>
public sealed partial class ShellViewModel
{
    // -- comments, replies and resolution (Chapter 26) ---------------------

    /// <summary>Starts a thread on the line you right-clicked (Chapter 26): on the new
    /// file of a changed repo branch, or on the old file of the same change.</summary>
    public Task CommentOnLine(DiffLineVm line) => Guard(async () =>
    {
        // Comments need a review that is still live; without one nothing is asked.
        var review = CurrentReview;
        if (review is null || !review.IsLive) { Say("Open a review to comment on its lines", true); return; }
        var path = DiffPathOf(line);
        // A line with the minus sign belongs to the old file. Its number and anchor then come from
        // the old side, and it cannot carry a suggestion.
        var onOld = line.Sign == "−";
        var lineText = onOld ? line.OldNo : line.NewNo;
        // Header rows have no usable number, so the parse fails there. The number text is trimmed
        // first because it may be padded.
        if (path is null || !uint.TryParse(lineText.Trim(), out var at))
        { Say("Pick a line of a file (not a header) to comment on", true); return; }
        var fields = new List<FormField>
        {
            new("Comment", "", null, "What should change, or a question", false, false, false, true),
            // for comments on a range (Chapter 26): this is the end of it
            new("Last line", "", null, $"for a range: {at} to this line (default: line {at} only)"),
        };
        // suggestions apply to the new file of the change; comments work on either (Chapter 26)
        if (!onOld)
            fields.Add(new("Suggested change", "", null,
                "replacement text for the line(s); leave empty for none. The author can apply it.", false, false, false, true));
        // Ask returns null on cancel. Otherwise the answers come back in field order: v[0]
        // comment, v[1] last line, and v[2] suggestion only on the new side.
        var v = await Ask(new FormSpec($"Comment on {path}:{at}",
            onOld ? $"Starts a thread on line {at} as it was before the change."
                  : $"Starts a thread on line {at}:  {line.Text.Trim()}", "Comment", fields));
        if (v is null) return;
        var end = uint.TryParse(v[1].Trim(), out var e) && e > at ? e : (uint?)null;
        // The onOld test also keeps v[2] from being read when that field was never added. The
        // suggestion is not trimmed, so its spacing reaches the vault unchanged.
        var suggestion = !onOld && v[2].Length > 0 ? v[2] : null;
        // A suggestion alone is enough: the comment text may then be empty.
        if (v[0].Trim().Length == 0 && suggestion is null) { Say("Write a comment or a suggested change", true); return; }
        // For a range, the last line goes in the line slot and the first line in the start slot.
        // So 10 to 14 sends 14 and 10, and a single line sends 10 and no start. "old" anchors to
        // the file before the change, and an empty side means the new file.
        await ReviewDo(new ReviewActionBody(
            "comment", v[0].Trim(), path, end ?? at, end.HasValue ? at : null,
            onOld ? "old" : "", null, null, suggestion), $"comment on {path}:{at}");
    });

    /// <summary>Replies to a comment or suggestion.</summary>
    [RelayCommand]
    private Task ReplyToThread(ReviewEntryVm? e) => Guard(async () =>
    {
        if (e is null) return;
        var v = await Ask(new FormSpec($"Reply to {e.User}",
            e.HasAnchor ? $"{e.Anchor}: {e.C.Text}" : e.C.Text, "Reply",
            [new("Reply", "", null, null, false, false, false, true)]));
        // An empty reply is dropped without a message.
        if (v is null || v[0].Trim().Length == 0) return;
        // The replied-to comment's id makes this a reply in its thread rather than a new thread.
        await ReviewDo(new ReviewActionBody("comment", v[0].Trim(), null, null, null, "", e.C.Id), "replied");
    });

    /// <summary>Marks a thread resolved, or back again (Chapter 26): resolved
    /// threads no longer count against merging when the policy demands it.</summary>
    [RelayCommand]
    private Task ResolveThread(ReviewEntryVm? e) => Guard(async () =>
    {
        if (e is null) return;
        // The action follows the current state, so the same command resolves and reopens.
        await ReviewDo(new ReviewActionBody(e.C.Resolved ? "unresolve" : "resolve", "", null, null, null,
            "", null, e.C.Id), e.C.Resolved ? "thread reopened" : "thread resolved");
    });

    /// <summary>Applies a reviewer's suggested change to the shelf (Chapter 26); the
    /// vault verifies the line still reads as the suggestion expects, then rewrites it.</summary>
    [RelayCommand]
    private Task ApplySuggestion(ReviewEntryVm? e) => Guard(async () =>
    {
        var review = CurrentReview;
        // A pull request (a branch) takes it as a new iteration; other targets but a shelf do nothing.
        if (e is not null && review?.Target.Kind == "branch") { await ApplyPrSuggestion(e); return; }
        if (e is null || review?.Target.Kind != "shelf") return;
        var v = await Ask(new FormSpec("Apply the suggested change",
            $"This rewrites {e.C.Path} on the shelf. {e.User}: {e.C.Text}", "Apply",
            [new("Commit message (empty: generate one)", "", null, null, false, false, false, true)]));
        if (v is null) return;
        UpdateShelf? upd;
        // A refusal from the vault, such as a line that no longer matches, is shown and the review
        // is not reloaded. The message is sent untrimmed and may be empty.
        try { upd = await Server.ApplySuggestion(review.Target.Shelf!.Value, e.C.Id, v[0]); }
        catch (Exception ex) { Say(ex.Message, true); return; }
        Say(upd.Summary, false);
        // The review is reloaded so the rewritten file and the thread show the new state.
        await ShowReview(review.Number);
    });

    /// <summary>Edits your own comment in place (Chapter 26).</summary>
    [RelayCommand]
    private Task EditReviewComment(ReviewEntryVm? e) => Guard(async () =>
    {
        if (e is null) return;
        var v = await Ask(new FormSpec("Edit comment", "", "Save",
            [new("Comment", e.C.Text, null, null, false, false, false, true)]));
        // Emptying the text does not delete the comment; an empty edit is ignored.
        if (v is null || v[0].Trim().Length == 0) return;
        await ReviewDo(new ReviewActionBody("edit-comment", v[0].Trim(), null, null, null, "", null, e.C.Id), "comment edited");
    });

    [RelayCommand]
    private Task DeleteReviewComment(ReviewEntryVm? e) => Guard(async () =>
    {
        if (e is null) return;
        // The confirmation has no fields, so only null (cancel) matters here.
        if (await Ask(new FormSpec("Delete comment", $"Deletes your comment: {e.C.Text}", "Delete", [])) is null) return;
        await ReviewDo(new ReviewActionBody("delete-comment", "", null, null, null, "", null, e.C.Id), "comment deleted");
    });

    // -- a review's status (Chapter 26) --------------------------------------

    /// <summary>Asks the reviewers, once the work is ready for them (draft reviews).</summary>
    [RelayCommand]
    private Task MarkReviewReady() => Guard(() =>
        ReviewDo(new ReviewActionBody("ready"), "ready for review: the reviewers are asked"));

    /// <summary>Hides a review again (Chapter 26): drops it off everyone's Desk.</summary>
    [RelayCommand]
    private Task MakeReviewDraft() => Guard(() =>
        ReviewDo(new ReviewActionBody("draft"), "back to draft"));

    /// <summary>Asks reviewers who already voted to take another look (Chapter 25):
    /// their vote goes back to pending so the review is on their Desk again.</summary>
    [RelayCommand]
    private Task RerequestReview() => Guard(async () =>
    {
        var r = CurrentReview;
        if (r is null) return;
        // These are the only names offered besides everyone: reviewers whose vote is no longer
        // pending.
        var voted = r.Reviewers.Where(v => v.Vote != "pending").Select(v => v.User).ToList();
        var v = await Ask(new FormSpec("Ask for review again",
            "Sets their vote back to pending so the review is on their Desk again.", "Ask",
            [new("Who", "Everyone who voted", ["Everyone who voted", ..voted], null, false, false, false, false)]));
        if (v is null) return;
        // An empty user asks everyone who voted.
        var who = v[0] == "Everyone who voted" ? "" : v[0];
        await ReviewDo(new ReviewActionBody("rerequest", who),
            who.Length == 0 ? "asked everyone again" : $"asked {who} again");
    });

    /// <summary>Adds a reviewer to a review already open (Chapter 26): asks another
    /// person to approve the change without starting the review again.</summary>
    [RelayCommand]
    private Task AddReviewer() => Guard(async () =>
    {
        var r = CurrentReview;
        if (r is null) return;
        // people who are not already asked, and not the author
        var people = (await Server.Users()).Select(u => u.Name)
            .Where(u => u != r.Author && r.Reviewers.All(v => v.User != u)).ToList();
        // This guard keeps people[0] below from failing on an empty list.
        if (people.Count == 0) { Say("Everyone is already a reviewer", true); return; }
        var v = await Ask(new FormSpec("Add reviewer", $"Asks another person to review R{r.Number}.", "Add",
            [new("Reviewer", people[0], people)]));
        if (v is null) return;
        await ReviewDo(new ReviewActionBody("add-reviewer", v[0]), $"asked {v[0]} to review");
    });

    // -- iterations (Chapter 26) -------------------------------------------

    /// <summary>Shows what changed on a pull request's branch between two
    /// iterations (Chapter 26): "what changed since you last reviewed".</summary>
    [RelayCommand]
    private Task CompareIterations() => Guard(async () =>
    {
        var r = CurrentReview;
        // Two iterations at least, so labels[^2] and labels[^1] both exist.
        if (r is null || !r.IsPr || r.Iterations is not { Count: > 1 })
        { Say("The pull request has one iteration", true); return; }
        // by default, the iteration before the latest against the latest
        var labels = r.Iterations.Select(i => $"{i.N}: @{i.Head}").ToList();
        var v = await Ask(new FormSpec("Compare iterations",
            "Shows what changed on the branch between two iterations, such as since you last reviewed.",
            "Compare",
            [new("From", labels[^2], labels), new("To", labels[^1], labels)]));
        if (v is null) return;
        // "From" is the baseline, "To" is the later iteration; the direction does not
        // change what is compared
        var a = LeadingNumber(v[0]); var b = LeadingNumber(v[1]);
        // The same iteration on both sides leaves nothing to compare.
        if (a == b) { Say("Pick two different iterations", true); return; }
        // The lower number always goes first, so From 3 To 1 asks for 1 to 3.
        var diffs = await Server.ReviewInterdiff(r.Number, Math.Min(a, b), Math.Max(a, b));
        // browse it as its own set: it is not the review's diff (Chapter 26)
        ShowDiffs($"R{r.Number} · iteration {Math.Min(a, b)} → {Math.Max(a, b)} · {diffs.Count} {(diffs.Count == 1 ? "file" : "files")}", diffs);
        UpdateReviewProgress();
    });

    // -- viewed files (Chapter 26) --------------------------------------------

    /// <summary>Marks the file under the reviewer, or marks it again after it changed
    /// (Chapter 26). The vault keeps the mark on the exact version seen, so it lapses
    /// on its own when the file is edited again.</summary>
    public Task ToggleViewed(DiffFileVm f) => Guard(async () =>
    {
        var r = CurrentReview;
        // The combined "all files" entry has no single version to mark.
        if (r is null || f.IsAll) return;
        var mark = ViewedByMe(r, f.D);
        // The mark is tied to the new blob of the file. A file with no new blob sends an empty
        // string.
        await ReviewDo(new ReviewActionBody(mark ? "unviewed" : "viewed", f.D.NewBlob ?? "", f.D.Path),
            mark ? $"{f.D.Path} not viewed" : $"{f.D.Path} viewed");
    });

    /// <summary>Whether the signed-in reviewer has viewed this file as it stands now.</summary>
    public bool IsViewed(DiffFileVm f) => CurrentReview is { } r && !f.IsAll && ViewedByMe(r, f.D);

    /// <summary>Edits who owns what in this repository, and the approvals its review
    /// branches need (Chapter 26). Only administrators change the bars.</summary>
    [RelayCommand]
    private Task EditReviewPolicy() => Guard(async () =>
    {
        if (Repo is null) { Say("Open a repository first", true); return; }
        var p = await Server.ReviewPolicy(Repo.Path);
        // One line per rule in the same PATTERN = user, user form that is parsed back below.
        var ownerLines = string.Join("\n", (p.Owners ?? []).Select(o => $"{o.Pattern} = {string.Join(", ", o.Users)}"));
        var v = await Ask(new FormSpec($"Review policy of {p.Repo}",
            (p.SetBy.Length > 0 ? $"Set by {p.SetBy}. " : "No policy yet: approvals are advisory and anyone can merge. ") +
            "Pull requests into the branches below must pass these checks before they merge. " +
            "Owners are asked to review when a file they own changes." + (IsAdmin ? "" : " Only administrators can change it."),
            IsAdmin ? "Save" : "Close",
            [new("Approvals to merge", p.MinApprovals.ToString(), ["0", "1", "2", "3", "4", "5"]),
             new("Every thread resolved before merging", p.RequireResolved ? "true" : "false", null, null, false, false, true),
             new("An owner approves each owned path", p.RequireOwners ? "true" : "false", null, null, false, false, true),
             new("The author's own approval does not count", p.NoSelfApproval ? "true" : "false", null, null, false, false, true),
             // off: new iterations raise a re-approval that reviewers must sign off again (Chapter 26)
             new("Keep approvals when new changes arrive", p.KeepStaleApprovals ? "true" : "false", null,
                 "off: reviewers are asked again after every new iteration", false, false, true),
             new("Target branches", string.Join(", ", p.Branches ?? []), null,
                "e.g. main, release/*  (empty: every branch)"),
             new("Owners", ownerLines, null,
                "one rule per line: src/drivers/ = jdoe, ksmith   (* within a folder, ** across folders)", false, false, false, true)]));
        // Non-administrators only view the policy; nothing is sent for them.
        if (v is null || !IsAdmin) return;
        var owners = new List<OwnerRule>();
        // v[6] is the Owners field. Blank lines are skipped.
        foreach (var line in v[6].Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            var eq = line.IndexOf('=');
            // A line with no '=' or with nothing before it stops the whole save before anything is
            // sent.
            if (eq <= 0) { Say($"Owner rule '{line}': write PATTERN = user, user", true); return; }
            // Users split on commas and spaces alike, so "jdoe, ksmith" and "jdoe ksmith" both
            // give two users.
            owners.Add(new OwnerRule(line[..eq].Trim(),
                line[(eq + 1)..].Split(new[] { ',', ' ' }, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).ToList()));
        }
        // Branches split the same way; an empty field gives an empty list. An approval count that
        // does not parse is sent as 0, and the checkboxes count only when they read "true".
        var set = await Server.ReviewPolicySet(new ReviewPolicy(p.Repo,
            v[5].Split(new[] { ',', ' ' }, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).ToList(),
            uint.TryParse(v[0], out var n) ? n : 0, v[1] == "true", v[2] == "true", v[3] == "true",
            v[4] == "true", owners, "", 0));
        // The message reports the policy the vault returned, not the values that were sent.
        Say($"Review policy of {set.Repo}: {set.MinApprovals} approvals to merge" +
            (set.RequireResolved ? ", threads resolved" : "") + ((set.Owners?.Count ?? 0) > 0 ? $", {set.Owners!.Count} owner rules" : ""), false);
        // The open review is reloaded so its merge checks follow the new rules.
        if (CurrentReview is { } cur) await ShowReview(cur.Number);
    });

    // -- shelves (Chapter 25) -------------------------------------------------

    public ObservableCollection<ShelfRowVm> Shelves { get; } = [];
    public ObservableCollection<ReviewRowVm> Reviews { get; } = [];
    public List<string> ReviewFilters { get; } = ["Open", "Draft", "Approved", "Rejected", "Merged", "Closed", "All"];
    public bool HasReview => CurrentReview is not null;

    /// <summary>The votes of the review open in the centre view, for binding (Chapter 25).</summary>
    public ObservableCollection<VoteRowVm> Votes { get; } = [];
    /// <summary>Review comments, anchored to a file and line when opened in the browser
    /// (Chapter 26).</summary>
    public ObservableCollection<CommentRowVm> Comments { get; } = [];
    /// <summary>You can vote on reviews still being decided (Chapter 25).</summary>
    public bool CanVote => CurrentReview is { State: "open" or "approved" or "rejected" } r
        && r.Reviewers.Any(v => v.User == User.Name);
    /// <summary>An approved shelf can be submitted by whoever opened the review,
    /// or by an administrator (Chapter 25).</summary>
    public bool CanSubmitShelf => CurrentReview is { Target.Kind: "shelf", State: "approved" } r
        && (r.Author == User.Name || IsAdmin);

    /// <summary>
    /// The Desk lists are filled only by LoadDesk, which clears each one before refilling it.
    /// </summary>
    public ObservableCollection<ReviewRowVm> DeskToReview { get; } = [];
    public ObservableCollection<ReviewRowVm> DeskMyReviews { get; } = [];
    public ObservableCollection<LockRowVm> DeskLocks { get; } = [];
    public ObservableCollection<ShelfRowVm> DeskShelves { get; } = [];
    public ObservableCollection<LedgerRowVm> DeskRecent { get; } = [];

    /// <summary>
    /// Shelves and reviews load first, so the pending selections below have rows to find.
    /// </summary>
    private async Task LoadReviewsAndShelves()
    {
        await LoadShelves();
        await LoadReviews();
        // Opening a review from the Desk: the state filter may hide it, so when
        // the filtered view does not contain it, widen this one view to all
        // reviews rather than navigating to an entry that does not exist.
        if (pendingReview is { } rn)
        {
            // Each pending value is cleared before use so that it applies to one load only.
            pendingReview = null;
            // The filter is widened only when it actually hides the review.
            if (ReviewFilter != "All" && !Reviews.Any(x => x.R.Number == rn))
            {
                ReviewFilter = "All";
                await LoadReviews();
            }
            // If the review is not in this repository even under All, the selection becomes null.
            CentreTab = ReviewsTab; SelectedReview = Reviews.FirstOrDefault(x => x.R.Number == rn);
        }
        if (pendingShelf is { } sn) { pendingShelf = null; CentreTab = ShelvesTab; SelectedShelf = Shelves.FirstOrDefault(x => x.S.Number == sn); }
        if (pendingPath is { } p) { pendingPath = null; SelectedFile = Files.FirstOrDefault(f => f.Path == p); }
    }
}
