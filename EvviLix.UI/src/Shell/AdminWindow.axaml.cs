/*
 * Code-behind for the admin window, plus read-only row view models that turn client records into
 * display strings. The view model is created on Loaded with the window itself, and the navigation
 * handlers only change the section title. Each row copies its record once in its constructor.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using EvviLix.Client;

namespace EvviLix.UI.Shell;

public partial class AdminWindow : Window
{
    public AdminWindow() => InitializeComponent();
    private void OnLoaded(object? s, RoutedEventArgs e) => DataContext = new AdminViewModel(this);
    private void NavUsers(object? s, RoutedEventArgs e) => Section.Text = "USERS";
    private void NavRepos(object? s, RoutedEventArgs e) => Section.Text = "DEPOTS & REPOS";
    private void NavLocks(object? s, RoutedEventArgs e) => Section.Text = "LOCKS";
    private void NavAudit(object? s, RoutedEventArgs e) => Section.Text = "AUDIT";
}

public partial class UserRowVm : ObservableObject
{
    public string Name { get; }
    /// <summary>
    /// Recomputed on each read by passing the Role string ("super" or "user") to
    /// AdminPolicy.IsAdmin.
    /// </summary>
    public FontWeight Weight => Model.UserControl.AdminPolicy.IsAdmin(Role) ? FontWeight.SemiBold : FontWeight.Normal;
    public string? FullName { get; }
    public string? Email { get; }
    public string Role { get; }
    public string State { get; }
    public IBrush? StateBrush { get; }
    public string LastLogin { get; }
    public string Sessions { get; }
    public string Locks { get; }

    public UserRowVm(UserSummary u)
    {
        Name = u.User; FullName = u.Full_Name; Email = u.Email;
        // Only exactly 1 counts as administrator; any other value gives "user".
        Role = u.Administrator == 1 ? "super" : "user";
        bool disabled = u.Disabled == 1, locked = u.Locked == 1;
        // Disabled takes precedence, so a user with both flags set to 1 shows "disabled".
        State = disabled ? "disabled" : locked ? "locked" : "active";
        // Null when there is no current application or the resource is missing or not a brush.
        StateBrush = Application.Current?.FindResource(disabled || locked ? "DangerBrush" : "SuccessBrush") as IBrush;
        LastLogin = u.Last_Login ?? "never";
        Sessions = u.Sessions.ToString();
        Locks = u.Locks.ToString();
    }
}

public partial class RepoAdminRowVm : ObservableObject
{
    public string Path { get; }
    [ObservableProperty] private string? depotDescription;
    [ObservableProperty] private string? created;

    public RepoAdminRowVm(RepoSummary r)
    {
        // Assigns the backing fields directly, so no change notification is raised during
        // construction.
        Path = r.Repo; depotDescription = r.Description; created = r.Created;
    }
}

public partial class LockRowVm : ObservableObject
{
    public string Where { get; }
    public string Path { get; }
    public string User { get; }
    public string Since { get; }
    public string? Comment { get; }
    public LockRowVm(LockInfo l)
    {
        Where = l.File; Path = l.File; User = l.User; Since = l.Date; Comment = l.Comment;
    }
}

public partial class AuditRowVm : ObservableObject
{
    public string Number { get; }
    public string When { get; }
    public string Who { get; }
    public string Action { get; }
    public string Scope { get; }
    public string Detail { get; }
    public AuditRowVm(AuditEntry e)
    {
        // A NeadMsg of 42 gives "#42"; a value that is not an int gives an empty string.
        Number = e.NeadMsg is int n ? "#" + n : ""; When = e.Date; Who = e.Usr;
        // A null Depot or Information becomes an empty string.
        Action = e.Action; Scope = e.Depot ?? ""; Detail = e.Information ?? "";
    }
}
