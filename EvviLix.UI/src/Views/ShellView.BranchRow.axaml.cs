using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using EvviLix.UI.Controls;
using EvviLix.UI.Shell;

namespace EvviLix.UI.Views;

public partial class ShellView : UserControl, IDialogHost
{
    /// <summary>
    /// Row for one workspace branch: a status button and the branch name on the left,
    /// a counter and a short identifier docked to the right.
    /// </summary>
    private static Control BuildBranchRow()
    {
        var row = new DockPanel { Margin = new Thickness(58, 1, 8, 1) };
        row.Bind(ToolTip.TipProperty, new Binding("ToolTip"));

        // Children dock in the order they are added, so the identifier goes in first and sits at
        // the far right, with the counter just to its left.
        var shortId = new TextBlock();
        DockPanel.SetDock(shortId, Dock.Right);
        shortId.Classes.Add("dim");
        shortId.Classes.Add("mono");
        shortId.FontSize = 10;
        shortId.Bind(TextBlock.TextProperty, new Binding("ShortId"));
        shortId.VerticalAlignment = VerticalAlignment.Center;
        shortId.Margin = new Thickness(6, 0, 0, 0);
        row.Children.Add(shortId);

        var counter = new TextBlock();
        DockPanel.SetDock(counter, Dock.Right);
        counter.FontSize = 10;
        counter.Bind(TextBlock.TextProperty, new Binding("CountText"));
        counter.Bind(TextBlock.ForegroundProperty, new Binding("CountBrush"));
        counter.Bind(TextBlock.FontWeightProperty, new Binding("CountWeight"));
        counter.VerticalAlignment = VerticalAlignment.Center;
        counter.Margin = new Thickness(6, 0, 0, 0);
        row.Children.Add(counter);

        // Added last, so the DockPanel lets it fill the width left over after the right-docked
        // text.
        var main = new DockPanel();
        row.Children.Add(main);

        var statusButton = new Button();
        DockPanel.SetDock(statusButton, Dock.Left);
        statusButton.Classes.Add("light");
        statusButton.Bind(ToolTip.TipProperty, new Binding("ToolTip"));
        statusButton.Margin = new Thickness(0, 0, 5, 0);
        // The row's DataContext is the branch item, so the command is looked up on the nearest
        // enclosing UserControl's DataContext.
        statusButton.Bind(Button.CommandProperty, new Binding("DataContext.SelectBranchCommand")
        {
            RelativeSource = new RelativeSource
            {
                Mode = RelativeSourceMode.FindAncestor,
                AncestorType = typeof(UserControl)
            }
        });
        // The command receives Name, not the DisplayName shown beside it.
        statusButton.Bind(Button.CommandParameterProperty, new Binding("Name"));

        var icon = new StatusIcon();
        icon.Bind(StatusIcon.StatusProperty, new Binding("Status"));
        statusButton.Content = icon;
        main.Children.Add(statusButton);

        var name = new TextBlock();
        name.Bind(TextBlock.TextProperty, new Binding("DisplayName"));
        name.FontSize = 11.5;
        // The name is the last child and fills the rest of the row, so long names are cut with an
        // ellipsis.
        name.TextTrimming = TextTrimming.CharacterEllipsis;
        name.VerticalAlignment = VerticalAlignment.Center;
        main.Children.Add(name);

        return row;
    }
}
