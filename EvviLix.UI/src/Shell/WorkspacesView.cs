/*
 * Row view models list agent workspaces grouped by server and, for one workspace, its
 * folder-to-repo mappings. Each property turns the constructor arguments into display text or a
 * brush.
 */
using EvviLix.Client;

namespace EvviLix.UI.Shell;

public sealed record WsGroupVm(string Server, List<WorkspaceRowVm> Rows);

public sealed class WorkspaceRowVm(AgentWorkspace w, bool current, bool onThisServer)
{
    public AgentWorkspace W => w;
    public bool IsCurrent => current;
    public bool OnThisServer => onThisServer;
    public string Name => w.Name;
    public string Root => w.Root;
    public string Kind => w.IsMulti ? $"{w.Mappings.Count} repos" : "1 repo";
    /// <summary>
    /// Each mapping shows its pin if it has one. A lockstep mapping on the workspace's lockstep
    /// branch shows no branch, and any other mapping shows "▸ branch".
    /// </summary>
    public string Repos => !w.IsMulti ? w.Repo : string.Join("   ", w.Mappings.Select(m =>
        $"{m.Folder} ← {m.Repo}{(m.Pin is { } p ? $" @{p} pinned" : m.Lockstep && m.Branch == w.Lockstep ? "" : " ▸ " + m.Branch)}"));
    public string BranchText => !w.IsMulti ? "▸ " + w.Branch : w.Lockstep is { } l ? "lockstep ▸ " + l : "no lockstep";
    public string Warning => w.OutOfLockstep is { Count: > 0 } o ? "out of lockstep: " + string.Join(", ", o) : "";
    public bool HasWarning => Warning.Length > 0;
    /// <summary>
    /// This is empty when Opened is null; e.g. Opened 3, Conflicts 0, Behind 1 gives "3 opened · 1
    /// repo out of date".
    /// </summary>
    public string Counts => w.Opened is not null ? $"{w.Opened} opened" + (w.Conflicts > 0 ? $" · {w.Conflicts} conflicts" : "") +
        (w.Behind > 0 ? $" · {w.Behind} {(w.Behind == 1 ? "repo" : "repos")} out of date" : " · up to date") : "";
    public Avalonia.Media.IBrush CountsBrush => w.Conflicts > 0 || w.Behind > 0 ? Native.Signal : Native.Dim;
    public string Marker => current ? "●" : "";
}

public sealed class MappingRowVm(WsMapping m, MappingState? s, string? lockstep)
{
    public WsMapping M => m;
    public string Folder => m.Folder.Length == 0 ? "(root)" : m.Folder;
    public string RepoBranch => m.Pin is { } p ? $"{m.Repo} @{p}" : m.Repo + " ▸ " + m.Branch;
    /// <summary>
    /// A pin wins over out-of-lockstep, which wins over the lockstep flag. "own branch" appears
    /// only when a state or a lockstep branch is given; otherwise the text is empty.
    /// </summary>
    public string Mode => m.Pin is not null ? "pinned" : s?.OutOfLockstep == true ? "out of lockstep" : m.Lockstep ? "lockstep" : s is not null || lockstep is not null ? "own branch" : "";
    public Avalonia.Media.IBrush ModeBrush => s?.OutOfLockstep == true ? Native.Signal : m.Lockstep ? Native.Accent : Native.Dim;
    public string State => s is { } ms ? (ms.SyncedChange is { } c ? $"have @{c}" : "empty") + (ms.Opened > 0 ? $" · {ms.Opened} opened" : "") + (ms.Merging is { } mg ? " · merging " + mg : "") : "";
}
