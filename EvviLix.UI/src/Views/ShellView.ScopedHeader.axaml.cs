namespace EvviLix.UI.Views;

using Avalonia.Controls;
using EvviLix.UI.Shell;

public partial class ShellView : UserControl, IDialogHost {
}
