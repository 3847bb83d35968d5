/*
 * Builds item templates for the case view in code: each static factory returns a fresh control
 * tree whose bindings use relative paths, so they resolve against the data context the host
 * assigns to each item. The factories share no state and can be called in any order, once per
 * item. Colours come from the bound item or from the Line resource, and text styling is left to
 * the dim and k style classes.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using EvviLix.UI.Controls;
using EvviLix.UI.Shell;

namespace EvviLix.UI.Views;

public partial class CaseView : UserControl
{
    private partial class Templates
    {
        /// <summary>A fixed cell chip: label, value and the per-field state line.</summary>
        public static Control FieldCell()
        {
            var cell = new Border
            {
                BorderThickness = new Thickness(1),
                Padding = new Thickness(8, 4),
                Margin = new Thickness(0, 0, 6, 6),
                MinWidth = 130,
            };
            // Nested paths such as State.Background follow the item's State object, so the cell
            // recolours whenever that object raises a change notification.
            cell.Bind(Border.BackgroundProperty, new Binding("State.Background"));
            // The border tracks the Line resource through an observable, so it follows resource
            // changes such as a theme switch instead of being read once.
            cell.Bind(Border.BorderBrushProperty, cell.GetResourceObservable("Line"));
            cell.Bind(ToolTip.TipProperty, new Binding("Hint"));

            var label = new TextBlock { FontWeight = FontWeight.SemiBold };
            label.Bind(TextBlock.TextProperty, new Binding("Label"));

            var value = new TextBlock { FontSize = 10.5 };
            value.Classes.Add("dim");
            value.Bind(TextBlock.TextProperty, new Binding("Text"));

            var state = new TextBlock { FontWeight = FontWeight.SemiBold };
            state.Bind(TextBlock.TextProperty, new Binding("State.Text"));
            state.Bind(TextBlock.ForegroundProperty, new Binding("State.Foreground"));

            var stack = new StackPanel();
            stack.Children.Add(label);
            stack.Children.Add(value);
            stack.Children.Add(state);
            cell.Child = stack;
            return cell;
        }

        /// <summary>A source document: glyph and title, full path as tooltip.</summary>
        public static Control DocumentChip()
        {
            var row = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 6,
                Margin = new Thickness(6, 0),
            };
            // The tooltip sits on the whole row, so hovering either the glyph or the title shows
            // the full path.
            row.Bind(ToolTip.TipProperty, new Binding("Path"));

            var glyph = new Glyph();
            glyph.Bind(Glyph.KindProperty, new Binding("GlyphKind"));

            var title = new TextBlock { VerticalAlignment = VerticalAlignment.Center };
            title.Bind(TextBlock.TextProperty, new Binding("Name"));

            row.Children.Add(glyph);
            row.Children.Add(title);
            return row;
        }

        /// <summary>The status of a review row in its own colour.</summary>
        public static Control ReviewStatus()
        {
            var status = new TextBlock
            {
                FontWeight = FontWeight.SemiBold,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(6, 0),
            };
            status.Bind(TextBlock.TextProperty, new Binding("State"));
            status.Bind(TextBlock.ForegroundProperty, new Binding("StateBrush"));
            return status;
        }

        /// <summary>A key/value line; the value wraps.</summary>
        public static Control KeyValueRow()
        {
            // A DockPanel docks each child left by default and lets the last one fill, so the key
            // keeps its natural width while the value gets the remaining width to wrap against.
            var row = new DockPanel { Margin = new Thickness(0, 1) };

            var key = new TextBlock();
            key.Classes.Add("k");
            key.Bind(TextBlock.TextProperty, new Binding("Key"));

            var value = new TextBlock { TextWrapping = TextWrapping.Wrap };
            value.Bind(TextBlock.TextProperty, new Binding("Value"));
            value.Bind(TextBlock.ForegroundProperty, new Binding("Foreground"));

            row.Children.Add(key);
            // The value must be added last to be the filling child; swapping the order would make
            // the key fill instead.
            row.Children.Add(value);
            return row;
        }
    }
}
