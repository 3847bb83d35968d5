/*
 * Admin view-model members, grouped by tab. The server tab holds commands, a running flag and
 * state text with a brush, key/value collections, discovery status, local settings and a log
 * string. The users tab holds commands for creating and editing users.
 */
using System.Collections.ObjectModel;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace EvviLix.UI.Shell;

public partial class AdminViewModel
{
    public int Tab { get; set; }

    // ---- Server tab ----
    public IAsyncRelayCommand StartServerCommand { get; } = null!;
    /// <summary>
    /// Has no storage of its own and is always the negation of ServerUp at the moment it is read.
    /// </summary>
    public bool ServerDown => !ServerUp;
    public IAsyncRelayCommand StopServerCommand { get; } = null!;
    public bool ServerUp { get; set; }
    public IAsyncRelayCommand RestartServerCommand { get; } = null!;
    public IAsyncRelayCommand LoadCommand { get; } = null!;
    public string ServerState { get; set; } = "";
    public IBrush ServerBrush { get; set; } = null!;
    /// <summary>
    /// Get-only and created once, so callers change the contents and never replace the instance
    /// that the view is bound to.
    /// </summary>
    public ObservableCollection<KeyValue> Facts { get; } = new();
    public ObservableCollection<KeyValue> Counts { get; } = new();
    public ObservableCollection<KeyValue> Storage { get; } = new();
    public string DiscoveryToggleText { get; set; } = "";
    public IAsyncRelayCommand ToggleDiscoveryCommand { get; } = null!;
    public bool DiscoveryKnown { get; set; }
    public IAsyncRelayCommand DiscoverySettingsCommand { get; } = null!;
    public string DiscoveryState { get; set; } = "";
    public IBrush DiscoveryBrush { get; set; } = null!;
    public string DiscoveryDetail { get; set; } = "";
    public ObservableCollection<KeyValue> DiscoveryFacts { get; } = new();
    public string LocalNote { get; set; } = "";
    public string LocalRoot { get; set; } = "";
    public string LocalListen { get; set; } = "";
    public string ServerLog { get; set; } = "";

    // ---- Users tab ----
    public IAsyncRelayCommand NewUserCommand { get; } = null!;
    public IAsyncRelayCommand EditUserCommand { get; } = null!;
}
