using System.Text.Json.Serialization;

namespace EvviLix.Client;

/// <summary>
/// Rev may be null; equality still compares Path, State and Rev.
/// </summary>
public sealed record StatusEntry(string Path, string State, ulong? Rev);

public sealed record ConflictInfo(string Path, string Kind, string Source);
