using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using EvviLix.Client;
using EvviLix.UI.Shell;

namespace EvviLix.UI.Views;

public partial class ShellView : UserControl, IDialogHost
{
    /// <summary>
    /// Templates are static and shared by every grid; the lambda builds a fresh control for each
    /// cell, so no control is reused across rows.
    /// </summary>
    private static class CellTemplates
    {
        /// <summary>
        /// Binding paths are strings resolved against the row at run time, so renaming Name or
        /// NameBrush breaks the cell without a compile error.
        /// </summary>
        public static FuncDataTemplate<ItemRowVm> ItemName { get; } = new((_, _) => new TextBlock
        {
            [!TextBlock.TextProperty] = new Binding("Name"),
            [!TextBlock.ForegroundProperty] = new Binding("NameBrush"),
            FontWeight = FontWeight.SemiBold,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(6, 0, 6, 0),
        });

        public static FuncDataTemplate<ItemRowVm> ItemStatus { get; } = new((_, _) => new TextBlock
        {
            [!TextBlock.TextProperty] = new Binding("Status"),
            [!TextBlock.ForegroundProperty] = new Binding("StatusBrush"),
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(6, 0, 6, 0),
        });

        /// <summary>
        /// Long detail is cut with an ellipsis, so the tooltip is where the full text stays
        /// readable. Weight comes from the row rather than being fixed.
        /// </summary>
        public static FuncDataTemplate<ItemRowVm> ItemDetail { get; } = new((_, _) => new TextBlock
        {
            [!TextBlock.TextProperty] = new Binding("Detail"),
            [!TextBlock.ForegroundProperty] = new Binding("DetailBrush"),
            [!TextBlock.FontWeightProperty] = new Binding("DetailWeight"),
            [!ToolTip.TipProperty] = new Binding("DetailTip"),
            TextTrimming = TextTrimming.CharacterEllipsis,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(6, 0, 6, 0),
        });

        public static FuncDataTemplate<MatrixRowVm> MatrixValue { get; } = new((_, _) => new TextBlock
        {
            [!TextBlock.TextProperty] = new Binding("Value"),
            [!TextBlock.ForegroundProperty] = new Binding("ValueBrush"),
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(6, 0, 6, 0),
        });

        public static FuncDataTemplate<BaselineRowVm> BaselineName { get; } = new((_, _) => new TextBlock
        {
            [!TextBlock.TextProperty] = new Binding("Name"),
            [!TextBlock.ForegroundProperty] = new Binding("NameBrush"),
            FontWeight = FontWeight.SemiBold,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(6, 0, 6, 0),
        });

        /// <summary>
        /// Colour sits on the Border, not the text, so the whole cell fills. The 2-pixel margin
        /// leaves a gap between neighbouring cells.
        /// </summary>
        public static FuncDataTemplate<TraceRowVm> TraceCell { get; } = new((_, _) => new Border
        {
            [!Border.BackgroundProperty] = new Binding("CellBrush"),
            Margin = new Thickness(2, 2, 2, 2),
            Child = new TextBlock
            {
                [!TextBlock.TextProperty] = new Binding("Text"),
                [!TextBlock.ForegroundProperty] = new Binding("TextBrush"),
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
                FontSize = 11.5,
            },
        });

        /// <summary>
        /// This one alone sets no margin, alignment or colour.
        /// </summary>
        public static FuncDataTemplate<Composition> CompositionName { get; } = new((_, _) => new TextBlock
        {
            [!TextBlock.TextProperty] = new Binding("Name"),
        });
    }
}
