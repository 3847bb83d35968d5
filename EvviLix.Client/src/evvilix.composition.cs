/*
 * Immutable records that describe a named composition of repository members and report each
 * member's state and changes on a linked branch.
 */
using System.Collections.Generic;
using System.Text.Json;

namespace EvviLix.Client;

public sealed record CompMember(string Repo, string Mount, string Mode, ulong? Pin = null, string Follow = null);

/// <summary>
/// LinkedBranches defaults to null, not an empty list, so callers must check for null; record
/// equality compares the lists by reference, not by their contents.
/// </summary>
public sealed record Composition(string Name, string Description, List<CompMember> Members,
    List<string> LinkedBranches = null, ulong Revision = 0, string UpdatedBy = "", long UpdatedNs = 0);

public sealed record LinkedMemberState(CompMember Member, string Branch, ulong? At, ulong Changes, ulong Behind, ulong Ahead);
public sealed record LinkedChange(ulong Number, string Composition, string Branch, string Description, string Author,
    long TimeNs, List<ChangeRec> Changes, string MergeFrom);
public sealed record LinkedStatus(string Composition, string Branch, List<LinkedMemberState> Members,
    List<LinkedChange> Changes);
