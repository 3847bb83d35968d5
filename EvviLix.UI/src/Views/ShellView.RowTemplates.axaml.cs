using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using EvviLix.Client;
using EvviLix.UI.Controls;
using EvviLix.UI.Shell;

namespace EvviLix.UI.Views;

public partial class ShellView : UserControl, IDialogHost
{
    /// <summary>
    /// Each template builds a fresh control per item, so one static instance can serve every list
    /// that shows these row types. Bindings are by property name, so renaming a row-model property
    /// breaks them without a compile error.
    /// </summary>
    private static partial class RowTemplates
    {
        public static readonly FuncDataTemplate<LinkedMemberRowVm> LinkedMemberCell =
            new FuncDataTemplate<LinkedMemberRowVm>((_, _) => new TextBlock
            {
                [!TextBlock.TextProperty] = new Binding("Mode"),
                [!TextBlock.ForegroundProperty] = new Binding("ModeBrush"),
                FontWeight = FontWeight.SemiBold,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(6, 0, 6, 0),
            });

        public static readonly FuncDataTemplate<LinkedChangeRowVm> LinkedChangeCell =
            new FuncDataTemplate<LinkedChangeRowVm>((_, _) => BuildLinkedChangeCell());

        public static readonly FuncDataTemplate<WikiInfo> WikiItem =
            new FuncDataTemplate<WikiInfo>((_, _) => new StackPanel
            {
                Margin = new Thickness(0, 1, 0, 1),
                Children =
                {
                    new TextBlock
                    {
                        [!TextBlock.TextProperty] = new Binding("Title"),
                        TextTrimming = TextTrimming.CharacterEllipsis,
                    },
                    new TextBlock
                    {
                        Classes = { "dim" },
                        FontSize = 10.5,
                        [!TextBlock.TextProperty] = new Binding("Author") { StringFormat = "edited by {0}" },
                    },
                },
            });

        public static readonly FuncDataTemplate<VersionRowVm> VersionCell =
            new FuncDataTemplate<VersionRowVm>((_, _) => new TextBlock
            {
                [!TextBlock.TextProperty] = new Binding("Version"),
                [!TextBlock.FontWeightProperty] = new Binding("Weight"),
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(6, 0, 6, 0),
            });

        public static readonly FuncDataTemplate<DocBlock> DocBlockRow =
            new FuncDataTemplate<DocBlock>((_, _) => BuildDocBlockRow());

        private static Control BuildLinkedChangeCell()
        {
            var text = new TextBlock
            {
                [!TextBlock.TextProperty] = new Binding("Branch"),
                [!TextBlock.ForegroundProperty] = new Binding("KindBrush"),
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(6, 0, 6, 0),
            };
            // Font family comes from the "Mono" resource as an observable, so it resolves once the
            // cell is in the visual tree and follows later resource changes.
            text.Bind(TextBlock.FontFamilyProperty, text.GetResourceObservable("Mono"));
            return text;
        }

        private static Control BuildDocBlockRow()
        {
            // The tag column has a fixed width of 40 and the body takes the rest, so tags line up
            // across rows whatever the text length.
            var grid = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("40,*"),
                Margin = new Thickness(0, 2, 0, 2),
            };

            var tag = new TextBlock
            {
                Classes = { "dim", "mono" },
                FontSize = 10,
                [!TextBlock.TextProperty] = new Binding("Kind") { Converter = Conv.BlockTag },
                Margin = new Thickness(10, 3, 0, 0),
            };
            grid.Children.Add(tag);

            var body = new RedlineText
            {
                [!RedlineText.SegmentsProperty] = new Binding("Segments"),
                TextWrapping = TextWrapping.Wrap,
                [!TextBlock.FontSizeProperty] = new Binding("Style") { Converter = Conv.BlockSize },
                [!TextBlock.FontWeightProperty] = new Binding("Style") { Converter = Conv.BlockWeight },
                Margin = new Thickness(0, 0, 16, 0),
            };
            Grid.SetColumn(body, 1);
            // Same resource-observable binding as the change cell, here for the "Serif" resource.
            body.Bind(TextBlock.FontFamilyProperty, body.GetResourceObservable("Serif"));
            grid.Children.Add(body);

            return grid;
        }
    }
}
