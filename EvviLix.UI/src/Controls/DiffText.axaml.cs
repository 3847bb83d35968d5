/*
 * A user control for a colour-coded version diff, plus a templated cell that shows one diff line.
 * The cell turns its bound line into a ready-made number prefix string, so the cell's template can
 * read that string directly.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using EvviLix.UI.ViewModels;

namespace EvviLix.UI.Controls;

/// <summary>
/// Colour-coded version diff.
/// </summary>
public partial class DiffText : UserControl
{
    public DiffText() => InitializeComponent();
}

/// <summary>A diff line: line numbers, sign and text, drawn with the line's brushes.</summary>
public sealed class DiffCell : TemplatedControl
{
    public static readonly StyledProperty<DiffLineVm?> LineProperty =
        AvaloniaProperty.Register<DiffCell, DiffLineVm?>(nameof(Line));

    /// <summary>
    /// Defaults to an empty string, so the template has text to show before any line is assigned.
    /// </summary>
    public static readonly StyledProperty<string> NumbersProperty =
        AvaloniaProperty.Register<DiffCell, string>(nameof(Numbers), "");

    public DiffLineVm? Line
    {
        get => GetValue(LineProperty);
        set => SetValue(LineProperty, value);
    }

    public string Numbers
    {
        get => GetValue(NumbersProperty);
        set => SetValue(NumbersProperty, value);
    }

    static DiffCell()
    {
        // Numbers is recomputed on every Line change, and a value set on Numbers directly lasts
        // only until the next change. For example, OldNo 3 and NewNo 5 give "3 5 ", and a null
        // line gives "".
        LineProperty.Changed.AddClassHandler<DiffCell>(static (c, _) =>
        {
            c.Numbers = c.Line is null ? "" : c.Line.OldNo + " " + c.Line.NewNo + " ";
        });
    }
}
