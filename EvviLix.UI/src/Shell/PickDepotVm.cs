/*
 * Tree nodes for picking repos. A depot holds its repos in an observable collection, and each node
 * carries observable visibility for filtering. Ticking or unticking a repo reports that repo to
 * the owning NewWorkspaceVm through Picked.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;

namespace EvviLix.UI.Shell;

/// <summary>A depot in the tree.</summary>
public sealed partial class PickDepotVm : ObservableObject
{
    private readonly string nm;
    private readonly string desc;

    public PickDepotVm(string name, string description)
    {
        nm = name;
        desc = description;
        Repos = new ObservableCollection<PickRepoVm>();
        // These fields are set directly, so a depot starts visible and expanded without raising
        // change notices.
        isVisible = true;
        isExpanded = true;
    }

    /// <summary>The double slash, the way the workbench shows a depot.</summary>
    public string Name => "//" + nm;
    public string Description => desc;
    public ObservableCollection<PickRepoVm> Repos { get; }

    [ObservableProperty] private bool isVisible;
    [ObservableProperty] private bool isExpanded;
}

/// <summary>A repo in the tree.</summary>
public sealed partial class PickRepoVm : ObservableObject
{
    private readonly NewWorkspaceVm owner;
    private readonly string pth;
    private readonly string nm;
    private readonly string dep;

    public PickRepoVm(NewWorkspaceVm owner, string path, string name, string depot)
    {
        this.owner = owner;
        pth = path;
        nm = name;
        dep = depot;
        // A repo starts visible and unpicked, and no Picked call happens during construction.
        isVisible = true;
    }

    public string Path => pth;
    public string Name => nm;
    public string Depot => dep;

    [ObservableProperty] private bool isPicked;

    /// <summary>
    /// Picked runs on both tick and untick and receives the row itself, so the owner has to read
    /// IsPicked to tell which one happened.
    /// </summary>
    partial void OnIsPickedChanged(bool value) => owner.Picked(this);

    [ObservableProperty] private bool isVisible;
}
