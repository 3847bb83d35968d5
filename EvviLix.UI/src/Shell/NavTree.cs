using System.Collections.Generic;
using System.Linq;
using Avalonia.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using EvviLix.Client;

namespace EvviLix.UI.Shell;

/// One agent workspace, as the Navigation tab draws it: a row with its
/// live/last-synced state, and, expanded, its folder mappings. For a multi
/// workspace the row says how many repos it maps or that it is in lockstep;
/// for a repo one, the branch it is on.
public sealed partial class NavWsVm(AgentWorkspace w, bool isCurrent, bool isSelected, bool isExpanded) :
    ObservableObject
{
    public AgentWorkspace W { get; } = w;
    public string Root => W.Root;
    public string Name => W.Name;
    /// This connection is serving it: the live badge, and the live counts.
    public bool IsCurrent { get; } = isCurrent;
    /// Last row-selection (a click puts it under the editor; it may just be
    /// expanded, not clicked, so the two are drawn distinctly).
    public bool IsSelected { get; } = isSelected;

    /// <summary>
    /// Only expansion changes in place. IsCurrent and IsSelected are fixed at construction and
    /// never notify.
    /// </summary>
    [ObservableProperty]
    private bool isExpanded = isExpanded;

    /// <summary>
    /// Chevron, ShowLive and ShowMappings are all computed from IsExpanded and raise no change of
    /// their own. Without these raises, the view keeps the old chevron and section. Anything new
    /// derived from IsExpanded must be raised here too.
    /// </summary>
    partial void OnIsExpandedChanged(bool value)
    {
        OnPropertyChanged(nameof(Chevron));
        OnPropertyChanged(nameof(ShowLive));
        OnPropertyChanged(nameof(ShowMappings));
    }

    /// ▸ collapsed, ▾ expanded -- the chevron is what says "this opens".
    public string Chevron => IsExpanded ? "▾" : "▸";
    /// The live states are the current workspace's alone: for any other one
    /// the daemon has no live numbers, only last-sync state.
    public bool ShowLive => IsExpanded && IsCurrent;
    /// Any other workspace, expanded, shows its mappings instead.
    public bool ShowMappings => IsExpanded && !IsCurrent;

    /// "3 repos" / "lockstep" / "" -- no "not in lockstep" state here, which
    /// is the ⚡ badge and the strip chip, never the list.
    public string Mode =>
        !W.IsMulti ? "" : W.Lockstep is null ? $"{W.Mappings.Count} repos" : "lockstep";
    public bool HasMode => Mode.Length > 0;
    /// <summary>
    /// Drift is checked first, so an out-of-lockstep workspace shows Signal even when it has a
    /// lockstep branch.
    /// </summary>
    public IBrush ModeBrush =>
        W.OutOfLockstep is { Count: > 0 } ? Native.Signal :
        W.Lockstep is null ? Native.Dim : Native.Accent;

    /// The branch it is ON: for a multi workspace the defining lockstep
    /// branch (nothing without one), for a repo one its branch. Empty means
    /// no second cell is drawn.
    public string OnBranch =>
        W.IsMulti ? W.Lockstep is null ? "" : "▸ " + W.Lockstep : "▸ " + W.Branch;
    public bool HasOnBranch => OnBranch.Length > 0;
    /// Repo ▸ branch for a repo workspace, the lockstep branch (or nothing)
    /// for a multi one.
    public string Note => !W.IsMulti ? W.Repo + " ▸ " + W.Branch : (W.Lockstep ?? "");
    /// <summary>
    /// A workspace that has never synced (null) shows nothing, not "@".
    /// </summary>
    public string Have => W.Synced is { } s ? $"@{s}" : "";
    /// The red badge: opened + behind = "you should run update/sync" in one
    /// number, which is what the badge is FOR.
    public int Badge => (W.Opened ?? 0) + (W.Behind ?? 0);
    /// <summary>
    /// Missing counts add as zero: 2 opened and null behind give a badge of 2. Conflicts never add
    /// to the number.
    /// </summary>
    public bool HasBadge => Badge > 0;
    /// <summary>
    /// Conflicts and drift colour the badge without counting in it. Opened files alone leave it
    /// Dim: 3 opened, 0 behind draws "3" in Dim.
    /// </summary>
    public IBrush BadgeBrush => W.Conflicts is > 0 || W.Behind is > 0 || W.OutOfLockstep is { Count: > 0 }
        ? Native.Signal
        : Native.Dim;

    public FontWeight Weight => IsCurrent ? FontWeight.SemiBold : FontWeight.Normal;
    private static readonly IBrush SelBrush = Brush.Parse("#CCE4F7");
    public IBrush RowBrush => IsSelected ? SelBrush : Brushes.Transparent;
    /// <summary>
    /// Zero and null counts are both left out of the tip.
    /// </summary>
    public string Tip =>
        W.Name + " at " + W.Root +
        (W.Opened is > 0 ? $" · {W.Opened} opened" : "") +
        (W.Behind is > 0 ? $" · {W.Behind} behind" : "") +
        (W.Conflicts is > 0 ? $" · {W.Conflicts} conflicts" : "") +
        (IsCurrent ? " · current" : " · click to make current");

    /// The folder mappings, inline with the repo and the branch: for a repo
    /// workspace the one implicit root mapping with its branch, for a multi
    /// one its own mappings.
    public List<NavMapVm> Mappings =>
        (W.IsMulti ? W.Mappings : [new WsMapping(W.Repo, "", W.Branch, false, null)]).
            Select(m => new NavMapVm(W, m)).ToList();
}

/// One mapping row: the folder it syncs, the repo, and the branch or pin.
public sealed record NavMapVm(AgentWorkspace Workspace, WsMapping Mapping)
{
    /// The folder a mapping syncs, "(root)" for the workspace root.
    public string Folder => Mapping.Folder is { Length: > 0 } f ? f : "(root)";
    /// "repo ▸ branch": the branch this repo syncs; "repo @v123" under
    /// a pin.
    public string RepoBranch => Mapping.Pin is { } p ? $"{Mapping.Repo} @{p}" : Mapping.Repo + " ▸ " + Mapping.Branch;
}
