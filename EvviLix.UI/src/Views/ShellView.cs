namespace EvviLix.UI.Views
{
    using System;
    using Avalonia;
    using Avalonia.Controls;
    using Avalonia.Controls.Templates;
    using Avalonia.Data;
    using Avalonia.Layout;
    using EvviLix.UI.Shell;
    public partial class ShellView : UserControl, EvviLix.UI.ViewModels.IDialogHost
    {
        /// <summary>
        /// Builds one server group: a header bar with the "SERVER" label and the server name, then
        /// the group's workspace rows. Bindings resolve against the group's DataContext.
        /// </summary>
        private static object Build_48(System.IServiceProvider nameScope)
        {
            var root = new StackPanel();

            var header = new Border
            {
                BorderThickness = new Thickness(0, 0, 0, 1),
                Padding = new Thickness(10, 3, 10, 3),
            };
            // Brushes come from resource observables, so they follow theme changes once the header
            // is in the tree.
            header.Bind(Border.BackgroundProperty, header.GetResourceObservable("WinBg"));
            header.Bind(Border.BorderBrushProperty, header.GetResourceObservable("Line"));

            var serverLabel = new TextBlock
            {
                FontSize = 10,
                Text = "SERVER",
                VerticalAlignment = VerticalAlignment.Center,
            };
            serverLabel.Classes.Add("dim");

            var serverName = new TextBlock
            {
                FontSize = 11,
                [!TextBlock.TextProperty] = new Binding(nameof(WsGroupVm.ServerDisplay)),
            };
            serverName.Classes.Add("mono");

            var headerContent = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 6,
            };
            headerContent.Children.Add(serverLabel);
            headerContent.Children.Add(serverName);
            header.Child = headerContent;
            root.Children.Add(header);

            // Each row control comes from Build_49 using the group's name scope, not the
            // template's scope.
            var rows = new ItemsControl
            {
                [!ItemsControl.ItemsSourceProperty] = new Binding(nameof(WsGroupVm.Rows)),
                ItemTemplate = new FuncDataTemplate<WorkspaceRowVm>((row, scope) => (Control)Build_49(nameScope)),
            };
            root.Children.Add(rows);

            return root;
        }
    }
}
