using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Markup.Xaml;

namespace EvviLix.UI.Views;

public partial class ShellView : UserControl, IDialogHost
{
}
