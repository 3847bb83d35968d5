using System.Text.Json.Serialization;

namespace EvviLix.Client;

/// <summary>One entry of a folder listing. Blob is the key of the entry's
/// content.</summary>
public sealed record TreeEntry(
    string Name,
    string Path,
    bool IsDir,
    ulong Size,
    ulong Change,
    string Blob);
