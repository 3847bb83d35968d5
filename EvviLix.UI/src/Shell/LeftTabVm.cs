using Avalonia.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using EvviLix.Client;

namespace EvviLix.UI.Shell;

/// One chip in the left panel's tab strip.
public sealed partial class LeftTabVm : ObservableObject
{
    /// <summary>
    /// Mywork and server chips pass no root. A workspace chip's Key is its root, so open workspace
    /// chips need distinct roots for their keys to stay unique.
    /// </summary>
    public LeftTabVm(LeftTabKind kind, string title, string root = "")
    {
        Kind = kind;
        Root = root;
        this.title = title;
    }

    public LeftTabKind Kind { get; }

    /// The workspace root this chip owns its panel for; empty for mywork
    /// and server.
    public string Root { get; }

    /// A stable per-chip key: "mywork", "server", or the workspace root.
    public string Key => Kind switch
    {
        LeftTabKind.MyWork => "mywork",
        LeftTabKind.Server => "server",
        _ => Root,
    };

    /// MyWork and Server are always present; only workspace chips close.
    public bool Closable => Kind == LeftTabKind.Workspace;

    public string Tip => Kind switch
    {
        LeftTabKind.MyWork => "Everything that needs you: reviews, conflicts, out-of-date workspaces, work items, pending changes, shelves, check-outs",
        LeftTabKind.Server => "Every depot, repo and library on the server (the binder), and Administration",
        _ => "Workspace " + Title + " at " + Root,
    };

    [ObservableProperty]
    private string title;

    [ObservableProperty]
    private int badge;

    /// <summary>
    /// HasBadge is derived from Badge and is raised here so the badge shows or hides with the
    /// count.
    /// </summary>
    partial void OnBadgeChanged(int value) => OnPropertyChanged(nameof(HasBadge));

    public bool HasBadge => Badge > 0;

    [ObservableProperty]
    private bool warn;

    /// <summary>
    /// Warn changes only the badge colour; whether the badge shows still depends on Badge alone.
    /// </summary>
    partial void OnWarnChanged(bool value) => OnPropertyChanged(nameof(BadgeBrush));

    public IBrush BadgeBrush => Warn ? Native.Signal : Native.Dim;

    [ObservableProperty]
    private bool isSelected;
}
