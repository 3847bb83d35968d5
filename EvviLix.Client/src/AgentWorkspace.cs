namespace EvviLix.Client;

/// <summary>The per-checkout agent config <c>.uvagent.json</c>. A single mapping (git-style,
/// kind "single"; <see cref="Root"/>/<see cref="Name"/>/<see cref="Repo"/>/<see cref="Branch"/> all
/// populated) or a bundle of several (kind "multi"; those four stay null and lockstep tells which
/// bundle it is). <see cref="Root"/> (absolute checkout path on this machine) is itself the key —
/// filed on the client <i>and</i> the server (workspaces table); the on-disk copy exists for the
/// listener and the status display. Headline fields (opened/conflicts/behind/synced) are written
/// by the agent after each run for `ws status`/`ws ls`.</summary>
public sealed record AgentWorkspace(string Root, string? Name, string? Repo, string? Branch, string Server)
{
    /// <summary>
    /// IsMulti compares this exactly against "multi", so any other value, including a different
    /// letter case, reads as single.
    /// </summary>
    public string Kind { get; init; } = "single";
    public string? Lockstep { get; init; }
    /// <summary>
    /// Starts empty. MappingFor matches Repo ignoring case and returns the first match, or null
    /// when no mapping matches.
    /// </summary>
    public List<WsMapping> Mappings { get; init; } = [];
    /// <summary>
    /// These stay null until the agent writes its headline counts after a run.
    /// </summary>
    public int? Opened { get; init; }
    public int? Conflicts { get; init; }
    public int? Behind { get; init; }
    public ulong? Synced { get; init; }
    /// <summary>multi mode: mapping names whose Synced has drifted from the group fence (last run didn't replay everywhere).</summary>
    public List<string>? OutOfLockstep { get; init; }

    [System.Text.Json.Serialization.JsonIgnore] public bool IsMulti => Kind == "multi";
    /// <summary>The mapping serving one repo (multi mode resolves a repo → folder).</summary>
    public WsMapping? MappingFor(string repo) => Mappings.FirstOrDefault(m => string.Equals(m.Repo, repo, StringComparison.OrdinalIgnoreCase));
}
