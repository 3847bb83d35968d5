/*
 * Holds one repo row's binding choices (folder, branch, mode, pin) for the owning NewWorkspaceVm.
 * Every change is reported back through owner.Recompute, except a branch set through SetBranch,
 * which the quiet flag keeps silent. A mode change also raises IsPinned and HasBranch so the view
 * can swap between branch and pin inputs.
 */
using System.Collections.Generic;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;

namespace EvviLix.UI.Shell;

/// <summary>One repo in the step-2 list, and what it will bind as.</summary>
public sealed partial class ArrangeRowVm : ObservableObject
{
    private readonly NewWorkspaceVm owner;

    public ArrangeRowVm(NewWorkspaceVm owner, string repo, string name, List<string> branches, string branch)
    {
        this.owner = owner;
        Repo = repo;
        Name = name;
        Branches = branches;
        this.branch = branch;
        // The backing fields are set directly, so building a row raises no change callbacks and
        // never calls owner.Recompute. The folder starts out as the repo name.
        folder = name;
    }

    public string Repo { get; }
    public string Name { get; }
    public List<string> Branches { get; }
    public List<string> ModeOptions => NewWorkspaceVm.Modes;

    /// <summary>
    /// IsPinned and HasBranch are exact opposites: any mode other than "Pinned" counts as having a
    /// branch.
    /// </summary>
    public bool IsPinned => Mode == "Pinned";
    public bool HasBranch => Mode != "Pinned";

    [ObservableProperty] private string folder;
    [ObservableProperty] private string branch;
    private bool quiet;

    /// <summary>Set the branch without taking it to be a hand pick.</summary>
    internal void SetBranch(string b)
    {
        // A branch missing from Branches is ignored, and the current branch stays as it was.
        if (!Branches.Contains(b)) return;
        // quiet is true only while the assignment runs, so OnBranchChanged skips Recompute for
        // this one set.
        quiet = true; Branch = b; quiet = false;
    }

    partial void OnFolderChanged(string value) => owner.Recompute();
    partial void OnBranchChanged(string value) { if (!quiet) owner.Recompute(); }

    [ObservableProperty] private string mode = "Lockstep";
    [ObservableProperty] private string pin = "";
    /// <summary>
    /// IsPinned and HasBranch are computed from Mode and aren't generated properties, so their
    /// change notices are raised here by hand before recomputing.
    /// </summary>
    partial void OnModeChanged(string value)
    {
        OnPropertyChanged(nameof(IsPinned));
        OnPropertyChanged(nameof(HasBranch));
        owner.Recompute();
    }
    partial void OnPinChanged(string value) => owner.Recompute();
}
