using System.IO;
using System.Linq;
using Avalonia.Media;
using EvviLix.Client;
using EvviLix.UI.Controls;

namespace EvviLix.UI.Shell;

/// One row of the spreadsheet that shows only what was captured: the column's
/// metadata frozen at capture time and the cell the user clicked.
public sealed record FixedCellVm(MatrixColumn C, string Cell)
{
    public string Kind => C.Kind;
    public string Name => C.Kind == "branch" ? C.Name : C.Name ?? "";
    /// Repo ▸ branch @point: the other columns a matrix cell needs to mean anything.
    public string Where => $"{C.Repo} ▸ {C.Branch} @{C.Change}";
    /// <summary>
    /// Built once from Cell when the record is created, so a `with` copy that changes Cell keeps
    /// this Vm.
    /// </summary>
    public MatrixCellVm Vm { get; } = MatrixCellVm.Of(Cell);
}

/// What a case holds of one document: its path, id, version, publication and lock.
public sealed record CaseDocVm(CaseDoc D)
{
    public string Path => D.Path;
    public string Name => System.IO.Path.GetFileName(D.Path);
    public string GlyphKind => Controls.Glyph.ForFile(D.Path);
    public string DocId => D.DocId ?? "";
    /// <summary>
    /// Example: version "3" with published "2" gives "3 (2 published)", published "3" gives "3
    /// (published)", and no publication gives just "3".
    /// </summary>
    public string Version => D.Version + (D.Published != null && D.Published != D.Version ? $" ({D.Published} published)" : D.Published != null ? " (published)" : "");
    /// <summary>
    /// A lock is reported ahead of a missing version.
    /// </summary>
    public string State => D.LockedBy != null ? $"checked out: {D.LockedBy}" : D.Version == "missing" ? "not found" : "";
}

/// One linked member of a branch, with its mode and how far it is from its parent.
public sealed record LinkedMemberRowVm(LinkedMemberState S)
{
    public string Mount => S.Member.Mount;
    public string Repo => S.Member.Repo;
    public string Mode => S.Member.Mode;
    public IBrush ModeBrush => S.Member.Mode == "linked" ? Native.Accent : Native.Dim;
    public string Branch => S.Branch;
    public string At => S.At is { } o ? $"@{o}" : "";
    /// <summary>
    /// Counts are shown only for linked members, since the other modes are read-only and Note
    /// covers them.
    /// </summary>
    public string Ahead => S.Member.Mode == "linked" ? $"{S.Ahead}" : "";
    public string Behind => S.Member.Mode == "linked" ? $"{S.Behind}" : "";
    /// What the row says about itself, so the columns do not have to.
    public string Note => S.Member.Mode switch
    {
        "pinned" => "read-only, fixed at its pin",
        "follow" => "read-only, tracks " + S.Branch,
        _ => S.Ahead > 0 && S.Behind > 0 ? "diverged: merge the parent in first" :
             S.Ahead > 0 ? "has changes to merge up" :
             S.Behind > 0 ? "behind its parent" : "in step",
    };
}

/// A link-merge for the Changes tab: the branch it came onto and the one it pulled in.
public sealed class LinkedChangeRowVm(LinkedChange entry)
{
    public LinkedChange L { get; } = entry;
    public string Number => $"L{L.Number}";
    public string Description => L.Description.Split('\n')[0];
    public string Author => L.Author;
    public string When => Time.Relative(L.TimeNs);
    /// <summary>
    /// Raw nanoseconds for sorting, because the relative text in When does not sort.
    /// </summary>
    public long WhenOrder => L.TimeNs;
    /// <summary>
    /// A merge reads "source → target"; a plain link shows only its branch.
    /// </summary>
    public string Branch => L.MergeFrom is { } f ? $"{f} → {L.Branch}" : L.Branch;
    /// The repos' own change numbers the link made, as `repo@37`.
    public string Changes => string.Join("  ", L.Changes.Select(c => $"{c.Repo.Split('/').Last()}@{c.Number}"));
    public IBrush KindBrush => L.MergeFrom is null ? Native.Ink : Native.Signal;
}

public sealed record TraceRowVm(TraceRow R)
{
    public string Id => R.Id;
    public string Section => R.Section;
    public string Text => R.Text;
    public string Changed => R.Changed ? "changed" : "";
    /// <summary>
    /// Any status not listed here is shown as "gap".
    /// </summary>
    public string Status => R.Status switch
    {
        "covered" => "covered",
        "untested" => "no test",
        "unimplemented" => "no code",
        _ => "gap",
    };
    /// <summary>
    /// Colours go by the raw status, so "untested", "unimplemented" and any unknown status share
    /// the amber pair.
    /// </summary>
    public IBrush StatusFore => R.Status switch
    {
        "covered" => Brush.Parse("#1F6B3A"),
        "gap" => Brush.Parse("#8A1C1C"),
        _ => Brush.Parse("#7A5A10"),
    };
    public IBrush StatusBack => R.Status switch
    {
        "covered" => Brush.Parse("#DCEFE2"),
        "gap" => Brush.Parse("#F6DADA"),
        _ => Brush.Parse("#F6E7C8"),
    };
    /// <summary>
    /// A hit without a symbol falls back to file:line, and Distinct lists repeated symbols once.
    /// </summary>
    public string Code => string.Join(", ", R.Code.Select(h => h.Symbol.Length > 0 ? h.Symbol : $"{System.IO.Path.GetFileName(h.Path)}:{h.Line}").Distinct());
    public string Tests => string.Join(", ", R.Tests.Select(h => System.IO.Path.GetFileName(h.Path)).Distinct());
    public string Items => string.Join(" ", R.Items.Select(i => $"#{i}"));
    public string Changes => string.Join(" ", R.Changes.Select(c => $"@{c}"));
    /// repo/path:line per hit, so the grid's tooltip shows where each one is.
    public string Detail => string.Join("\n", R.Code.Concat(R.Tests).Select(h => $"{h.Repo}/{h.Path}:{h.Line}  {h.Text}"));
}

/// One watched place for the Artifacts dialog, with the workspace root it belongs to
/// and how many files it matches there.
public sealed class ArtifactListenerRow(string root, EvviLix.Client.ArtifactListener listener, int matched)
{
    public string Root => root;
    public EvviLix.Client.ArtifactListener Listener => listener;
    public string Name => listener.DisplayName;
    public int Matched => matched;
    /// <summary>
    /// "0 files" and "2 files", but "1 file".
    /// </summary>
    public string Count => matched == 1 ? "1 file" : $"{matched} files";
    /// Where it watches: the folder, if any, then the pattern.
    public string Where => listener.Folder.Length == 0 ? listener.Pattern : listener.Folder + "/" + listener.Pattern;
    public string Tip => $"{Name}\nWatches {Where} in the workspace and publishes to {listener.Destination}.\nDouble-click to see matching files and publish them; right-click to edit.";
}
