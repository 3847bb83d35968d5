using System.Collections.Generic;

namespace EvviLix.Client;

/// A repository version slot in one item's matrix.
public sealed record MatrixColumn(string Kind, string Name, string Repo, string Branch, ulong Change);

/// One item's row: its cell list is parallel to Matrix.Columns.
public sealed record MatrixRow(ulong Item, string Title, string Kind, string State, List<string> Cells);

/// The per-item span matrix.
public sealed record Matrix(List<MatrixColumn> Columns, List<MatrixRow> Rows);

/// A working document attached to an artifact.
public sealed record CaseDoc(string Path, string DocId, string Version, string Published, string LockedBy);

/// Everything about one artifact.
public sealed record CaseFile(WorkItem Item, List<ChangeRec> Changes, List<Review> Reviews, List<WorkItem> Children, Matrix Matrix, List<CaseDoc> Docs, List<WorkItem>? Versions = null);

/// Release notes spanning a version range.
public sealed record ReleaseNotes(string From, string To, List<WorkItem> Items, List<ChangeRec> Changes, string Text);
