using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using EvviLix.UI.Controls;
using EvviLix.UI.Shell;

namespace EvviLix.UI.Views;

/// <summary>
/// Bulk-import dialog: lists the Git repos found under the chosen folder,
/// one row per repo with a checkbox. <see cref="SelectedGitRepos"/>
/// returns the checked ones.
/// </summary>
public partial class ImportGitDialog : UserControl
{
    public ImportGitVm? VM => DataContext as ImportGitVm;

    /// <summary>The checked repositories.</summary>
    public GitRepoRowVm[] SelectedGitRepos => VM?.Repos.Where(r => r.Picked).ToArray() ?? [];

    /// <summary>Row template: checkbox, repo name, path and a trailing dim label.</summary>
    public static readonly FuncDataTemplate<GitRepoRowVm> RepoRowTemplate = new((_, _) => BuildRepoRow());

    /// <summary>
    /// Builds a fresh control tree per row. The bindings name no source, so they resolve against
    /// the row's DataContext, which the template sets to the GitRepoRowVm.
    /// </summary>
    private static Control BuildRepoRow()
    {
        var name = new TextBlock();
        name.Classes.Add("strong");
        name.Bind(TextBlock.TextProperty, new Binding("Name"));

        var path = new TextBlock
        {
            FontSize = 11.5,
            TextTrimming = TextTrimming.CharacterEllipsis,
            VerticalAlignment = VerticalAlignment.Center,
        };
        Grid.SetColumn(path, 1);
        path.Classes.Add("dim");
        path.Classes.Add("mono");
        path.Bind(TextBlock.TextProperty, new Binding("Path"));

        var role = new TextBlock
        {
            FontSize = 11.5,
            VerticalAlignment = VerticalAlignment.Center,
        };
        Grid.SetColumn(role, 2);
        role.Classes.Add("dim");
        role.Bind(TextBlock.TextProperty, new Binding("Facts"));

        // The name column is fixed at 220 so paths line up across rows. The path takes the
        // remaining width and ellipsis-trims, and the role column fits its text.
        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("220,*,Auto"),
            ColumnSpacing = 10,
        };
        grid.Children.Add(new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 6,
            Children = { new Glyph { Kind = "repo" }, name },
        });
        grid.Children.Add(path);
        grid.Children.Add(role);

        // The whole grid is the checkbox content, so clicking anywhere on the row toggles
        // Picked.
        var check = new CheckBox { Content = grid };
        check.Bind(CheckBox.IsCheckedProperty, new Binding("Picked"));

        var row = new Border
        {
            BorderThickness = new Thickness(0, 0, 0, 1),
            Padding = new Thickness(4, 3),
            Child = check,
        };
        // Follows the "Line" resource through the row's place in the tree, so the brush resolves
        // once attached and tracks theme changes.
        row.Bind(Border.BorderBrushProperty, row.GetResourceObservable("Line"));
        return row;
    }
}
