namespace EvviLix.Client;

/// <summary>Document lock (web `DocLock` / `/api/v1/locks`).</summary>
public sealed record DocLock(string Repo, string Branch, string Path, string User, long TimeNs, string Comment);
