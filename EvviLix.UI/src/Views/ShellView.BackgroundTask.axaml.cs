using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using EvviLix.UI.Shell;

namespace EvviLix.UI.Views;

public partial class ShellView : UserControl, IDialogHost
{
    // Row for a BackgroundTaskVm: header with title, status and cancel link,
    // then progress, progress note, latest output and an expandable full log.
    private Control BuildBackgroundTaskView()
    {
        var border = new Border
        {
            BorderThickness = new Thickness(0d, 0d, 0d, 1d),
            Padding = new Thickness(10d, 8d, 10d, 8d)
        };
        // If the "Line" resource is missing, or is not a brush, no brush is set and the row
        // separator is not drawn.
        if (this.TryFindResource("Line", out var lineBrush))
            border.BorderBrush = lineBrush as IBrush;

        var stack = new StackPanel { Spacing = 4d };
        border.Child = stack;

        // Right-docked children stack inward in the order they are added, so Cancel sits at the
        // far edge with the status to its left. The title must stay the last child: it fills the
        // leftover width, which is what lets its ellipsis trimming take effect.
        var header = new DockPanel();
        stack.Children.Add(header);

        var cancelButton = new Button { Content = "Cancel" };
        DockPanel.SetDock(cancelButton, Dock.Right);
        cancelButton.Classes.Add("link");
        cancelButton.Bind(Button.CommandProperty, new Binding("CancelCommand"));
        cancelButton.Bind(Visual.IsVisibleProperty, new Binding("CanCancel"));
        header.Children.Add(cancelButton);

        var statusText = new TextBlock
        {
            FontSize = 11d,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(8d, 0d, 8d, 0d)
        };
        DockPanel.SetDock(statusText, Dock.Right);
        statusText.Bind(TextBlock.TextProperty, new Binding("StateText"));
        statusText.Bind(TextBlock.ForegroundProperty, new Binding("StateBrush"));
        header.Children.Add(statusText);

        var titleText = new TextBlock
        {
            FontWeight = FontWeight.SemiBold,
            TextTrimming = TextTrimming.CharacterEllipsis
        };
        titleText.Bind(TextBlock.TextProperty, new Binding("Title"));
        header.Children.Add(titleText);

        // Progress is read as a fraction, so 0.25 fills a quarter of the bar. MinWidth 0 lets the
        // bar shrink in narrow rows.
        var progressBar = new ProgressBar
        {
            Height = 6d,
            MinWidth = 0d,
            Minimum = 0d,
            Maximum = 1d
        };
        progressBar.Bind(RangeBase.ValueProperty, new Binding("Progress"));
        stack.Children.Add(progressBar);

        var progressText = new TextBlock { FontSize = 11.5 };
        progressText.Bind(TextBlock.TextProperty, new Binding("Step"));
        progressText.Bind(Visual.IsVisibleProperty, new Binding("Step.Length"));
        stack.Children.Add(progressText);

        // Wraps up to three lines, then ends with an ellipsis.
        var lastOutput = new TextBlock
        {
            FontSize = 10.5,
            TextWrapping = TextWrapping.Wrap,
            MaxLines = 3,
            TextTrimming = TextTrimming.CharacterEllipsis
        };
        lastOutput.Classes.Add("dim");
        lastOutput.Classes.Add("mono");
        lastOutput.Bind(TextBlock.TextProperty, new Binding("Detail"));
        stack.Children.Add(lastOutput);

        var toggleOutputButton = new Button
        {
            Padding = new Thickness(0d, 0d, 0d, 0d),
            FontSize = 11d
        };
        toggleOutputButton.Classes.Add("link");
        toggleOutputButton.Bind(ContentControl.ContentProperty, new Binding("ShowLogText"));
        toggleOutputButton.Bind(Button.CommandProperty, new Binding("ToggleLogCommand"));
        stack.Children.Add(toggleOutputButton);

        var outputBox = new TextBox
        {
            FontSize = 10.5,
            IsReadOnly = true,
            TextWrapping = TextWrapping.NoWrap,
            MaxHeight = 220d
        };
        outputBox.Classes.Add("mono");
        // TextBox.Text binds two-way by default. OneWay keeps the read-only log from writing back
        // to LogText.
        outputBox.Bind(TextBox.TextProperty, new Binding("LogText") { Mode = BindingMode.OneWay });
        outputBox.Bind(Visual.IsVisibleProperty, new Binding("ShowLog"));
        stack.Children.Add(outputBox);

        return border;
    }
}
