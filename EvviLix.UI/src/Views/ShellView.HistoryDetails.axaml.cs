using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Media;
using EvviLix.UI.Shell;
using EvviLix.UI.ViewModels;

namespace EvviLix.UI.Views;

public partial class ShellView : UserControl, IDialogHost
{
    /// <summary>
    /// Each item gets its own control tree with string bindings to the item, so these names must
    /// match FileLogRowVm members, unchecked at compile time.
    /// </summary>
    internal static readonly IDataTemplate FileLogRowTemplate =
        new FuncDataTemplate<FileLogRowVm>((_, _) => BuildFileLogRow());

    internal static readonly IDataTemplate KeyValueTemplate =
        new FuncDataTemplate<KeyValue>((_, _) => BuildKeyValueRow());

    private static Control BuildFileLogRow()
    {
        // Row 0 holds path and time, then detail, summary and meta. The star column gives the path
        // the leftover width and keeps the time right-aligned.
        var grid = new Grid
        {
            RowDefinitions = new RowDefinitions("Auto,Auto,Auto,Auto"),
            ColumnDefinitions = new ColumnDefinitions("*,Auto"),
            Margin = new Thickness(3),
        };

        var path = new TextBlock();
        path.Classes.Add("strong");
        path.Classes.Add("mono");
        path.Bind(TextBlock.TextProperty, new Binding("Change"));
        grid.Children.Add(path);

        var time = new TextBlock();
        Grid.SetColumn(time, 1);
        time.Classes.Add("dim");
        time.Bind(TextBlock.TextProperty, new Binding("When"));
        grid.Children.Add(time);

        var detail = new TextBlock { TextWrapping = TextWrapping.Wrap };
        Grid.SetRow(detail, 1);
        Grid.SetColumnSpan(detail, 2);
        detail.Bind(TextBlock.TextProperty, new Binding("Description"));
        grid.Children.Add(detail);

        var summary = new TextBlock
        {
            FontStyle = FontStyle.Italic,
            TextWrapping = TextWrapping.Wrap,
        };
        Grid.SetRow(summary, 2);
        Grid.SetColumnSpan(summary, 2);
        summary.Bind(TextBlock.TextProperty, new Binding("Summary"));
        // A hidden summary takes no space, so its Auto row collapses to zero height.
        summary.Bind(Visual.IsVisibleProperty, new Binding("HasSummary"));
        ToolTip.SetTip(summary, "What changed in this file, summarized by a coding agent");
        grid.Children.Add(summary);

        var meta = new TextBlock
        {
            FontSize = 11,
            TextWrapping = TextWrapping.Wrap,
        };
        Grid.SetRow(meta, 3);
        Grid.SetColumnSpan(meta, 2);
        meta.Classes.Add("dim");

        var source = new Run();
        source.Bind(Run.TextProperty, new Binding("Action"));
        meta.Inlines!.Add(source);
        meta.Inlines.Add(" · ");

        var agent = new Run();
        agent.Bind(Run.TextProperty, new Binding("By"));
        meta.Inlines.Add(agent);
        meta.Inlines.Add(" · ");

        var session = new Run();
        session.Bind(Run.TextProperty, new Binding("Branch"));
        meta.Inlines.Add(session);

        grid.Children.Add(meta);

        return grid;
    }

    private static Control BuildKeyValueRow()
    {
        // DockPanel fills with its last child by default, so the value takes the width left after
        // the key and wraps there.
        var panel = new DockPanel { Margin = new Thickness(0, 1, 0, 1) };

        var key = new TextBlock();
        key.Classes.Add("k");
        key.Bind(TextBlock.TextProperty, new Binding("Key"));
        panel.Children.Add(key);

        var value = new TextBlock { TextWrapping = TextWrapping.Wrap };
        value.Bind(TextBlock.TextProperty, new Binding("Value"));
        value.Bind(TextBlock.ForegroundProperty, new Binding("Foreground"));
        panel.Children.Add(value);

        return panel;
    }
}
