using Avalonia.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using EvviLix.Client;
using EvviLix.UI.Controls;

namespace EvviLix.UI.Shell;

/// <summary>A work item row (Items screen).</summary>
public sealed partial class ItemRowVm : ObservableObject
{
    public ItemRowVm(WorkItem i)
    {
        I = i;
        // The generated properties are non-nullable, so they start at the no-agent brush and
        // weight.
        agent = "";
        agentTip = "";
        agentBrush = Native.Dim;
        agentWeight = FontWeight.Normal;
    }

    public WorkItem I { get; }
    public string Number     => $"#{I.Number}";
    public string Kind       => I.Kind;
    public string Title      => I.Title;
    public string State      => I.State;
    public IBrush StateBrush => Native.ItemState(I.State);
    public string Severity   => I.Severity;
    /// <summary>
    /// Only critical and major show in red.
    /// </summary>
    public IBrush SeverityBrush => I.Severity is "critical" or "major" ? Native.Error : Native.Ink;
    public string Assignee   => I.Assignee;
    public string Changes    => I.Changes.Count == 0 ? "" : string.Join(" ", I.Changes.Select(c => $"@{c}"));
    /// <summary>
    /// Zero docs shows blank rather than "0".
    /// </summary>
    public string Docs       => I.Docs.Count == 0 ? "" : I.Docs.Count.ToString();
    public string Labels     => string.Join(", ", I.Labels);
    public string Updated    => Time.Relative(I.UpdatedNs);
    /// <summary>Raw nanoseconds, for ordering.</summary>
    public long UpdatedOrder => I.UpdatedNs;
    /// <summary>
    /// Sort by this, because the "#10" text sorts before "#9".
    /// </summary>
    public ulong NumberOrder => I.Number;
    /// <summary>Where it came into being. "server" for the server's own.</summary>
    public string Scope      => I.Scope.Length == 0 ? "server" : I.Scope;

    /// <summary>The agent working this item on this computer, or null.</summary>
    public AgentWork? Work { get; private set; }

    /// <summary>
    /// Line and tip depend on now, so their text changes only when this is called again.
    /// </summary>
    public void SetWork(AgentWork? work, DateTime now)
    {
        // Work raises no change notice; only the generated properties below do.
        Work = work;
        Agent      = work?.Line(now) ?? "";
        AgentTip   = work?.Tip(now) ?? "No agent on this computer works on this issue";
        AgentBrush = AgentInk(work);
        // Bold only while the agent is working.
        AgentWeight = work is not null && work.Working ? FontWeight.SemiBold : FontWeight.Normal;
    }

    /// <summary>The agent's colour. Running takes green; waiting or stopped
    /// takes the signal colour; ready for review takes the accent; merged
    /// takes the ok colour; anything else stays dim.</summary>
    public static IBrush AgentInk(AgentWork? work) => work is null ? Native.Dim
        : work.Working ? StatusIcon.Green
        : work.State is "Waiting for input" or "Needs attention" or "Needs resolution" or "Interrupted" or "Stopped"
            ? Native.Signal
        : work.State == "Ready for review" ? Native.Accent
        : work.State == "Merged" ? Native.Ok
        : Native.Dim;

    // What this computer's agent is doing with the item; empty when no
    // agent here works on it.
    [ObservableProperty] private string agent;
    [ObservableProperty] private string agentTip;
    [ObservableProperty] private IBrush agentBrush;
    [ObservableProperty] private FontWeight agentWeight;
}
