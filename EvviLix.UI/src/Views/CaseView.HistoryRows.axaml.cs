/*
 * Builds in code the row templates for two lists in the case view: version history entries and
 * comment thread entries. Each factory ignores its arguments and builds a new control tree for
 * each row. The text comes from bindings to the item's properties, so one template serves every
 * row.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using EvviLix.UI.Shell;

namespace EvviLix.UI.Views;

public partial class CaseView : UserControl
{
    // One row of the version history: time on the right, title, then the wrapped summary.
    internal static readonly FuncDataTemplate<TicketVersion> VersionRowTemplate = new((_, _) =>
    {
        var root = new StackPanel
        {
            Spacing = 1,
            Margin = new Thickness(0, 1, 0, 1),
        };

        var header = new DockPanel();

        var when = new TextBlock
        {
            FontSize = 10.5,
            VerticalAlignment = VerticalAlignment.Center,
        };
        when.Classes.Add("dim");
        // String binding paths are resolved at runtime against the row's data context, so renaming
        // a property breaks this text without a compile error.
        when.Bind(TextBlock.TextProperty, new Binding("When"));
        // The time is added before the title because a DockPanel lets its last child fill the
        // remaining space. Adding the title first would leave the time with no room on the right.
        DockPanel.SetDock(when, Dock.Right);
        header.Children.Add(when);

        var title = new TextBlock();
        title.Classes.Add("strong");
        title.Bind(TextBlock.TextProperty, new Binding("Header"));
        header.Children.Add(title);

        root.Children.Add(header);

        var summary = new TextBlock
        {
            TextWrapping = TextWrapping.Wrap,
            FontSize = 11.5,
        };
        summary.Bind(TextBlock.TextProperty, new Binding("Summary"));
        root.Children.Add(summary);

        return root;
    });

    // One comment in the thread: a bottom divider line, time on the right, author, then the wrapped text.
    internal static readonly FuncDataTemplate<CommentRowVm> CommentRowTemplate = new((_, _) =>
    {
        var border = new Border
        {
            BorderThickness = new Thickness(0, 0, 0, 1),
            Padding = new Thickness(0, 4, 0, 4),
        };
        // The brush follows the "Line" resource, so the divider updates when that resource
        // changes.
        border.Bind(Border.BorderBrushProperty, border.GetResourceObservable("Line"));

        var body = new StackPanel { Spacing = 1 };
        border.Child = body;

        var header = new DockPanel();

        var when = new TextBlock { FontSize = 11 };
        when.Classes.Add("dim");
        when.Bind(TextBlock.TextProperty, new Binding("When"));
        // This uses the same docking order as the version row, so the author takes the space left
        // of the time.
        DockPanel.SetDock(when, Dock.Right);
        header.Children.Add(when);

        var author = new TextBlock();
        author.Classes.Add("strong");
        author.Bind(TextBlock.TextProperty, new Binding("User"));
        header.Children.Add(author);

        body.Children.Add(header);

        var text = new TextBlock { TextWrapping = TextWrapping.Wrap };
        text.Bind(TextBlock.TextProperty, new Binding("Text"));
        body.Children.Add(text);

        return border;
    });
}
