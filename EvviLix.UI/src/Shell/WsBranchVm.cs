using Avalonia.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using EvviLix.Client;

namespace EvviLix.UI.Shell;

/// <summary>
/// One checked-out branch as the Workspaces panel shows it. A thread is shown by
/// its thread name rather than by its branch text, and says what it is doing and
/// that its chat list is one click away.
/// </summary>
public sealed partial class WsBranchVm(string name, string head, bool isCurrent, bool isThread)
    : ObservableObject
{
    public string Name { get; } = name;

    /// <summary>What the row reads: the thread name for a thread, otherwise the
    /// branch name itself.</summary>
    public string Label => isThread ? ShellViewModel.ThreadLabel(Name) : Name;

    public string Head { get; } = head;
    public bool IsCurrent { get; } = isCurrent;
    public bool IsThread { get; } = isThread;
    public bool IsBranch => !isThread;

    public string Marker => IsCurrent ? "✓" : "";

    public FontWeight Weight => IsCurrent ? FontWeight.SemiBold : FontWeight.Normal;
    public IBrush Ink => IsCurrent ? Native.Accent : Native.Ink;
    public string CurrentNote => IsCurrent ? "workspace is here" : "";
    public string BranchTip => IsCurrent ? $"The workspace is on {Name}" : $"Switch the workspace to {Name}";

    /// <summary>
    /// StatusText, StatusBrush and StatusWeight are all computed from status, so each must be named
    /// here or its binding stays stale when the status changes.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(StatusText), nameof(StatusBrush), nameof(StatusWeight))]
    private ChatStatus status;

    [ObservableProperty] private string lightTip = "";

    /// <summary>Same phrase the queues panel uses for that status, so the two
    /// places never word a thread differently.</summary>
    public string StatusText => ThreadStatus.Label(Status);

    public IBrush StatusBrush => ThreadStatus.Brush(Status);

    /// <summary>Yours-to-act words, the rest stay light, the weight the queues row
    /// makes the same cut with.</summary>
    public FontWeight StatusWeight => ThreadStatus.NeedsYou(Status) ? FontWeight.SemiBold : FontWeight.Normal;

    public void SetActivity(ThreadState a)
    {
        Status = a.Status;
        // The tip is built from Label, so a thread is named by its thread name rather than by its
        // branch text.
        LightTip = ThreadStatus.Tip(Label, a);
    }
}
