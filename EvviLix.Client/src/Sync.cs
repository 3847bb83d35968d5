using System.Text.Json;

namespace EvviLix.Client;

/// <summary>A workspace record: what the client acts on. We persist Root→Source(+Name/Owner/Host).</summary>
public sealed record WorkspaceRec(string Name, string Owner, string Host, string Root, string? Repo, string? Branch, ulong? SyncedChange, long UpdatedNs);

/// <summary>
/// Unlike WorkspaceRec, this carries Source and file, byte and pending counts; Repo, Branch and
/// SyncedChange may be null.
/// </summary>
public sealed record WorkspaceCloneResult(string Root, string Name, string Source, string? Repo, string? Branch, ulong? SyncedChange, int Files, ulong Bytes, int Pending);

/// <summary>What a sync did: the change it reached and the files it touched.</summary>
public sealed record SyncReport(ulong? At, List<string> Updated, List<string> Removed, List<string> Merged, List<string> Conflicts);
