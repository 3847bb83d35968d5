using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace EvviLix.Client;

public sealed record Review(
    ulong Number,
    string Title,
    string Description,
    string Author,
    long CreatedNs,
    string State,
    ReviewTarget Target,
    List<ReviewVote> Reviewers,
    List<ReviewComment> Comments,
    ulong? Merged = null,
    uint Iteration = 0,
    List<ReviewIteration>? Iterations = null,
    List<OwnerRule>? Owners = null,
    List<ReviewViewed>? Viewed = null,
    long UpdatedNs = 0,
    List<ReviewCheck>? Checks = null,
    /// Open (unrotted) inline thread count; the queue's "Unresolved" column.
    /// Server-reported, so rot never has to be evaluated client-side.
    uint Unresolved = 0)
{
    /// <summary>
    /// JsonIgnore keeps these derived flags out of serialized JSON.
    /// </summary>
    [JsonIgnore] public bool IsPr => Target.Kind == "branch";
    [JsonIgnore] public bool IsDraft => State == "draft";
    /// <summary>
    /// Any other state, including unknown server values, counts as not live; matching is exact and
    /// case-sensitive.
    /// </summary>
    [JsonIgnore] public bool IsLive => State is "draft" or "open" or "approved" or "rejected";
}
