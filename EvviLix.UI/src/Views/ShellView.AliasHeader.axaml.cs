using EvviLix.UI.Controls;
using EvviLix.UI.Shell;
using UserControl = Avalonia.Controls.UserControl;

namespace EvviLix.UI.Views;

public partial class ShellView : UserControl, IDialogHost
{
}
