/*
 * Immutable row record holding a name, glyph, version, and state text with its display brush.
 */
namespace EvviLix.UI.Shell;

public sealed record BoundRowVm(string Name, string Glyph, string Version, string State, Avalonia.Media.IBrush StateBrush);
