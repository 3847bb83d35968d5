namespace EvviLix.Client;

/// <summary>
/// The operator's chosen debugger.
/// </summary>
/// <param name="Preset">The chosen preset.</param>
/// <param name="Path">Executable path.</param>
/// <param name="Args">Extra launch arguments.</param>
public sealed record ToolConfig(string Preset, string Path, string Args);

/// <summary>
/// A tool preset resolved to the program and arguments it stands for.
/// </summary>
public sealed record ResolvedTool(string Preset, string Name, string Program, string Args, bool Auto);
