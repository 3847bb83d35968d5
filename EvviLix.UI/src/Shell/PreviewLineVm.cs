/*
 * An immutable preview row holding the tree text, description, mode, mode brush and root flag.
 */
using Avalonia.Media;

namespace EvviLix.UI.Shell;

public sealed record PreviewLineVm(string Tree, string What, string Mode, IBrush ModeBrush, bool IsRoot);
