using System;
using System.Collections.Generic;
using Avalonia.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using EvviLix.Client;
using EvviLix.UI.Controls;

namespace EvviLix.UI.Shell;

/// <summary>
/// A list entry backed by a live <c>TreeEntry</c> from the client, together with
/// the document record for it when there is one.
/// </summary>
public sealed partial class FileRowVm : ObservableObject
{
    public required TreeEntry Entry { get; init; }

    public string Name => Entry.Name;
    public string Path => Entry.Path;
    public bool IsDir => Entry.IsDir;
    public string GlyphKind => IsDir ? "folder" : Glyph.ForFile(Entry.Name);

    /// <summary>
    /// True when the glyph means "a document" — word, excel, powerpoint, pdf, text.
    /// Code, images, video are excluded.
    /// </summary>
    public bool IsDocument => !IsDir && GlyphKind is "word" or "excel" or "powerpoint" or "pdf" or "text";

    /// <summary>
    /// Binary units with at most one decimal: 512 gives "512 B", 1536 gives "1.5 KB", 1048576 gives
    /// "1 MB". Anything larger stays in MB, so 2 GiB reads "2048 MB".
    /// </summary>
    public string Size => IsDir ? "" : Entry.Size < 1024 ? $"{Entry.Size} B" : Entry.Size < 1024 * 1024 ? $"{Entry.Size / 1024.0:0.#} KB" : $"{Entry.Size / 1048576.0:0.#} MB";
    /// <summary>
    /// Sort on raw bytes, because the display text would order "10 KB" before "9 KB". Folders have
    /// no size and sort as null.
    /// </summary>
    public ulong? SizeOrder => IsDir ? null : Entry.Size;
    public string Head => Entry.Change != 0 ? $"@{Entry.Change}" : "";
    /// <summary>
    /// Code and text glyphs count as text; every other file is binary.
    /// </summary>
    public string Type => IsDir ? "folder" : GlyphKind is "code" or "text" ? "text" : "binary";

    /// <summary>
    /// The modified time a person sorts on; null until a file has one.
    /// </summary>
    public long? ModifiedOrder { get; set; }

    public DocEntry? Doc { get; init; }
    public string DocId => Doc?.DocId ?? "";
    public string LockedBy => Doc?.Lock?.User ?? "";

    /// <summary>
    /// Folders, an empty marking and "UNMARKED" all show blank. The brush still gets the raw
    /// marking.
    /// </summary>
    public string Marking => IsDir ? "" : (Doc?.Marking is { Length: > 0 } m && m != "UNMARKED" ? m : "");
    public IBrush MarkingBrush => Native.Marking(Doc?.Marking ?? "");

    /// <summary>The document's day-to-day props (author, modified, version, status).</summary>
    public Dictionary<string, string> Props => Doc?.Props ?? new();

    // The document's properties, filled in after the listing. They stay blank
    // until they are known; a cell must never show a value it made up.
    [ObservableProperty] private string author = "";
    [ObservableProperty] private string modified = "";
    [ObservableProperty] private string lastChange = "";
    // The CURRENT version of the document.
    [ObservableProperty] private string version = "";
    [ObservableProperty] private string status = "";
    [ObservableProperty] private IBrush statusBrush = Native.Ink;
    [ObservableProperty] private string have = "";
    [ObservableProperty] private IBrush haveBrush = Native.Ink;
    [ObservableProperty] private string pending = "";
    [ObservableProperty] private IBrush pendingBrush = Native.Signal;
}

public sealed record DeletedRowVm(DeletedDoc D)
{
    public string Name => System.IO.Path.GetFileName(D.Path);
    public string Path => D.Path;
    public string GlyphKind => Glyph.ForFile(D.Path);
    public string DocId => D.DocId ?? "";
    public string By => D.DeletedBy;
    public string When => Time.Utc(D.DeletedNs);
    public string Change => $"@{D.DeletedChange}";
}

public sealed record VersionRowVm(DocVersion V)
{
    public string Version => V.Version;
    public string Change => $"@{V.Change}";
    public string By => V.Author;
    public string Date => Time.Utc(V.TimeNs);
    public string Comment => V.Comment;
    public bool Published => V.Published;
    public FontWeight Weight => V.Published ? FontWeight.SemiBold : FontWeight.Normal;
}

/// <summary>
/// One row of the ledger. Wraps the wire <c>ChangeRec</c> with the display
/// forms — the "@" number, when, a one-line subject.
/// </summary>
public sealed class LedgerRowVm(ChangeRec entry)
{
    public ChangeRec C { get; } = entry;

    public string Number => $"@{C.Number}";
    public string GlyphKind => C.IsMerge ? "merge" : "code";

    // The merge reads as a merge in the list itself.
    public string Description => C.Title + (C.IsMerge ? "   (merge from " + string.Join(", ", C.MergedFrom) + ")" : "");
    public string Branch => C.Branch;
    public string By => C.Author;
    public string When => Time.Relative(C.TimeNs);
    /// <summary>
    /// Sort on the raw nanoseconds, since relative text such as "2 days ago" doesn't order.
    /// </summary>
    public long WhenOrder => C.TimeNs;
    public string Files => C.FileCount.ToString();
}

/// <summary>
/// One row of a FILE's own history: which change did what, by whom, when, why.
/// </summary>
public sealed class FileLogRowVm(FileLogEntry entry)
{
    public FileLogEntry E { get; } = entry;

    public string Change => $"@{E.Rev.Change}";
    public string Action => E.Rev.Action;
    public string Branch => E.Branch;
    public string By => E.Author;
    public string When => Time.Utc(E.TimeNs);
    // The title line is the first line of the description; the whole body is
    // the Summary.
    public string Description => E.Description.Split('\n')[0];
    public string Summary => E.Summary ?? "";
    /// <summary>
    /// A summary of only whitespace counts as none.
    /// </summary>
    public bool HasSummary => !string.IsNullOrWhiteSpace(E.Summary);
}

/// <summary>
/// One working-copy edit: a path and its state.
/// </summary>
public sealed record PendingRowVm(string Path, string State)
{
    public string GlyphKind => Glyph.ForFile(Path);
    /// <summary>
    /// Both spellings of an add show as OK. Any state not listed here gets the signal brush.
    /// </summary>
    public IBrush StateBrush => State switch
    {
        "conflict" => Native.Error,
        "added" or "add" => Native.Ok,
        "untracked" => Native.Dim,
        _ => Native.Signal,
    };
    /// <summary>
    /// States not listed here, including "add", are shown unchanged.
    /// </summary>
    public string StateText => State switch
    {
        "modified" => "edit",
        "added" => "add",
        "deleted" => "delete",
        "untracked" => "not added",
        _ => State,
    };
}

public sealed record KeyValue(string Key, string Value, IBrush? Brush = null)
{
    /// <summary>
    /// With no brush given, the value uses the default ink.
    /// </summary>
    public IBrush Foreground => Brush ?? Native.Ink;
}
