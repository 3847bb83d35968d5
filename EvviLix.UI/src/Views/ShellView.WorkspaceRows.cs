using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Themes.Fluent;
using Avalonia.Threading;
using EvviLix.UI.Shell;

namespace EvviLix.UI.Views;

public partial class ShellView : UserControl, IDialogHost
{
    // The switcher's rows sit inside the server group's DataTemplate, so the list takes its row template when attached.
    private void WorkspaceRowsAttached(object? sender, VisualTreeAttachmentEventArgs e)
    {
        if (sender is ItemsControl list) list.ItemTemplate = new Avalonia.Controls.Templates.FuncDataTemplate<WorkspaceRowVm>((_, _) => BuildWorkspaceRow());
    }

    // Row layout for one entry of the workspace list.
    private Control BuildWorkspaceRow()
    {
        var row = new Button
        {
            HorizontalAlignment = HorizontalAlignment.Stretch,
            HorizontalContentAlignment = HorizontalAlignment.Stretch,
            Padding = new Thickness(10, 6, 10, 6),
        };
        row.Classes.Add("wsrow");
        // The row's own DataContext is its WorkspaceRowVm, so the command is taken from the
        // DataContext of the nearest enclosing UserControl. Placing the list inside another
        // UserControl would make this resolve against that control instead.
        row[!Button.CommandProperty] = new Binding("DataContext.PickWorkspaceCommand")
        {
            RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor)
            {
                AncestorType = typeof(UserControl),
            },
        };
        // An empty binding passes the row's whole DataContext, so the command receives the clicked
        // WorkspaceRowVm.
        row[!Button.CommandParameterProperty] = new Binding();

        // The fixed 16-wide column holds the status mark, the star column takes the details, and
        // the Auto column fits the state text.
        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("16,*,Auto"),
        };
        row.Content = grid;

        // The brush is looked up once here rather than bound, so a later resource change does not
        // restyle existing rows.
        var glyph = new TextBlock
        {
            Foreground = this.FindResource("Signal") as IBrush,
            VerticalAlignment = VerticalAlignment.Center,
        };
        glyph[!TextBlock.TextProperty] = new Binding(nameof(WorkspaceRowVm.Marker));
        grid.Children.Add(glyph);

        var details = new StackPanel { Spacing = 1 };
        Grid.SetColumn(details, 1);
        grid.Children.Add(details);

        var header = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 8,
        };
        details.Children.Add(header);

        var name = new TextBlock { FontWeight = FontWeight.SemiBold };
        name[!TextBlock.TextProperty] = new Binding(nameof(WorkspaceRowVm.Name));
        header.Children.Add(name);

        // Bottom alignment keeps the smaller text level with the bottom of the semi-bold name.
        var kind = new TextBlock
        {
            FontSize = 11,
            VerticalAlignment = VerticalAlignment.Bottom,
        };
        kind.Classes.Add("dim");
        kind[!TextBlock.TextProperty] = new Binding(nameof(WorkspaceRowVm.Kind));
        header.Children.Add(kind);

        var badge = new TextBlock
        {
            FontSize = 11,
            Foreground = this.FindResource("Accent") as IBrush,
            VerticalAlignment = VerticalAlignment.Bottom,
        };
        badge[!TextBlock.TextProperty] = new Binding(nameof(WorkspaceRowVm.BranchText));
        header.Children.Add(badge);

        var path = new TextBlock { FontSize = 10.5 };
        path.Classes.Add("dim");
        path.Classes.Add("mono");
        path[!TextBlock.TextProperty] = new Binding(nameof(WorkspaceRowVm.Root));
        details.Children.Add(path);

        var description = new TextBlock
        {
            FontSize = 11,
            TextWrapping = TextWrapping.Wrap,
        };
        description[!TextBlock.TextProperty] = new Binding(nameof(WorkspaceRowVm.Repos));
        details.Children.Add(description);

        var warning = new TextBlock
        {
            FontSize = 11,
            Foreground = this.FindResource("Signal") as IBrush,
        };
        warning[!TextBlock.TextProperty] = new Binding(nameof(WorkspaceRowVm.Warning));
        // When HasWarning is false, the hidden warning takes no space in the stack.
        warning[!Visual.IsVisibleProperty] = new Binding(nameof(WorkspaceRowVm.HasWarning));
        details.Children.Add(warning);

        var state = new TextBlock
        {
            FontSize = 11,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(10, 0, 0, 0),
        };
        Grid.SetColumn(state, 2);
        state[!TextBlock.TextProperty] = new Binding(nameof(WorkspaceRowVm.Counts));
        state[!TextBlock.ForegroundProperty] = new Binding(nameof(WorkspaceRowVm.CountsBrush));
        grid.Children.Add(state);

        return row;
    }
}
