using System.Text.RegularExpressions;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using EvviLix.Client;
using EvviLix.UI.Controls;
using EvviLix.UI.Shell;

namespace EvviLix.UI.Views;

public partial class ShellView : UserControl, IDialogHost
{
    private Grid? _layout;

    private static readonly Regex InlineTokenRegex = new(
        @"\""[^""\r\n]+\""|""""""[\s\S]*?""""""|//[^\r\n]*|/\*[\s\S]*?\*/|\b\d+\.?\d*\b",
        RegexOptions.Compiled);

    internal string? LastSnippetPath;

    // Item template for a workspace branch row: status button, label and branch name.
    private static readonly FuncDataTemplate<WsBranchVm> BranchRowTemplate =
        new((_, _) => BuildBranchRow());

    /// <summary>
    /// A plain StackPanel does not virtualize, so a control tree is created for every branch row.
    /// </summary>
    private static readonly FuncTemplate<Panel?> BranchItemsPanel = new(() => new StackPanel());

    // Item template for a folder mapping row: state, folder name and local path.
    private static readonly FuncDataTemplate<MappingRowVm> MappingRowTemplate =
        new((_, _) => BuildMappingRow());

    private static readonly FuncTemplate<Panel?> MappingItemsPanel = new(() => new StackPanel());

    // The thread and mapping lists sit inside the workspace entry's DataTemplate, so each takes
    // its row template and panel when it is attached.
    private void BranchListAttached(object? sender, VisualTreeAttachmentEventArgs e)
    {
        if (sender is ItemsControl list) { list.ItemTemplate = BranchRowTemplate; list.ItemsPanel = BranchItemsPanel; }
    }

    private void MappingListAttached(object? sender, VisualTreeAttachmentEventArgs e)
    {
        if (sender is ItemsControl list) { list.ItemTemplate = MappingRowTemplate; list.ItemsPanel = MappingItemsPanel; }
    }

    private static Control BuildBranchRow()
    {
        var row = new DockPanel { Margin = new Thickness(76, 1, 8, 1) };
        row.Bind(ToolTip.TipProperty, new Binding("LightTip"));

        var branch = new TextBlock { FontSize = 10 };
        // A DockPanel gives its last child the remaining space. Adding the right-docked branch
        // name before the content keeps it pinned right while the content fills the rest.
        DockPanel.SetDock(branch, Dock.Right);
        branch.Classes.Add("dim");
        branch.Classes.Add("mono");
        branch.Bind(TextBlock.TextProperty, new Binding("StatusText"));
        branch.VerticalAlignment = VerticalAlignment.Center;
        branch.Margin = new Thickness(6, 0, 0, 0);
        row.Children.Add(branch);

        var content = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 5 };

        var openButton = new Button();
        openButton.Classes.Add("light");
        openButton.Bind(ToolTip.TipProperty, new Binding("LightTip"));
        // Rows get a WsBranchVm as their DataContext, so the command is looked up on the
        // DataContext of the nearest UserControl ancestor. The row's own Name is passed as the
        // parameter.
        openButton.Bind(Button.CommandProperty, new Binding("DataContext.OpenThreadChatsCommand")
        {
            RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(UserControl) }
        });
        openButton.Bind(Button.CommandParameterProperty, new Binding("Name"));

        var statusIcon = new StatusIcon();
        statusIcon.Bind(StatusIcon.StatusProperty, new Binding("Status"));
        openButton.Content = statusIcon;
        content.Children.Add(openButton);

        var label = new TextBlock();
        label.Classes.Add("dim");
        label.Bind(TextBlock.TextProperty, new Binding("Label"));
        label.FontSize = 11.5;
        label.TextTrimming = TextTrimming.CharacterEllipsis;
        label.VerticalAlignment = VerticalAlignment.Center;
        content.Children.Add(label);

        row.Children.Add(content);
        return row;
    }

    private static Control BuildMappingRow()
    {
        var root = new StackPanel { Margin = new Thickness(20, 0, 8, 0) };

        var header = new DockPanel();

        var state = new TextBlock();
        // Same order as the branch row: the right-docked state is added before the title, so the
        // title takes the remaining width.
        DockPanel.SetDock(state, Dock.Right);
        state.FontSize = 10;
        state.Bind(TextBlock.TextProperty, new Binding("Mode"));
        state.Bind(TextBlock.ForegroundProperty, new Binding("ModeBrush"));
        state.Margin = new Thickness(6, 0, 0, 0);
        state.VerticalAlignment = VerticalAlignment.Center;
        header.Children.Add(state);

        var title = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 5 };
        title.Children.Add(new Glyph { Kind = "folder" });

        var name = new TextBlock();
        name.Bind(TextBlock.TextProperty, new Binding("Folder"));
        name.FontSize = 11.5;
        name.TextTrimming = TextTrimming.CharacterEllipsis;
        name.VerticalAlignment = VerticalAlignment.Center;
        title.Children.Add(name);

        header.Children.Add(title);
        root.Children.Add(header);

        var path = new TextBlock();
        path.Classes.Add("dim");
        path.Classes.Add("mono");
        path.FontSize = 10;
        path.Bind(TextBlock.TextProperty, new Binding("RepoBranch"));
        path.Margin = new Thickness(21, 0, 0, 0);
        path.TextTrimming = TextTrimming.CharacterEllipsis;
        root.Children.Add(path);

        return root;
    }
}
