using System;

namespace EvviLix.UI.Shell;

/// <summary>One row of a section. <c>Sub</c> varies by section: a thread/chat row has
/// its repository underneath, a review row the long name, a notification its
/// target. <c>Open</c> sends the caller to where the row lives, which is the whole
/// point of the pane: all it does is show work and point at it.</summary>
public sealed record MyWorkRowVm(string Text, string Sub, Action Open);
