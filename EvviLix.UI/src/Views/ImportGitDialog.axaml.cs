/*
 * Builds the whole Git import dialog in code, with no markup: a header and a footer docked around
 * three step panes stacked in one Panel. Each pane's visibility is bound to its own flag (IsStep1,
 * IsStep2, IsStep3), so the DataContext decides which step shows, with no code switching them.
 * Every text, enabled state and command is a binding by property path against that DataContext.
 * The header and footer are added to the root DockPanel before the steps Panel, so the steps fill
 * the space left between them. Theme brushes and the monospace font come from application
 * resources through Resource.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.Styling;
using EvviLix.UI.Shell;

namespace EvviLix.UI.Views;

public partial class ImportGitDialog : UserControl
{
    /// <summary>Builds the three-step import layout: source, destination and progress.</summary>
    private void InitializeComponent()
    {
        SetValue(BackgroundProperty, Resource("WinBg"));
        Styles.Add(new Style(x => x.OfType<Button>().Class("btn"))
        {
            Setters =
            {
                new Setter(ContentControl.HorizontalContentAlignmentProperty, HorizontalAlignment.Center),
                new Setter(ContentControl.VerticalContentAlignmentProperty, VerticalAlignment.Center),
            }
        });

        var root = new DockPanel();
        Content = root;
        root.Children.Add(BuildHeader());
        root.Children.Add(BuildFooter());

        var steps = new Panel { Margin = new Thickness(8) };
        steps.Children.Add(BuildSourceStep());
        steps.Children.Add(BuildDestinationStep());
        steps.Children.Add(BuildImportStep());
        root.Children.Add(steps);
    }

    /// <summary>
    /// Searches the running application's resources for the key and returns null when
    /// Application.Current is null. Callers hand the result straight to SetValue without checking
    /// it.
    /// </summary>
    static object? Resource(string key) => Application.Current?.FindResource(key);

    /// <summary>
    /// The 8-unit right margin separates the label from the field after it, and centring lines it
    /// up with single-line inputs in the same grid row or DockPanel.
    /// </summary>
    static TextBlock FieldLabel(string text) => new()
    {
        Text = text,
        VerticalAlignment = VerticalAlignment.Center,
        Margin = new Thickness(0, 0, 8, 0),
    };

    /// <summary>
    /// Every pane header uses this helper, so all three steps and the log pane get the same
    /// "ph"-classed title strip.
    /// </summary>
    static Control PaneHeader(string text)
    {
        var header = new Border
        {
            Classes = { "ph" },
            Child = new TextBlock { Text = text, VerticalAlignment = VerticalAlignment.Center },
        };
        // Each pane's DockPanel lists this header first, so docking it to the top gives it the top
        // edge and everything added later stacks beneath it.
        DockPanel.SetDock(header, Dock.Top);
        return header;
    }

    /// <summary>
    /// activePath is a binding path, not a flag. For example, StepMarker("2  DESTINATION",
    /// "IsStep2") shows the 2-unit underline only while IsStep2 is true on the DataContext, so the
    /// header tracks the current step by itself.
    /// </summary>
    static Control StepMarker(string label, string activePath)
    {
        var text = new TextBlock { Classes = { "mono" }, FontSize = 11.5, Text = label, LetterSpacing = 1 };
        var underline = new Border { Height = 2 };
        underline.SetValue(Border.BackgroundProperty, Resource("Signal"));
        underline.Bind(IsVisibleProperty, new Binding(activePath));
        return new StackPanel { Spacing = 3, Children = { text, underline } };
    }

    Control BuildHeader()
    {
        var title = new StackPanel
        {
            Spacing = 2,
            Children = { new TextBlock { Classes = { "strong" }, FontSize = 17, Text = "Import Git repositories" } },
        };
        // The title docks left, and the markers, added last, fill the rest of the DockPanel, where
        // right and bottom alignment push them to the far corner.
        DockPanel.SetDock(title, Dock.Left);

        var markers = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Right,
            VerticalAlignment = VerticalAlignment.Bottom,
            Spacing = 22,
            Children =
            {
                StepMarker("1  SOURCE", "IsStep1"),
                StepMarker("2  DESTINATION", "IsStep2"),
                StepMarker("3  IMPORT", "IsStep3"),
            },
        };

        // The border is drawn only on the bottom edge, giving a single rule between the header and
        // the step panes.
        var header = new Border
        {
            BorderThickness = new Thickness(0, 0, 0, 1),
            Padding = new Thickness(14, 10, 14, 8),
            Child = new DockPanel { Children = { title, markers } },
        };
        header.SetValue(Border.BorderBrushProperty, Resource("Line"));
        DockPanel.SetDock(header, Dock.Top);
        return header;
    }

    Control BuildFooter()
    {
        // Back takes its command and its enabled state from separate bindings, so CanBack can grey
        // it out independently of BackCommand.
        var back = new Button { Classes = { "btn" }, Content = "Back", MinWidth = 80 };
        back.Bind(Button.CommandProperty, new Binding("BackCommand"));
        back.Bind(IsEnabledProperty, new Binding("CanBack"));

        // IsDefault lets Enter trigger the Next command. Its caption comes from NextText, so one
        // button can read differently on different steps.
        var next = new Button { Classes = { "btn", "def" }, MinWidth = 96, IsDefault = true };
        next.Bind(ContentControl.ContentProperty, new Binding("NextText"));
        next.Bind(Button.CommandProperty, new Binding("NextCommand"));
        next.Bind(IsEnabledProperty, new Binding("CanContinue"));

        var cancel = new Button { Classes = { "btn" }, Content = "Cancel", MinWidth = 80 };
        cancel.Bind(Button.CommandProperty, new Binding("CancelCommand"));
        // The "!" prefix negates the bound value, so Cancel hides once Finished becomes true.
        cancel.Bind(IsVisibleProperty, new Binding("!Finished"));

        var buttons = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 6,
            Margin = new Thickness(12, 0, 0, 0),
            Children = { back, next, cancel },
        };
        // The buttons dock right and the messages stack is added last, so it takes the remaining
        // width to their left, where long errors wrap.
        DockPanel.SetDock(buttons, Dock.Right);

        var error = new TextBlock { Classes = { "err" }, TextWrapping = TextWrapping.Wrap };
        error.Bind(TextBlock.TextProperty, new Binding("Message"));

        var folderSummary = new TextBlock { Classes = { "dim", "mono" }, FontSize = 11 };
        folderSummary.Bind(TextBlock.TextProperty, new Binding("PickedText"));
        // The folder summary shows only in folder mode. The error line above it is always present
        // and stays empty when Message is empty.
        folderSummary.Bind(IsVisibleProperty, new Binding("FromFolder"));

        var messages = new StackPanel
        {
            VerticalAlignment = VerticalAlignment.Center,
            Spacing = 2,
            Children = { error, folderSummary },
        };

        var footer = new Border
        {
            BorderThickness = new Thickness(0, 1, 0, 0),
            Padding = new Thickness(12, 10, 12, 10),
            Child = new DockPanel { Children = { buttons, messages } },
        };
        footer.SetValue(Border.BorderBrushProperty, Resource("Line"));
        DockPanel.SetDock(footer, Dock.Bottom);
        return footer;
    }

    Control BuildSourceStep()
    {
        // Both radio buttons share GroupName "src", so checking one unchecks the other. Each
        // writes its own property, FromFolder or FromForgejo, through its two-way IsChecked
        // binding.
        var folderOption = new RadioButton { GroupName = "src", Content = "Folder on this computer" };
        folderOption.Bind(RadioButton.IsCheckedProperty, new Binding("FromFolder"));
        // Binding IsEnabled to "!Busy" locks the source choice while an operation is running.
        // Connect, the owner list and Scan use the same rule.
        folderOption.Bind(IsEnabledProperty, new Binding("!Busy"));

        var forgeOption = new RadioButton { GroupName = "src", Content = "Forgejo or Gitea server" };
        forgeOption.Bind(RadioButton.IsCheckedProperty, new Binding("FromForgejo"));
        forgeOption.Bind(IsEnabledProperty, new Binding("!Busy"));

        var sourceKind = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 18,
            Children = { folderOption, forgeOption },
        };

        // Only one hint is visible at a time, because each is bound to its own mode flag.
        var folderHint = new TextBlock
        {
            Classes = { "dim" },
            TextWrapping = TextWrapping.Wrap,
            Text = "Pick a folder. Every git repository in it, or up to two levels below, is listed. History, branches, merges, authors and dates are kept; each repository becomes one EvviLix repo, its default branch becomes main.",
        };
        folderHint.Bind(IsVisibleProperty, new Binding("FromFolder"));

        var forgeHint = new TextBlock
        {
            Classes = { "dim" },
            TextWrapping = TextWrapping.Wrap,
            Text = "For private repositories, create a token in Forgejo under Settings → Applications. Grant read access to repositories, organizations and your user profile. EvviLix uses the token only for this import.",
        };
        forgeHint.Bind(IsVisibleProperty, new Binding("FromForgejo"));

        var serverUrl = new TextBox { PlaceholderText = "https://forge.example.com" };
        Grid.SetColumn(serverUrl, 1);
        serverUrl.Bind(TextBox.TextProperty, new Binding("ForgejoUrl"));
        serverUrl.SetValue(TextBox.FontFamilyProperty, Resource("Mono"));

        var tokenLabel = FieldLabel("Access token");
        Grid.SetColumn(tokenLabel, 3);

        // PasswordChar masks the token on screen, while the bound ForgejoToken still receives the
        // real text.
        var token = new TextBox { PasswordChar = '•', PlaceholderText = "optional for public repositories" };
        Grid.SetColumn(token, 4);
        token.Bind(TextBox.TextProperty, new Binding("ForgejoToken"));
        token.SetValue(TextBox.FontFamilyProperty, Resource("Mono"));

        var ownerLabel = FieldLabel("Owner");
        Grid.SetRow(ownerLabel, 2);

        // The buttons are docked right before the field is added, so the field that comes last in
        // each DockPanel fills the space left of them.
        var connect = new Button { Classes = { "btn" }, Content = "Connect", Margin = new Thickness(6, 0, 0, 0) };
        DockPanel.SetDock(connect, Dock.Right);
        connect.Bind(Button.CommandProperty, new Binding("ConnectForgejoCommand"));
        connect.Bind(IsEnabledProperty, new Binding("!Busy"));

        var owners = new ComboBox { HorizontalAlignment = HorizontalAlignment.Stretch };
        owners.Bind(ComboBox.ItemsSourceProperty, new Binding("ForgejoOwners"));
        owners.Bind(ComboBox.SelectedItemProperty, new Binding("ForgejoOwner"));
        owners.Bind(IsEnabledProperty, new Binding("!Busy"));

        var ownerRow = new DockPanel { Children = { connect, owners } };
        Grid.SetRow(ownerRow, 2);
        Grid.SetColumn(ownerRow, 1);

        // The status text trims with an ellipsis instead of wrapping, so a long message cannot
        // grow row 2 of the grid.
        var forgeStatus = new TextBlock
        {
            Classes = { "dim" },
            FontSize = 11.5,
            VerticalAlignment = VerticalAlignment.Center,
            TextTrimming = TextTrimming.CharacterEllipsis,
            Margin = new Thickness(0),
        };
        Grid.SetRow(forgeStatus, 2);
        Grid.SetColumn(forgeStatus, 3);
        // Spanning columns 3 and 4 puts the status under the token label and the token box.
        Grid.SetColumnSpan(forgeStatus, 2);
        forgeStatus.Bind(TextBlock.TextProperty, new Binding("ForgejoStatus"));

        // Columns are label, stretching field, a 12-unit gap, label and a fixed 260-wide token
        // box. Rows are the server row, a 6-unit gap and the owner row (index 2). The Server label
        // and the URL box stay in row 0 because no row is set on them.
        var forgeFields = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,*,12,Auto,260"),
            RowDefinitions = new RowDefinitions("Auto,6,Auto"),
            Children = { FieldLabel("Server"), serverUrl, tokenLabel, token, ownerLabel, ownerRow, forgeStatus },
        };
        forgeFields.Bind(IsVisibleProperty, new Binding("FromForgejo"));

        var scan = new Button { Classes = { "btn" }, Content = "Scan", Margin = new Thickness(6, 0, 0, 0) };
        DockPanel.SetDock(scan, Dock.Right);
        scan.Bind(Button.CommandProperty, new Binding("ScanCommand"));
        scan.Bind(IsEnabledProperty, new Binding("!Busy"));

        var browse = new Button { Classes = { "btn" }, Content = "Browse…", Margin = new Thickness(6, 0, 0, 0) };
        DockPanel.SetDock(browse, Dock.Right);
        // Browse is wired to a Click handler rather than a bound command, and unlike Scan it is
        // not disabled while Busy.
        browse.Click += BrowseFolder;

        var sourcePath = new TextBox();
        sourcePath.Bind(TextBox.TextProperty, new Binding("Folder"));
        sourcePath.SetValue(TextBox.FontFamilyProperty, Resource("Mono"));

        // Docking order is traced left to right: the Folder label docks left by default, Scan
        // takes the right edge, Browse docks right again and so sits left of Scan, and the path
        // box fills what remains.
        var folderRow = new DockPanel { Children = { FieldLabel("Folder"), scan, browse, sourcePath } };
        folderRow.Bind(IsVisibleProperty, new Binding("FromFolder"));

        var selectAll = new Button { Classes = { "btn" }, Content = "Select all" };
        selectAll.Bind(Button.CommandProperty, new Binding("PickAllCommand"));
        // Select all needs HasRepositories, while Clear selection follows CanContinue, the same
        // flag that enables Next.
        selectAll.Bind(IsEnabledProperty, new Binding("HasRepositories"));

        var clearSelection = new Button { Classes = { "btn" }, Content = "Clear selection" };
        clearSelection.Bind(Button.CommandProperty, new Binding("PickNoneCommand"));
        clearSelection.Bind(IsEnabledProperty, new Binding("CanContinue"));

        var selectionButtons = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 6,
            Children = { selectAll, clearSelection },
        };
        DockPanel.SetDock(selectionButtons, Dock.Right);

        // Only shown in folder mode. The checkbox writes IncludeRemotes both ways.
        var remoteBranches = new CheckBox { Content = "Also import remote-tracking branches (origin/*), e.g. from a fresh clone" };
        remoteBranches.Bind(CheckBox.IsCheckedProperty, new Binding("IncludeRemotes"));
        remoteBranches.Bind(IsVisibleProperty, new Binding("FromFolder"));

        var selectionRow = new DockPanel { Children = { selectionButtons, remoteBranches } };

        // All rows stay in the stack, and each one shows or hides itself through its own binding,
        // so switching source mode only changes visibility.
        var options = new StackPanel
        {
            Margin = new Thickness(10, 8, 10, 8),
            Spacing = 8,
            Children = { sourceKind, folderHint, forgeHint, forgeFields, folderRow, selectionRow },
        };
        DockPanel.SetDock(options, Dock.Top);

        // The strip at the bottom of the pane shows the GitVersion text.
        var scanStatusText = new TextBlock { Classes = { "dim" } };
        scanStatusText.Bind(TextBlock.TextProperty, new Binding("GitVersion"));
        var scanStatus = new Border
        {
            BorderThickness = new Thickness(0, 1, 0, 0),
            Padding = new Thickness(10, 5, 10, 5),
            Child = scanStatusText,
        };
        scanStatus.SetValue(Border.BorderBrushProperty, Resource("Line"));
        DockPanel.SetDock(scanStatus, Dock.Bottom);

        var repos = new ItemsControl
        {
            Margin = new Thickness(6, 0, 6, 6),
            ItemTemplate = new FuncDataTemplate<GitRepoRowVm>((_, _) => RowTemplates.BuildSourceRow()),
        };
        repos.Bind(ItemsControl.ItemsSourceProperty, new Binding("Repos"));

        var pane = new Border
        {
            Classes = { "pane" },
            Child = new DockPanel
            {
                Children = { PaneHeader("1  Where are the git repositories?"), options, scanStatus, new ScrollViewer { Content = repos } },
            },
        };
        pane.Bind(IsVisibleProperty, new Binding("IsStep1"));
        return pane;
    }

    Control BuildDestinationStep()
    {
        var depots = new ComboBox { HorizontalAlignment = HorizontalAlignment.Stretch };
        Grid.SetColumn(depots, 1);
        depots.Bind(ComboBox.ItemsSourceProperty, new Binding("DepotChoices"));
        depots.Bind(ComboBox.SelectedItemProperty, new Binding("Depot"));

        var newNameLabel = FieldLabel("New depot name");
        Grid.SetColumn(newNameLabel, 3);
        newNameLabel.Bind(IsVisibleProperty, new Binding("IsNewDepot"));

        var newName = new TextBox { PlaceholderText = "e.g. oss" };
        Grid.SetColumn(newName, 4);
        newName.Bind(TextBox.TextProperty, new Binding("NewDepotName"));
        newName.Bind(IsVisibleProperty, new Binding("IsNewDepot"));

        var descriptionLabel = FieldLabel("Description");
        Grid.SetColumn(descriptionLabel, 6);
        descriptionLabel.Bind(IsVisibleProperty, new Binding("IsNewDepot"));

        var description = new TextBox { PlaceholderText = "e.g. Open-source dependencies" };
        Grid.SetColumn(description, 7);
        description.Bind(TextBox.TextProperty, new Binding("NewDepotDescription"));
        description.Bind(IsVisibleProperty, new Binding("IsNewDepot"));

        // Columns are label, a 220-wide depot list, an 18-unit gap, name label, a 160-wide name
        // box, a 12-unit gap, description label and a stretching description box. Every new-depot
        // field is bound to IsNewDepot, so they appear together.
        var depotFields = new Grid
        {
            Margin = new Thickness(10, 10, 10, 8),
            ColumnDefinitions = new ColumnDefinitions("Auto,220,18,Auto,160,12,Auto,*"),
            RowDefinitions = new RowDefinitions("Auto"),
            Children = { FieldLabel("Depot"), depots, newNameLabel, newName, descriptionLabel, description },
        };
        DockPanel.SetDock(depotFields, Dock.Top);

        var nameColumn = new TextBlock { Classes = { "dim" }, Text = "Name in the depot" };
        Grid.SetColumn(nameColumn, 2);
        var resultColumn = new TextBlock { Classes = { "dim" }, Text = "Becomes" };
        Grid.SetColumn(resultColumn, 3);

        // Column 1 (24 wide) is left empty between "Git repository" and "Name in the depot", and
        // ColumnSpacing adds 6 units between every pair of columns.
        var columnHeaders = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,24,200,*"),
            Margin = new Thickness(14, 4, 14, 2),
            ColumnSpacing = 6,
            Children = { new TextBlock { Classes = { "dim" }, Text = "Git repository" }, nameColumn, resultColumn },
        };
        DockPanel.SetDock(columnHeaders, Dock.Top);

        var repos = new ItemsControl
        {
            Margin = new Thickness(10, 0, 10, 8),
            ItemTemplate = new FuncDataTemplate<GitRepoRowVm>((_, _) => RowTemplates.BuildTargetRow()),
        };
        repos.Bind(ItemsControl.ItemsSourceProperty, new Binding("Repos"));

        var pane = new Border
        {
            Classes = { "pane" },
            Child = new DockPanel
            {
                Children = { PaneHeader("2  Into which depot?"), depotFields, columnHeaders, new ScrollViewer { Content = repos } },
            },
        };
        pane.Bind(IsVisibleProperty, new Binding("IsStep2"));
        return pane;
    }

    Control BuildImportStep()
    {
        var progressText = new TextBlock();
        progressText.Bind(TextBlock.TextProperty, new Binding("ProgressText"));

        // The bar spans 0 to 100, so Progress is read as a percentage. A value of 40 fills two
        // fifths of the bar.
        var progress = new ProgressBar { Minimum = 0, Maximum = 100, Height = 6 };
        progress.Bind(ProgressBar.ValueProperty, new Binding("Progress"));

        var progressBox = new StackPanel
        {
            Margin = new Thickness(10, 8, 10, 8),
            Spacing = 6,
            Children = { progressText, progress },
        };
        DockPanel.SetDock(progressBox, Dock.Top);

        var repos = new ListBox
        {
            Background = new ImmutableSolidColorBrush(0x00FFFFFFu),
            ItemTemplate = new FuncDataTemplate<GitRepoRowVm>((_, _) => RowTemplates.BuildProgressRow()),
        };
        repos.Bind(ListBox.ItemsSourceProperty, new Binding("Repos"));
        // SelectedItem binds two-way to SelectedRepo. The log pane separately shows SelectedLog,
        // so which log appears is decided by the DataContext, not by this view.
        repos.Bind(ListBox.SelectedItemProperty, new Binding("SelectedRepo"));

        var progressPane = new Border
        {
            Classes = { "pane" },
            Child = new DockPanel { Children = { PaneHeader("3  Importing"), progressBox, repos } },
        };

        // The log uses a SelectableTextBlock, so its text can be selected and copied. It wraps
        // inside the fixed-width column, and the ScrollViewer scrolls it vertically.
        var log = new SelectableTextBlock
        {
            Margin = new Thickness(10, 8, 10, 8),
            FontSize = 11,
            TextWrapping = TextWrapping.Wrap,
        };
        log.SetValue(TextBlock.FontFamilyProperty, Resource("Mono"));
        log.Bind(TextBlock.TextProperty, new Binding("SelectedLog"));

        var logPane = new Border
        {
            Classes = { "pane" },
            Child = new DockPanel { Children = { PaneHeader("Server log"), new ScrollViewer { Content = log } } },
        };
        Grid.SetColumn(logPane, 2);

        // The progress pane takes all remaining width, a 6-unit gap follows, and the log pane sits
        // in a fixed 380-wide column at index 2.
        var step = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,6,380"),
            Children = { progressPane, logPane },
        };
        step.Bind(IsVisibleProperty, new Binding("IsStep3"));
        return step;
    }
}
