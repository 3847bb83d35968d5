using EvviLix.Client;

namespace EvviLix.UI.Shell;

/// <summary>
/// Pairs a listener with the workspace root used to edit or remove it.
/// </summary>
public sealed record ArtifactListenerRow(ArtifactMap Listener, string Root);
