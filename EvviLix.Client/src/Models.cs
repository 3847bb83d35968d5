/*
 * Immutable records describing a change with its file revisions and integrations, and per-file
 * diffs split into hunks of lines; a ChangeDetail can carry further ChangeDetail entries through
 * Also.
 */
using System.Collections.Concurrent;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace EvviLix.Client;

public sealed record IntegRec(string Path, string SourceBranch, ulong SourceChange);
public sealed record ChangeDetail(ChangeRec Change, List<FileRev> Files, List<IntegRec> Integrations)
{
    /// <summary>
    /// Defaults to an empty list, so a detail created without setting Also holds no null here.
    /// </summary>
    public List<ChangeDetail> Also { get; init; } = [];
}
public sealed record DiffLine(char Kind, string Text, uint? OldNo, uint? NewNo);
public sealed record Hunk(uint OldStart, uint OldLen, uint NewStart, uint NewLen, List<DiffLine> Lines);
public sealed record FileDiff(string Path, string Action, bool Binary,
    string? OldBlob, string? NewBlob, ulong OldSize, ulong NewSize, List<Hunk> Hunks, uint Added, uint Removed, string? Summary = null);
