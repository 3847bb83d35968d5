using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Input.Platform;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Media.Immutable;
using Avalonia.Threading;
using EvviLix.UI.Shell;

namespace EvviLix.UI.Views;

public partial class ShellView : UserControl, IDialogHost
{
    /// <summary>
    /// Builds one review entry. All bindings resolve against the DataContext the entry receives,
    /// and nothing here sets it, so the review item must expose every property named below.
    /// </summary>
    private static Control BuildReviewEntry()
    {
        var root = new Border
        {
            BorderThickness = new Thickness(0, 0, 0, 1),
            Padding = new Thickness(0, 4, 0, 4),
        };
        // A resource observable makes the border brush follow changes to the "Line" resource.
        root.Bind(Border.BorderBrushProperty, root.GetResourceObservable("Line"));
        // The Indent value must bind as a Thickness, because it replaces the whole margin.
        root.Bind(Layoutable.MarginProperty, new Binding("Indent"));

        var content = new StackPanel { Spacing = 2 };
        root.Child = content;

        var header = new DockPanel();
        content.Children.Add(header);

        var timestamp = new TextBlock { FontSize = 11 };
        timestamp.Classes.Add("dim");
        timestamp.Bind(TextBlock.TextProperty, new Binding("When"));
        // DockPanel places docked children in the order they are added, so the timestamp goes to
        // the far right and the status sits left of it.
        DockPanel.SetDock(timestamp, Dock.Right);
        header.Children.Add(timestamp);

        var status = new TextBlock
        {
            FontSize = 11,
            FontWeight = FontWeight.SemiBold,
            Margin = new Thickness(0, 0, 8, 0),
        };
        status.Bind(TextBlock.TextProperty, new Binding("State"));
        status.Bind(TextBlock.ForegroundProperty, new Binding("StateBrush"));
        status.Bind(Visual.IsVisibleProperty, new Binding("HasState"));
        DockPanel.SetDock(status, Dock.Right);
        header.Children.Add(status);

        var author = new TextBlock();
        author.Classes.Add("strong");
        author.Bind(TextBlock.TextProperty, new Binding("User"));
        // The author is the last child and is not docked, so it fills the space that remains.
        header.Children.Add(author);

        var anchor = new TextBlock { FontSize = 11 };
        anchor.Classes.Add("mono");
        anchor.Classes.Add("dim");
        anchor.Bind(TextBlock.TextProperty, new Binding("Anchor"));
        anchor.Bind(Visual.IsVisibleProperty, new Binding("HasAnchor"));
        content.Children.Add(anchor);

        var body = new TextBlock { TextWrapping = TextWrapping.Wrap };
        body.Bind(TextBlock.TextProperty, new Binding("Text"));
        body.Bind(TextBlock.ForegroundProperty, new Binding("TextBrush"));
        content.Children.Add(body);

        var suggestion = new Border
        {
            Background = new ImmutableSolidColorBrush(Color.Parse("#F1F7F3")),
            BorderBrush = new ImmutableSolidColorBrush(Color.Parse("#BFD9C8")),
            BorderThickness = new Thickness(1),
            Padding = new Thickness(6, 4, 6, 4),
            Margin = new Thickness(0, 2, 0, 0),
        };
        suggestion.Bind(Visual.IsVisibleProperty, new Binding("HasSuggestion"));
        content.Children.Add(suggestion);

        var suggestionContent = new StackPanel { Spacing = 2 };
        suggestion.Child = suggestionContent;

        var suggestionCaption = new TextBlock { FontSize = 11 };
        suggestionCaption.Classes.Add("dim");
        suggestionCaption.Bind(TextBlock.TextProperty, new Binding("SuggestionHeader"));
        suggestionContent.Children.Add(suggestionCaption);

        var suggestionText = new TextBlock { FontSize = 11.5, TextWrapping = TextWrapping.Wrap };
        suggestionText.Classes.Add("mono");
        suggestionText.Bind(TextBlock.TextProperty, new Binding("Suggestion"));
        suggestionContent.Children.Add(suggestionText);

        var actions = new WrapPanel();
        content.Children.Add(actions);

        Button LinkButton(string text, string visibleWhen, string command)
        {
            var button = new Button
            {
                Content = text,
                Margin = new Thickness(0, 0, 10, 0),
            };
            button.Classes.Add("link");
            button.Bind(Visual.IsVisibleProperty, new Binding(visibleWhen));
            // The entry's DataContext is the review item, so the command is looked up on the
            // DataContext of the nearest enclosing UserControl. That lets one command instance
            // serve every entry.
            button.Bind(Button.CommandProperty, new Binding("DataContext." + command)
            {
                RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor)
                {
                    AncestorType = typeof(UserControl),
                },
            });
            // An empty binding passes the entry's own DataContext, so the shared command knows
            // which comment it acts on.
            button.Bind(Button.CommandParameterProperty, new Binding());
            return button;
        }

        actions.Children.Add(LinkButton("Reply", "CanReply", "ReplyToThreadCommand"));
        // Resolve and Reopen run the same toggle command. Only the CanResolve and CanUnresolve flags
        // decide which label is shown.
        actions.Children.Add(LinkButton("Resolve", "CanResolve", "ResolveThreadCommand"));
        actions.Children.Add(LinkButton("Reopen", "CanUnresolve", "ResolveThreadCommand"));
        actions.Children.Add(LinkButton("Apply suggestion…", "CanApply", "ApplySuggestionCommand"));
        actions.Children.Add(LinkButton("Edit", "CanEdit", "EditReviewCommentCommand"));
        actions.Children.Add(LinkButton("Delete", "CanDelete", "DeleteReviewCommentCommand"));

        return root;
    }
}
