/*
 * Immutable records describe published artifacts: a receipt per publish, listeners that watch a
 * folder for a pattern and target a destination, and the matches, scan results and per-file state
 * built from them.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json.Serialization;

namespace EvviLix.Client;

public sealed record ArtifactReceipt(
    string          Depot,
    string          Collection,
    string          Stream,
    string          Version,
    string          Filename,
    string          Digest,
    string          Publisher,
    long            TimeNs,
    ArtifactSource? Source)
{
    /// <summary>
    /// Rebuilt on each read from the receipt's own fields; JsonIgnore keeps this duplicate out of
    /// serialized receipts.
    /// </summary>
    [JsonIgnore] public ArtifactDestination Destination => new ArtifactDestination(Depot, Collection, Stream);

    /// <summary>
    /// The server string is joined unchanged, so a trailing slash on it yields a double slash.
    /// </summary>
    public string Link(string server) => $"{server}/#/artifacts/{Depot}/{Collection}/{Stream}/{Version}";
}

public sealed record ArtifactListener(
    string                Id,
    string                Name,
    string                Folder,
    string                Pattern,
    ArtifactDestination   Destination)
{
    /// <summary>
    /// Whitespace-only names also fall back to the pattern.
    /// </summary>
    public string DisplayName => string.IsNullOrWhiteSpace(Name) ? Pattern : Name;
}

public sealed record ArtifactMatch(string Path, ArtifactDestination Destination, ArtifactReceipt Receipt);

public sealed record ArtifactScan(
    List<ArtifactListener>        Listeners,
    List<ArtifactMatch>           Matches,
    Dictionary<string, int>       Counts);

public sealed record ArtifactFile(
    string          Path,
    long            Size,
    string          Digest,
    ArtifactReceipt? Receipt,
    ArtifactReceipt? Previous)
{
    /// <summary>
    /// Only the current receipt counts; Previous alone does not make a file published.
    /// </summary>
    public bool Published => Receipt != null;
}
