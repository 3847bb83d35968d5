/*
 * Builds the import wizard's row visuals in code rather than XAML, binding each control to
 * properties of the row's data context (Path, Name, Target, Problem, HasProblem, Picked,
 * StateGlyph, Status). RowTemplates is the entry point and passes a null provider to the builders.
 * With a null provider, FindResource looks up brushes and fonts in the application's resources. A
 * resource that is not found leaves the control's default in place. The editable target rows and
 * the progress rows both collapse while Picked is false.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;

namespace EvviLix.UI.Views;

public partial class ImportGitDialog : UserControl
{
    /// <summary>The wizard's three row templates: source list, destination and progress.</summary>
    private static class RowTemplates
    {
        public static Control BuildSourceRow() => BuildRepoRow();
        /// <summary>
        /// A null provider sends every resource lookup in this row to Application.Current.
        /// </summary>
        public static Control BuildTargetRow() => RowBuilders.TargetRow(null);
        public static Control BuildProgressRow() => RowBuilders.ProgressRow(null);
    }

    private partial class RowBuilders
    {
        /// <summary>
        /// The result is never null: a missing resource or missing application yields
        /// AvaloniaProperty.UnsetValue, so callers use an 'is' type test and skip the assignment
        /// when nothing matches.
        /// </summary>
        private static object FindResource(IServiceProvider? provider, string key)
        {
            // Rows built in code have no XAML service provider: they look in the application's
            // resources instead.
            return provider is null ? Application.Current?.FindResource(key) ?? AvaloniaProperty.UnsetValue
                : new StaticResourceExtension(key).ProvideValue(provider);
        }

        /// <summary>
        /// Builds one editable row per repository. The row hides itself while Picked is false,
        /// so excluded repositories take no space.
        /// </summary>
        public static Control TargetRow(IServiceProvider? provider)
        {
            var row = new Border();
            if (FindResource(provider, "Line") is IBrush line)
            {
                row.BorderBrush = line;
            }
            // Only the bottom edge is drawn, giving a one-pixel divider between stacked rows when
            // the Line brush resolved.
            row.BorderThickness = new Thickness(0, 0, 0, 1);
            row.Padding = new Thickness(4, 4, 4, 4);
            // Binding visibility on the outer Border hides the divider too, so an unpicked
            // repository leaves no empty line.
            row.Bind(Visual.IsVisibleProperty, new Binding("Picked"));

            // Column layout: source path, 24px arrow, 200px name editor, status; the two star
            // columns share what remains equally. For example, at 600px wide, 224px fixed plus
            // 18px spacing (three gaps of 6) leaves 358px, giving 179px each.
            var grid = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions
                {
                    new ColumnDefinition(1, GridUnitType.Star),
                    new ColumnDefinition(24, GridUnitType.Pixel),
                    new ColumnDefinition(200, GridUnitType.Pixel),
                    new ColumnDefinition(1, GridUnitType.Star),
                },
                ColumnSpacing = 6,
            };
            row.Child = grid;

            // With no Grid.SetColumn call, the source path sits in column 0 by default.
            var source = new TextBlock();
            grid.Children.Add(source);
            source.Classes.Add("mono");
            source.FontSize = 11.5;
            source.Bind(TextBlock.TextProperty, new Binding("Path"));
            source.TextTrimming = TextTrimming.CharacterEllipsis;
            source.VerticalAlignment = VerticalAlignment.Center;

            var arrow = new TextBlock();
            grid.Children.Add(arrow);
            Grid.SetColumn(arrow, 1);
            arrow.Classes.Add("dim");
            arrow.Text = "→";
            arrow.VerticalAlignment = VerticalAlignment.Center;
            arrow.HorizontalAlignment = HorizontalAlignment.Center;

            var target = new TextBox();
            grid.Children.Add(target);
            Grid.SetColumn(target, 2);
            // TextBox.Text binds two-way by default, so edits reach Name without an explicit
            // mode.
            target.Bind(TextBox.TextProperty, new Binding("Name"));
            // If Mono is absent or not a FontFamily, the editor keeps its inherited font.
            if (FindResource(provider, "Mono") is FontFamily mono)
            {
                target.FontFamily = mono;
            }

            // The status stack puts the resolved target above the error text, vertically centred
            // in the last column.
            var status = new StackPanel();
            grid.Children.Add(status);
            Grid.SetColumn(status, 3);
            status.VerticalAlignment = VerticalAlignment.Center;
            status.Spacing = 1;

            var resolved = new TextBlock();
            status.Children.Add(resolved);
            resolved.Classes.Add("mono");
            resolved.FontSize = 11.5;
            resolved.Bind(TextBlock.TextProperty, new Binding("Target"));

            var error = new TextBlock();
            status.Children.Add(error);
            error.Classes.Add("err");
            error.FontSize = 11;
            error.Bind(TextBlock.TextProperty, new Binding("Problem"));
            // Problem stays bound when there is no error; only HasProblem decides whether it
            // shows.
            error.Bind(Visual.IsVisibleProperty, new Binding("HasProblem"));

            return row;
        }

        /// <summary>
        /// Builds the summary line for a repository. It also collapses when Picked is false,
        /// and its name shows Target rather than Name.
        /// </summary>
        public static Control ProgressRow(IServiceProvider? provider)
        {
            // Column layout: 18px state glyph, 200px name, and the remaining width for the status
            // text.
            var grid = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions
                {
                    new ColumnDefinition(18, GridUnitType.Pixel),
                    new ColumnDefinition(200, GridUnitType.Pixel),
                    new ColumnDefinition(1, GridUnitType.Star),
                },
                ColumnSpacing = 8,
            };
            // Visibility is bound on the grid itself, so the whole summary line collapses for
            // unpicked repositories.
            grid.Bind(Visual.IsVisibleProperty, new Binding("Picked"));

            // The state glyph stays in column 0 because no column is set.
            var marker = new TextBlock();
            grid.Children.Add(marker);
            marker.Classes.Add("mono");
            marker.Classes.Add("strong");
            marker.Bind(TextBlock.TextProperty, new Binding("StateGlyph"));

            var name = new TextBlock();
            grid.Children.Add(name);
            Grid.SetColumn(name, 1);
            name.Classes.Add("mono");
            name.Bind(TextBlock.TextProperty, new Binding("Target"));
            name.TextTrimming = TextTrimming.CharacterEllipsis;

            var detail = new TextBlock();
            grid.Children.Add(detail);
            Grid.SetColumn(detail, 2);
            detail.Classes.Add("dim");
            detail.Bind(TextBlock.TextProperty, new Binding("Status"));
            detail.TextTrimming = TextTrimming.CharacterEllipsis;

            // The grid is returned without a Border, so progress rows have no divider, unlike
            // target rows.
            return grid;
        }
    }
}
