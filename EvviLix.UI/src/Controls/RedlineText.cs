using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Media;
using EvviLix.Client;
using EvviLix.UI.Shell;

namespace EvviLix.UI.Controls;

/// <summary>
/// A compared block as a redline: kept text plain, inserted text underlined in green, deleted text
/// struck through in red.
/// </summary>
public class RedlineText : TextBlock
{
    public static readonly StyledProperty<List<Segment>?> SegmentsProperty =
        AvaloniaProperty.Register<RedlineText, List<Segment>?>(nameof(Segments));

    public List<Segment>? Segments
    {
        get => GetValue(SegmentsProperty);
        set => SetValue(SegmentsProperty, value);
    }

    protected override Type StyleKeyOverride => typeof(TextBlock);

    static RedlineText() =>
        SegmentsProperty.Changed.AddClassHandler<RedlineText>(static (t, _) => t.Render());

    void Render()
    {
        var inlines = new InlineCollection();
        foreach (var s in Segments ?? [])
            inlines.Add(s.Kind switch
            {
                '+' or 'i' or 'a' => new Run(s.Text) { Foreground = Native.Ok, TextDecorations = Avalonia.Media.TextDecorations.Underline },
                '-' or 'd' or 'r' => new Run(s.Text) { Foreground = Native.Error, TextDecorations = Avalonia.Media.TextDecorations.Strikethrough },
                _ => new Run(s.Text),
            });
        Inlines = inlines;
    }
}
