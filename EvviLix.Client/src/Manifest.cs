namespace EvviLix.Client;

/// <summary>The files of a branch as of a change.</summary>
public sealed record Manifest(string Repo, string Branch, ulong? At, List<FileRev> Files);
