using System.Collections.Generic;

namespace EvviLix.Client;

/// <summary>Requested model + effort for the daemon flow (§3.1). <see cref="Model"/> empty
/// = server default ("auto"); <see cref="Effort"/> empty = model default.</summary>
public sealed record AgentSettings(string Model = "", string Effort = "");

/// <summary>A model the server says it can serve, with the effort levels it accepts
/// (§3.4). <see cref="Efforts"/> empty = the model has no user-selectable effort.</summary>
public sealed record AgentModel(string Name, List<string> Efforts);

/// <summary>
/// One stdout record from the agent flow (§3.1): a progress log (<c>"log"</c>), its
/// incremental reply text (<c>"text"</c>), or the final reply marker (<c>"final"</c>).
/// </summary>
public sealed record AgentOutput(string Kind, string Text, string Detail = "", string Id = "", string Outcome = "");
