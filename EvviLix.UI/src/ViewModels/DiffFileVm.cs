/*
 * Presents one file of a diff as a list row: name, folder, action letter, colour, line counts and
 * tooltip. When IsAll is set, the row instead stands for the combined all-files view. D must still
 * be set for that row, since TagBrush reads its action.
 */
using Avalonia.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using EvviLix.Client;
using EvviLix.UI.Controls;

namespace EvviLix.UI.ViewModels;

public sealed class DiffFileVm
{
    public required FileDiff D { get; init; }
    public bool IsAll { get; init; }
    public int Count { get; init; }
    /// <summary>
    /// The name is the text after the last slash. For "a/b.cs" this gives "b.cs"; a path with no
    /// slash gives -1 + 1 = 0, so the whole path.
    /// </summary>
    public string Name =>
        IsAll ? $"All files ({Count})" : D.Path[(D.Path.LastIndexOf('/') + 1)..];
    /// <summary>
    /// A slash at index 0 counts as no folder, so "/x" yields an empty folder.
    /// </summary>
    public string Folder =>
        IsAll ? "one after the other" : (D.Path.LastIndexOf('/') > 0 ? D.Path[..D.Path.LastIndexOf('/')] : "");
    public bool HasFolder => Folder.Length > 0;
    /// <summary>
    /// Unknown actions show their first letter in upper case, and an empty action shows "?".
    /// </summary>
    public string Tag => IsAll ? "" : D.Action switch { "add" => "A", "delete" => "D", "edit" => "M", "branch" => "B", "integrate" => "I", "move" => "R", _ => D.Action.Length > 0 ? D.Action[..1].ToUpperInvariant() : "?" };
    public IBrush TagBrush => FileDiffVm.ActionColor(D.Action);
    /// <summary>
    /// Binary files show no added count, and their minus column reads "binary" instead.
    /// </summary>
    public string Plus => IsAll || D.Binary ? "" : $"+{D.Added}";
    public string Minus => IsAll ? "" : (D.Binary ? "binary" : $"−{D.Removed}");
    public string Summary => IsAll ? "" : (D.Summary?.Trim() ?? "");
    public bool HasSummary => Summary.Length > 0;
    public string Tip => IsAll
            ? "Show every file in one scrolling list"
            : D.Action + "  " + D.Path + (HasSummary ? "\n\n" + Summary : "");
}
