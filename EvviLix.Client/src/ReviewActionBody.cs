namespace EvviLix.Client;

/// The review collaboration body — always JSON.
/// * merge → Title, and optionally Force (escape-hatch merge; the publisher
///           blocks the merge while required owners are missing).
public sealed record ReviewActionBody(
    string Action, // note|thread|resolve|unresolve|vote|publish|merge
    string Text = "",
    string? Path = null,
    uint? Line = null,
    uint? StartLine = null,
    string Side = "",
    uint? ReplyTo = null,
    uint? Comment = null,
    string? Suggestion = null,
    bool Force = false,
    string Title = "");
