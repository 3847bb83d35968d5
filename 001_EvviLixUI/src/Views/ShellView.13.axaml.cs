using Avalonia.Controls;

namespace EvviLix.UI.Views;

public partial class ShellView : UserControl, IDialogHost
{
}
