using System.Collections.Generic;

namespace EvviLix.Client;

/// <summary>One repository on the bounded Forgejo list.</summary>
public sealed record ForgejoRepo(
    string Owner,
    string Name,
    string FullName,
    string Description,
    string DefaultBranch,
    bool Private,
    bool Empty,
    bool Archived,
    bool Fork,
    bool Mirror,
    ulong SizeKb,
    string Updated,
    bool HasWiki);

/// <summary>The bounded remote listing: an instance's repositories plus identity.</summary>
public sealed record ForgejoListing(
    string Url,
    string Version,
    string Login,
    List<ForgejoOwner> Owners,
    List<ForgejoRepo> Repos,
    bool Truncated,
    string? Certificate = null);

/// <summary>One repository to import.</summary>
public sealed record ForgejoImportItem(string FullName, string Repo, string DefaultBranch);
