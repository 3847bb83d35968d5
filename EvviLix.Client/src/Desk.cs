namespace EvviLix.Client;

/// <summary>One issue (a work item): its fields, links and discussion, as the items endpoints return it.
/// Scope is "" for a server-wide item, else the repository it belongs to.</summary>
public sealed record WorkItem(
    ulong Number, string Kind, string Title, string Body, string State, string Severity,
    string Assignee, string FoundIn, string Scope, string CreatedBy, long CreatedNs, long UpdatedNs,
    ulong? Parent, List<string> Labels, List<ulong> Changes, List<string> Docs,
    List<ReviewComment> Comments, List<ItemAttachment>? Attachments = null);

/// <summary>The owner's desk (web `renderDesk`): active branches, held docs, pending review.</summary>
public sealed record Desk(string User, List<DocLock> Locks, List<Shelf> Shelves,
    List<Review> ToReview, List<Review> MyReviews, List<ChangeRec> Recent,
    List<WorkItem>? Items = null);
