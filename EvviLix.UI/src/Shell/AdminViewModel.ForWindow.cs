/*
 * Holds the admin console's state: the owning window, one observable collection of rows per pane,
 * and the selected row per pane. The toolkit generates change-notifying properties from the
 * attributed fields.
 */
using System.Collections.ObjectModel;
using Avalonia.Controls;
using Avalonia.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using EvviLix.Client;

namespace EvviLix.UI.Shell;

/// <summary>The native Administration console. One window, four panes (Users / Depots &amp; Repos /
/// Locks / Audit).</summary>
public sealed partial class AdminViewModel : ObservableObject
{
    private readonly Window _window;

    [ObservableProperty] private string? usersHeader;
    [ObservableProperty] private UserRowVm? selectedUser;
    [ObservableProperty] private RepoAdminRowVm? selectedRepo;
    [ObservableProperty] private LockRowVm? selectedLock;

    public ObservableCollection<UserRowVm> Users { get; }
    public ObservableCollection<RepoAdminRowVm> Repos { get; }
    public ObservableCollection<LockRowVm> Locks { get; }
    public ObservableCollection<AuditRowVm> Audit { get; }

    public AdminViewModel(Window window)
    {
        _window = window;
        // The collections are assigned only here and exposed get-only, so bindings keep the same
        // instances while their contents change.
        Repos = new ObservableCollection<RepoAdminRowVm>();
        Locks = new ObservableCollection<LockRowVm>();
        Users = new ObservableCollection<UserRowVm>();
        Audit = new ObservableCollection<AuditRowVm>();
    }
}
