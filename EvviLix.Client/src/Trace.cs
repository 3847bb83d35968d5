namespace EvviLix.Client;

// The wire shapes behind the Trace page and the import dialog. Lists are
// `List<T>` (not `IReadOnlyList<T>`) so System.Text.Json deserializes them.

/// <summary>One document element's row. Code/Tests hold its implementation and test hits;
/// Changed means the body changed.</summary>
public sealed record TraceRow(
    string Id, string Section, string Text, bool Changed,
    List<TraceHit> Code, List<TraceHit> Tests,
    List<ulong> Items, List<ulong> Changes,
    string Status);

/// <summary>The requirement→impl→tests matrix for one version, with its stats
/// and the roots it searched.</summary>
public sealed record Trace(
    string Document, string Version, List<string> Searched, List<TraceRow> Rows,
    ulong Total, ulong Implemented, ulong Tested, ulong Gaps);

/// <summary>One import job: who queued it, where from, how far along,
/// and the result counts once done.</summary>
public sealed record ImportJob(
    ulong Id, string Repo, string Source, string By, string State, List<string> Log,
    long QueuedNs, long? StartedNs, long? FinishedNs,
    ulong Commits, ulong Changes, ulong Branches, string Error);
