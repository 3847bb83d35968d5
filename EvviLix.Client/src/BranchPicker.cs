/*
 * Immutable records carry workspace folder-to-repository mappings, each mapping's synced state,
 * and the plain and linked branches offered for choosing, where each linked branch groups
 * repository members.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace EvviLix.Client;

/// <summary>
/// When omitted, Lockstep defaults to false and Pin to null.
/// </summary>
public sealed record WsMapping(string Repo, string Folder, string Branch, bool Lockstep = false, ulong? Pin = null);

/// <summary>
/// SyncedChange may be null.
/// </summary>
public sealed record MappingState(string Repo, string Folder, string Branch, bool Lockstep, ulong? Pin, ulong? SyncedChange, int Opened, int Conflicts, string Merging, bool OutOfLockstep);

public sealed record LockstepMember(string Repo, string From);

public sealed record LinkedBranchInfo(string Name, List<LockstepMember> Members, string CreatedBy, long CreatedNs);

public sealed record BranchChoices(List<string> Branches, List<LinkedBranchInfo> Linked);
