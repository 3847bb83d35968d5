using Avalonia.Controls;

namespace EvviLix.UI.Shell;

/// <summary>The Administration pane; its DataContext is ShellViewModel.Admin.</summary>
public partial class AdminView : UserControl
{
    public AdminView()
    {
        InitializeComponent();
    }
}
