using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Media;

namespace EvviLix.UI.Views
{
    public partial class ShellView : UserControl, IDialogHost
    {
        private static Button BuildMyWorkRowButton()
        {
            var button = new Button
            {
                Padding = new Thickness(52, 2, 8, 2)
            };
            button.Classes.Add("nav");
            button.Bind(ToolTip.TipProperty, new Binding("Sub"));
            button.Bind(Button.CommandProperty, new Binding("DataContext.OpenMyWorkRowCommand")
            {
                RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor)
                {
                    AncestorType = typeof(UserControl)
                }
            });
            button.Bind(Button.CommandParameterProperty, new Binding());

            var text = new TextBlock
            {
                TextTrimming = TextTrimming.CharacterEllipsis,
                FontSize = 11.5
            };
            text.Bind(TextBlock.TextProperty, new Binding("Text"));
            button.Content = text;

            return button;
        }
    }
}
