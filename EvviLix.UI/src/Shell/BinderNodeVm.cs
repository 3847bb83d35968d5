/*
 * A view model for one node of the binder tree, whose children load lazily. Expanding a node that
 * isn't Loaded runs its LoadChildren delegate. A Placeholder child gives an unloaded node an
 * expander until the load replaces it. The chat status drives the text, brush and weight shown
 * through ThreadStatus, and SetActivity updates the status and tooltip together. Kind picks the
 * glyph name and the strong styling.
 */
using System;
using System.Collections.ObjectModel;
using System.Threading.Tasks;
using Avalonia.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using EvviLix.Client;
using EvviLix.UI.Binder;

namespace EvviLix.UI.Shell;

/// <summary>One line of the binder workbench: a depot, a section within
/// one, a repo, a branch, or the archived separator.</summary>
public sealed partial class BinderNodeVm : ObservableObject
{
    public required NodeKind Kind { get; init; }
    public required string Title { get; init; }
    public string Dir { get; init; } = "";
    public string Lens { get; init; } = "source";
    public DocumentLibrary? MountLibrary { get; set; }
    public string? Repo { get; init; }
    public string? Branch { get; init; }
    public BinderNodeDef? Def { get; init; }
    public BinderSectionDef? Section { get; init; }

    public bool Loaded { get; set; }
    /// <summary>Fills <see cref="Children"/> on first expand.</summary>
    public Func<BinderNodeVm, Task>? LoadChildren { get; init; }

    public ObservableCollection<BinderNodeVm> Children { get; } = new();

    [ObservableProperty] private bool isExpanded;

    partial void OnIsExpandedChanged(bool value)
    {
        // The load task is discarded, and Loaded is not set here. Until the delegate or its caller
        // sets Loaded, each expand calls LoadChildren again.
        if (value && !Loaded && LoadChildren != null)
            _ = LoadChildren(this);
    }

    /// <summary>Stand-in child forcing a twisty; Load replaces it.</summary>
    public static BinderNodeVm Placeholder() => new() { Kind = NodeKind.Folder, Title = "…", Loaded = true };

    /// <summary>
    /// Any node titled exactly "…" counts as a placeholder, not just one built by Placeholder. The
    /// placeholder is marked Loaded, so expanding it never triggers a load.
    /// </summary>
    public bool IsPlaceholder => Title == "…";

    [ObservableProperty] private string note = "";

    [ObservableProperty] private bool showMountActions;

    /// <summary>
    /// Changing Mounted also refreshes MountActionLabel, so the button switches between "Mount
    /// library…" and "Open folder".
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(MountActionLabel))]
    private bool mounted;

    public string MountActionLabel => Mounted ? "Open folder" : "Mount library…";

    /// <summary>
    /// One status change raises all three derived display properties, which keeps the label, colour
    /// and weight in step.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(StatusText), nameof(StatusBrush), nameof(StatusWeight))]
    private EvviLix.Client.ChatStatus status;

    public string StatusText => ThreadStatus.Label(Status);
    public Avalonia.Media.IBrush StatusBrush => ThreadStatus.Brush(Status);
    public Avalonia.Media.FontWeight StatusWeight => ThreadStatus.NeedsYou(Status)
        ? Avalonia.Media.FontWeight.SemiBold : Avalonia.Media.FontWeight.Normal;

    [ObservableProperty] private string lightTip = "";

    /// <summary>
    /// The status and the tooltip are set together from the same ThreadState, so they can't drift
    /// apart.
    /// </summary>
    public void SetActivity(ThreadState a)
    {
        Status = a.Status;
        LightTip = ThreadStatus.Tip(Title, a);
    }

    /// <summary>Every kind but a desk.</summary>
    public bool Shown => Kind != NodeKind.Desk;

    /// <summary>
    /// Threads and Archived share one glyph. Folder and any kind not listed fall back to "folder".
    /// </summary>
    public string GlyphKind => Kind switch
    {
        NodeKind.Program => "program",
        NodeKind.Section => "section",
        NodeKind.Library => "library",
        NodeKind.Repo => "repo",
        NodeKind.Branch => "branch",
        NodeKind.Threads or NodeKind.Archived => "threads",
        NodeKind.Admin => "admin",
        NodeKind.Desk => "desk",
        _ => "folder",
    };

    /// <summary>
    /// Thread rows show no glyph, whatever their Kind.
    /// </summary>
    public bool ShowGlyph => !IsThread;

    public bool IsStrong => Kind is NodeKind.Program or NodeKind.Archived or NodeKind.Admin;

    public bool IsThread { get; init; }
}
