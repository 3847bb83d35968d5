using System.Text.Json;

namespace EvviLix.Client;

// ---------------- persistence ----------------

/// <summary>What the family remembers between runs: the summary model, the last
/// adapter (its settings go with it), and which adapters showed up once.</summary>
public sealed class AgentPreferences
{
    public List<CodingAgent> Connected { get; set; } = [];
    public CodingAgent? Summarizer { get; set; }
    public CodingAgent? LastAgent { get; set; }
    /// <summary>
    /// Keyed by agent, so each agent keeps its own last settings next to LastAgent.
    /// </summary>
    public Dictionary<CodingAgent, AgentSettings> LastSettings { get; set; } = new();
    public bool LastAutoApprove { get; set; }
    /// <summary>The opt-in one-at-a-time setting (on = serial).</summary>
    public bool Serial { get; set; }
}
