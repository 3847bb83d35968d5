using System.Text.Json.Serialization;

namespace EvviLix.Client;

/// <summary>
/// Rev may be null; equality still compares Path, State and Rev.
/// </summary>
public sealed record StatusEntry(string Path, string State, ulong? Rev);

public sealed record ConflictInfo(string Path, string Kind, string Source);

/// <summary>
/// A workspace's state: its files' pending states (modified, added, deleted, untracked, conflict),
/// open conflicts, the mapped folders of a multi-repository workspace and a merge in progress.
/// </summary>
public sealed record WsStatus(string Server, string? Repo, string? Branch, ulong? SyncedChange,
    List<StatusEntry> Files, List<ConflictInfo> Conflicts, List<MappingState>? Mappings = null,
    string? MergeSource = null, System.Text.Json.JsonElement? PendingMerge = null);

/// <summary>A workspace file against the revision it was synced at.</summary>
public sealed record LocalDiff(bool Binary, List<Hunk> Hunks);
