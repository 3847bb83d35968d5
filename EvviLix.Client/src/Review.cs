namespace EvviLix.Client;

using System.Text.Json.Serialization;

/// One row of the review inbox: a shelf, a change, a branch to merge or a
/// file version — all "things waiting for eyes".
public sealed record ReviewTarget(string Kind, string Repo, string Branch = "",
    ulong? Shelf = null, ulong? Change = null, string? Path = null, string? Version = null, string? Into = null,
    string? Blob = null) {
    /// <summary>
    /// Derived label, kept out of the JSON. Any Kind other than the three named ones falls to the
    /// file form: a null Path or Version just drops out, and a null Shelf gives "shelf S". Shelf 42
    /// shows as "shelf S42".
    /// </summary>
    [JsonIgnore] public string Text => Kind switch {
        "shelf"  => $"shelf S{Shelf}",
        "change" => $"change @{Change}",
        "branch" => Branch + " → " + Into,
        _        => System.IO.Path.GetFileName(Path) + " v" + Version,
    };
}

/// A reviewer's latest vote on a shelf, with the iteration the vote was cast
/// for and whether the shelf has been re-versioned since.
public sealed record ReviewVote(string User, string Vote, string Comment, long TimeNs,
    uint Iteration = 0, bool Stale = false, string Role = "");

/// One review comment.
public sealed record ReviewComment(string User, string Text, long TimeNs, string Path, uint? Line,
    uint Id = 0, uint? ReplyTo = null, uint? StartLine = null, string Side = "",
    uint Iteration = 0, bool Resolved = false, string ResolvedBy = "",
    string Kind = "", string? Suggestion = null, string? Context = null,
    ulong? Applied = null, long EditedNs = 0) {
    /// <summary>
    /// Thread roots only: plain comments that reply to nothing. Path is checked despite being
    /// non-nullable because deserialized JSON can leave it null.
    /// </summary>
    [JsonIgnore] public bool IsThread => Kind.Length == 0 && ReplyTo is null && Path is not null;
}

/// One version of a shelf and when it was pushed. Iteration numbers count
/// the versions.
public sealed record ReviewIteration(uint N, ulong Head, long TimeNs);
