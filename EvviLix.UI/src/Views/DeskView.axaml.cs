/*
 * Forwards taps on four data grids to the shell view model's matching open command, passing the
 * tapped grid's selected row as the parameter.
 */
using Avalonia.Controls;
using Avalonia.Input;
using EvviLix.UI.Shell;

namespace EvviLix.UI.Views;

public partial class DeskView : UserControl
{
    public DeskView() => InitializeComponent();

    /// <summary>
    /// Null unless DataContext is a ShellViewModel, and then every tap handler does nothing.
    /// </summary>
    private ShellViewModel? Vm => DataContext as ShellViewModel;

    /// <summary>
    /// A sender that isn't a DataGrid, or a row of another type, passes null.
    /// </summary>
    private void ReviewOpen(object? s, TappedEventArgs e) => Vm?.OpenDeskReviewCommand.Execute((s as DataGrid)?.SelectedItem as ReviewRowVm);

    private void ShelfOpen(object? s, TappedEventArgs e) => Vm?.OpenDeskShelfCommand.Execute((s as DataGrid)?.SelectedItem as ShelfRowVm);

    private void ItemOpen(object? s, TappedEventArgs e) => Vm?.OpenDeskItemCommand.Execute((s as DataGrid)?.SelectedItem as ItemRowVm);

    private void LockOpen(object? s, TappedEventArgs e) => Vm?.OpenDeskLockCommand.Execute((s as DataGrid)?.SelectedItem as LockRowVm);
}
