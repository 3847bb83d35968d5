namespace EvviLix.Client;

/// <summary>One path in a change. Size is kept as a u64 so values near 2^64 are not rounded.</summary>
public sealed record FileRev(string Path, ulong Change, string Action, string Blob, ulong Size);
