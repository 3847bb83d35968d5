using System.Text.Json;

namespace EvviLix.Client;

/// <summary>
/// Wire shape of <c>/api/v1/repos/{repo}/pulls/{n}/status</c> — the head's net-vs-base diff,
/// what changes on a mergeable PR plus conflicts on a conflicted one and the merge fact once
/// shipped.
/// </summary>
public sealed record PrStatus(
    ulong Number,
    string Repo,
    string Source,
    string Into,
    List<ChangeRec> Changes,
    List<FileDiff> Files,
    bool Mergeable,
    List<string> Conflicts,
    ulong? Merged,
    /// <summary>Per-configured-check results. Servers that omit the field leave this null.</summary>
    List<ReviewCheck>? Checks = null,
    /// <summary>Effective binary can-merge gate from the server.
    /// Servers that omit this field leave it at false.</summary>
    bool CanMerge = false
);

/// <summary>Wire shape of PUT/GET /api/v1/repos/{o}/{r}/wiki/{slug} — one revision of a memory-page.
/// Mirrors server DTOs.rs WikiRev.</summary>
public sealed record WikiRev(
    uint Rev,
    string Author,
    long TimeNs,
    string Comment,
    string Title,
    string Text,
    bool Deleted);

/// <summary>Wire shape of GET /api/v1/repos/{o}/{r}/wiki/{slug} — full page with history.
/// Mirrors server DTOs.rs WikiPage.</summary>
public sealed record WikiPage(
    string Scope,
    string Slug,
    string Title,
    string Text,
    uint Rev,
    string Author,
    long UpdatedNs,
    bool Deleted,
    List<WikiRev> History);

/// <summary>Catalog item shape for GET .../wiki?prefix= — meta row only, no history.
/// Mirrors server DTOs.rs WikiInfo.</summary>
public sealed record WikiInfo(
    string Scope,
    string Slug,
    string Title,
    uint Rev,
    string Author,
    long UpdatedNs);
