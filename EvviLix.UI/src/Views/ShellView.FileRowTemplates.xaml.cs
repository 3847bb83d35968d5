using System;
using System.IO;
using System.Text.Json;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Threading;
using EvviLix.Client;
using EvviLix.UI.Controls;
using EvviLix.UI.Shell;

namespace EvviLix.UI.Views;

public partial class ShellView : UserControl, IDialogHost
{
    /// <summary>
    /// These templates are shared by all instances, and each builds new controls per row. The
    /// bindings name properties as strings, so renaming a row view-model property only fails at
    /// runtime, leaving the cell blank.
    /// </summary>
    private static partial class RowTemplates
    {
        public static readonly IDataTemplate PendingRowDetail =
            new FuncDataTemplate<PendingRowVm>((_, _) => BuildPendingRowDetail());

        public static readonly IDataTemplate PendingRowName =
            new FuncDataTemplate<PendingRowVm>((_, _) => BuildPendingRowName());

        public static readonly IDataTemplate PendingRowStatus =
            new FuncDataTemplate<PendingRowVm>((_, _) => BuildPendingRowStatus());

        public static readonly IDataTemplate BranchName =
            new FuncDataTemplate<BranchRec>((_, _) => BuildBranchName());

        public static readonly IDataTemplate FileRowStatus =
            new FuncDataTemplate<FileRowVm>((_, _) => BuildFileRowStatus());

        public static readonly IDataTemplate FileRowName =
            new FuncDataTemplate<FileRowVm>((_, _) => BuildFileRowName());

        private static Control BuildPendingRowDetail()
        {
            var panel = new DockPanel { Margin = new Thickness(40, 0, 8, 0) };

            var status = new TextBlock { FontSize = 10.5, Margin = new Thickness(6, 0, 0, 0) };
            // The status is added first and docked right. The path row, added last, fills what
            // width remains, so a long path does not push the status out.
            DockPanel.SetDock(status, Dock.Right);
            status.Bind(TextBlock.TextProperty, new Binding("StateText"));
            status.Bind(TextBlock.ForegroundProperty, new Binding("StateBrush"));
            panel.Children.Add(status);

            var row = new DockPanel();
            var glyph = new Glyph { Margin = new Thickness(0, 0, 5, 0) };
            glyph.Bind(Glyph.KindProperty, new Binding("GlyphKind"));
            row.Children.Add(glyph);

            var path = new TextBlock { FontSize = 11, TextTrimming = TextTrimming.CharacterEllipsis };
            path.Bind(TextBlock.TextProperty, new Binding("Path"));
            row.Children.Add(path);

            panel.Children.Add(row);
            return panel;
        }

        private static Control BuildPendingRowName()
        {
            var row = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 6,
                Margin = new Thickness(6, 0, 6, 0)
            };

            var glyph = new Glyph();
            glyph.Bind(Glyph.KindProperty, new Binding("GlyphKind"));
            row.Children.Add(glyph);

            var path = new TextBlock { VerticalAlignment = VerticalAlignment.Center };
            path.Bind(TextBlock.TextProperty, new Binding("Path"));
            row.Children.Add(path);

            return row;
        }

        private static Control BuildPendingRowStatus()
        {
            var status = new TextBlock
            {
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(6, 0, 6, 0)
            };
            status.Bind(TextBlock.TextProperty, new Binding("StateText"));
            status.Bind(TextBlock.ForegroundProperty, new Binding("StateBrush"));
            return status;
        }

        private static Control BuildBranchName()
        {
            var name = new TextBlock();
            name.Bind(TextBlock.TextProperty, new Binding("Name"));
            return name;
        }

        private static Control BuildFileRowStatus()
        {
            var status = new TextBlock
            {
                FontSize = 11,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(6, 0, 0, 0)
            };
            status.Bind(TextBlock.TextProperty, new Binding("Status"));
            // These follow the "Mono" and "Accent" resource lookups once the block is in the tree,
            // and update if those resources change.
            status.Bind(TextBlock.FontFamilyProperty, status.GetResourceObservable("Mono"));
            status.Bind(TextBlock.ForegroundProperty, status.GetResourceObservable("Accent"));
            return status;
        }

        private static Control BuildFileRowName()
        {
            var row = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 6,
                Margin = new Thickness(6, 0, 6, 0)
            };

            var glyph = new Glyph();
            glyph.Bind(Glyph.KindProperty, new Binding("GlyphKind"));
            row.Children.Add(glyph);

            var name = new TextBlock { VerticalAlignment = VerticalAlignment.Center };
            name.Bind(TextBlock.TextProperty, new Binding("Name"));
            row.Children.Add(name);

            return row;
        }
    }
}
