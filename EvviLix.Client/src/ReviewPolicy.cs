/*
 * Declares immutable records whose properties are bound to fixed snake_case JSON keys by
 * JsonPropertyName, so the serialized names stay the same even if the C# names change.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.Json.Serialization.Metadata;

namespace EvviLix.Client;

public sealed record ReviewViewed(
    [property: JsonPropertyName("user")] string User,
    [property: JsonPropertyName("path")] string Path,
    [property: JsonPropertyName("mark")] string Mark);

public sealed record ReviewCheck(
    [property: JsonPropertyName("name")] string Name,
    [property: JsonPropertyName("ok")] bool Ok,
    [property: JsonPropertyName("required")] bool Required,
    [property: JsonPropertyName("text")] string Text);

/// <summary>
/// Users is a non-nullable list here, unlike the optional lists on ReviewPolicy.
/// </summary>
public sealed record OwnerRule(
    [property: JsonPropertyName("pattern")] string Pattern,
    [property: JsonPropertyName("users")] List<string> Users);

/// <summary>
/// Only Repo lacks a default; when System.Text.Json binds this constructor, a key missing from the
/// JSON takes its parameter default, giving zero MinApprovals, false flags, null Branches and
/// Owners, empty SetBy and zero SetNs.
/// </summary>
public sealed record ReviewPolicy(
    [property: JsonPropertyName("repo")] string Repo,
    [property: JsonPropertyName("branches")] List<string>? Branches = null,
    [property: JsonPropertyName("min_approvals")] uint MinApprovals = 0,
    [property: JsonPropertyName("require_resolved")] bool RequireResolved = false,
    [property: JsonPropertyName("require_owners")] bool RequireOwners = false,
    [property: JsonPropertyName("no_self_approval")] bool NoSelfApproval = false,
    [property: JsonPropertyName("keep_stale_approvals")] bool KeepStaleApprovals = false,
    [property: JsonPropertyName("owners")] List<OwnerRule>? Owners = null,
    [property: JsonPropertyName("set_by")] string SetBy = "",
    [property: JsonPropertyName("set_ns")] long SetNs = 0);
