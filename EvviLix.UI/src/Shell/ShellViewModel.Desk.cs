using Avalonia.Controls;
using Avalonia.Platform.Storage;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using EvviLix.Client;

namespace EvviLix.UI.Shell;

/// <summary>
/// The Desk (Chapter 23), plus the loading of shelves and reviews and the Desk's
/// own review and shelf navigation (Chapter 25).
/// </summary>
public sealed partial class ShellViewModel
{
    /// <summary>
    /// This does nothing without an open repository.
    /// </summary>
    private async Task LoadShelves()
    {
        if (Repo is null) return;
        // The selection is kept by number across the reload. If the shelf is gone, it ends up
        // null.
        var keep = SelectedShelf?.S.Number;
        Shelves.Clear();
        // Submitted shelves are hidden unless asked for. The newest come first.
        foreach (var s in (await Server.Shelves(Repo.Path, null)).Where(s => ShelvesIncludeSubmitted || !s.Submitted.HasValue).OrderByDescending(s => s.Number))
            Shelves.Add(new ShelfRowVm(s));
        if (keep is not null) SelectedShelf = Shelves.FirstOrDefault(s => s.S.Number == keep);
    }

    private async Task LoadReviews()
    {
        if (Repo is null) return;
        var keep = SelectedReview?.R.Number;
        // "All" means no state filter; any other filter is sent in lower case, such as "Open" to
        // "open".
        var state = ReviewFilter == "All" ? null : ReviewFilter.ToLowerInvariant();
        // designated to this repository so that opening a review from the Desk can
        // select it in this list; the repository dimension exists on the server
        // from Chapter 23, and the app reviews one repository at a time
        var reviews = await Server.Reviews(state, null, Repo.Path);
        Reviews.Clear();
        foreach (var r in reviews.OrderByDescending(r => r.Number))
            Reviews.Add(new ReviewRowVm(r));
        if (keep is not null) SelectedReview = Reviews.FirstOrDefault(r => r.R.Number == keep);
    }

    private async Task LoadDesk()
    {
        var d = await Server.Desk();
        lastDesk = d;
        BuildMyWork();
        DeskHeader = $"{d.User}  ·  {d.ToReview.Count} waiting for your review  ·  {d.MyReviews.Count} of your" +
                     $" reviews in progress  ·  {d.Locks.Count} check-outs  ·  {d.Shelves.Count} shelves" +
                     $"  ·  {d.Items?.Count ?? 0} work items assigned";
        DeskToReview.Clear();
        foreach (var r in d.ToReview) DeskToReview.Add(new ReviewRowVm(r));
        DeskMyReviews.Clear();
        foreach (var r in d.MyReviews) DeskMyReviews.Add(new ReviewRowVm(r));
        DeskLocks.Clear();
        foreach (var l in d.Locks) DeskLocks.Add(new LockRowVm(l));
        DeskShelves.Clear();
        foreach (var s in d.Shelves) DeskShelves.Add(new ShelfRowVm(s));
        DeskRecent.Clear();
        foreach (var c in d.Recent) DeskRecent.Add(new LedgerRowVm(c));
        DeskItems.Clear();
        foreach (var i in d.Items ?? []) DeskItems.Add(new ItemRowVm(i));
        CentreHeader = "Desk";
        Say(d.ToReview.Count > 0 ? $"{d.ToReview.Count} reviews are waiting for you" : "Ready");
    }

    /// <summary>Opens the Shelf tab (Chapter 26); when it is already selected, the
    /// Desk entry of the binder, or else the Desk dialog (Chapter 23).</summary>
    [RelayCommand]
    private void OpenDesk()
    {
        // The first call switches to the tab; once it is showing, the binder's Desk entry is used,
        // and only without one does the dialog open.
        if (MyWorkTab is { } tab && !ReferenceEquals(SelectedLeftTab, tab))
            SelectedLeftTab = tab;
        else if (Binder.FirstOrDefault(n => n.Kind == NodeKind.Desk) is { } desk)
            SelectedNode = desk;
        else
            DeskOpen = true;
    }

    [RelayCommand]
    private Task RefreshDesk() => Guard(LoadDesk);

    // -- reviews and shelves (Chapter 25) ---------------------------------

    /// <summary>Selects the binder entry of the repository a Desk entry belongs to
    /// (Chapter 25); the pending review or shelf opens when the repository loads.</summary>
    private void Navigate(string repo, string branch)
    {
        // the repository determines the binder entry; of several views of the same
        // repository, the one on the branch is preferred
        var hits = Binder.SelectMany(p => p.Children).SelectMany(s => s.Children)
            .Where(n => n.Kind is NodeKind.Repo or NodeKind.Library && n.Repo == repo).ToList();
        // An entry on the same branch wins; otherwise the first match is used.
        var target = hits.FirstOrDefault(n => n.Branch == branch) ?? hits.FirstOrDefault();
        if (target is null)
        {
            Say($"{repo} is not in the binder", true);
            // The pending targets are dropped so a later load does not jump to them.
            pendingReview = pendingShelf = null;
            pendingPath = null;
            return;
        }
        // The target is already selected, so assigning it again is skipped and the contents are
        // reloaded here instead.
        if (ReferenceEquals(SelectedNode, target))
        {
            // closes the Desk or the admin page first, so the view behind it can be seen
            (DeskOpen, AdminOpen) = (false, false);
            _ = Guard(() => Open(target));
            return;
        }
        SelectedNode = target;
    }

    [RelayCommand]
    private void OpenDeskReview(ReviewRowVm? r)
    {
        // Without a parameter, the row selected on the Desk is used.
        r ??= DeskSelectedReview;
        if (r is null) { Say("Select a review", true); return; }
        // This is set before navigating so the load that follows can select the review.
        pendingReview = r.R.Number;
        Navigate(r.R.Target.Repo, r.R.Target.Branch);
    }

    [RelayCommand]
    private void OpenDeskShelf(ShelfRowVm? s)
    {
        s ??= DeskSelectedShelf;
        if (s is null) { Say("Select a shelf", true); return; }
        pendingShelf = s.S.Number;
        Navigate(s.S.Repo, s.S.Branch);
    }
}
