namespace EvviLix.Client;

/// <summary>One registered branch.</summary>
public sealed record BranchRec(long Id, long RepoId, string Name, string Btype, long? ParentId,
    string? ParentName, ulong? BaseChange, long CreatedNs, ulong? HeadChange, ulong ChangeCount);
