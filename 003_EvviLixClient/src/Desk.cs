namespace EvviLix.Client;

/// <summary>One row of /api/v1/workitems — a stage task or a review on a branch.</summary>
public sealed record WorkItem(
    long ItemId, string Repo, string Branch, string Path,
    string Kind,            // stage | review
    string Status,          // for reviews: open | done (for stage-tasks the client derives from the branch)
    string Owner,
    int Threads, int Votes, long TimeNs);

/// <summary>The owner's desk (web `renderDesk`): active branches, held docs, pending review.</summary>
public sealed record Desk(string User, List<DocLock> Locks, List<Shelf> Shelves,
    List<Review> ToReview, List<Review> MyReviews, List<ChangeRec> Recent,
    List<WorkItem>? Items = null);
