using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using EvviLix.UI.Controls;
using EvviLix.UI.Shell;

namespace EvviLix.UI.Views;

public partial class ShellView : UserControl, IDialogHost
{
    internal static readonly FuncDataTemplate<BoundRowVm> BoundRowTemplate = new((_, _) =>
    {
        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("21,*,50"),
            RowDefinitions = new RowDefinitions("Auto,Auto"),
            Margin = new Thickness(0, 3, 0, 3)
        };

        // Top alignment with the small offset keeps the icon level with the title when a detail
        // line adds height.
        var glyph = new Glyph
        {
            VerticalAlignment = VerticalAlignment.Top,
            Margin = new Thickness(0, 2, 0, 0)
        };
        glyph.Bind(Glyph.KindProperty, new Binding("Glyph"));
        grid.Children.Add(glyph);

        // The star column takes what the 21 and 50 columns leave, so long titles get an ellipsis
        // instead of pushing the value.
        var title = new TextBlock { TextTrimming = TextTrimming.CharacterEllipsis };
        Grid.SetColumn(title, 1);
        title.Bind(TextBlock.TextProperty, new Binding("Name"));
        grid.Children.Add(title);

        var value = new TextBlock { HorizontalAlignment = HorizontalAlignment.Right };
        value.Classes.Add("mono");
        Grid.SetColumn(value, 2);
        value.Bind(TextBlock.TextProperty, new Binding("Version"));
        grid.Children.Add(value);

        var detail = new TextBlock { FontSize = 11 };
        Grid.SetRow(detail, 1);
        Grid.SetColumn(detail, 1);
        // The detail spans the title and value columns in the second row, so it sits under both
        // but not under the icon.
        Grid.SetColumnSpan(detail, 2);
        detail.Bind(TextBlock.TextProperty, new Binding("State"));
        detail.Bind(TextBlock.ForegroundProperty, new Binding("StateBrush"));
        grid.Children.Add(detail);

        return grid;
    });

    internal static readonly FuncDataTemplate<CheckRowVm> CheckRowTemplate = new((_, _) =>
    {
        var stack = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 6
        };

        // The fixed width keeps each row's text starting at the same offset whatever mark is
        // shown.
        var mark = new TextBlock
        {
            FontWeight = FontWeight.Bold,
            Width = 12
        };
        mark.Classes.Add("mono");
        mark.Bind(TextBlock.TextProperty, new Binding("Mark"));
        mark.Bind(TextBlock.ForegroundProperty, new Binding("Brush"));
        stack.Children.Add(mark);

        var text = new TextBlock
        {
            FontSize = 11.5,
            TextWrapping = TextWrapping.Wrap
        };
        text.Bind(TextBlock.TextProperty, new Binding("Text"));
        stack.Children.Add(text);

        return stack;
    });
}
