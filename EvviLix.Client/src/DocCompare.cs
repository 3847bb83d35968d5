using System.Collections.Generic;

namespace EvviLix.Client;

/// <summary>One piece of text in a comparison.</summary>
public sealed record Segment(char Kind, string Text);

/// <summary>A block of a compared document: added, removed or changed.</summary>
public sealed record DocBlock(string Kind, string Style, List<Segment> Segments);

/// <summary>Differences between two versions of a document.</summary>
public sealed record DocCompare(string Format, uint Added, uint Removed, uint Changed, List<DocBlock> Blocks);
