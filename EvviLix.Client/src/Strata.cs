using System.Collections.Generic;

namespace EvviLix.Client;

/// <summary>One recorded change of a strata band.</summary>
public sealed record StrataTick(ulong Change, long TimeNs, string Author, string Summary, string Kind, string MergeFrom, ulong? MergeUpto, List<string> Docs, ulong Files);

/// <summary>A pointer with no data of its own.</summary>
public sealed record StrataMark(string Name, string Kind, ulong Change, long TimeNs);

/// <summary>One band — a line of change branching out from the trunk or another band.</summary>
public sealed record StrataBand(string Name, string Btype, string Parent, ulong? BaseChange, long CreatedNs, ulong? Head, bool Managed, string Linked, List<StrataTick> Ticks, List<StrataMark> Marks);

/// <summary>
/// The bands of one repository across the time span from FromNs to ToNs.
/// </summary>
public sealed record Strata(string Repo, long FromNs, long ToNs, List<StrataBand> Bands);

/// <summary>
/// One code search hit: a line of a file in a repository, with its text and symbol.
/// </summary>
public sealed record TraceHit(string Repo, string Path, uint Line, string Text, string Symbol);
