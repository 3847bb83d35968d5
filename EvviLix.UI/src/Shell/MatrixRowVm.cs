/*
 * Turns a matrix row into display text, mapping each cell string to a label with a foreground and
 * background colour pair.
 */
using Avalonia.Media;
using EvviLix.Client;

namespace EvviLix.UI.Shell;

/// <summary>One matrix cell, coloured by what it says.</summary>
public sealed record MatrixCellVm(string Text, IBrush Fore, IBrush Back)
{
    /// <summary>
    /// Unknown cell values, null included, fall to a dash on a transparent background; "not-needed"
    /// is shown with a space.
    /// </summary>
    public static MatrixCellVm Of(string cell) => cell switch
    {
        "contains" => new("contains", Brush.Parse("#1F6B3A"), Brush.Parse("#DCEFE2")),
        "partial"  => new("partial",  Brush.Parse("#7A5A10"), Brush.Parse("#F6E7C8")),
        "missing"  => new("missing",  Brush.Parse("#8A1C1C"), Brush.Parse("#F6DADA")),
        "not-needed" => new("not needed", Native.Dim, Brush.Parse("#EEEEEE")),
        _            => new("—", Native.Dim, Brushes.Transparent),
    };
}

/// <summary>A Kind matrix row.</summary>
public sealed record MatrixRowVm(MatrixRow R)
{
    public string Item  => $"#{R.Item}";
    public string Title => R.Title;
    public string Kind  => R.Kind;
    public string State => R.State;
    public IBrush StateBrush => Native.ItemState(R.State);
    /// <summary>
    /// Built once when the record is created, keeping the row's cell order.
    /// </summary>
    public List<MatrixCellVm> Cells { get; } = R.Cells.Select(MatrixCellVm.Of).ToList();
}
