using System.Text.Json;
using System.Text.Json.Nodes;

namespace EvviLix.Client;

/// <summary>A history-tombstone entry: a path deleted at change <c>DeletedChange</c>.
/// DocId is null when the path wasn't tracked at its last write (safety fallback).</summary>
public sealed record DeletedDoc(string Path, ulong DeletedChange, string DeletedBy, long DeletedNs, ulong LastChange, string? DocId);
