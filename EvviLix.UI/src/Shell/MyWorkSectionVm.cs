using System.Collections.Generic;
using Avalonia.Media;

namespace EvviLix.UI.Shell;

/// <summary>One band of the pane. Empty sections still render, saying so: a
/// people sees where work stood and sees it is empty, which is not the same as the
/// section having failed to load.</summary>
public sealed record MyWorkSectionVm(string Title, bool NeedsAction, List<MyWorkRowVm> Rows)
{
    /// <summary>
    /// Count is text ready for display; Empty and Any are always complements of each other.
    /// </summary>
    public string Count => Rows.Count.ToString();

    public bool Empty => Rows.Count == 0;

    public bool Any => Rows.Count > 0;

    /// <summary>Yours to act on counts in colour, work that is merely in flight
    /// does not: the same split the notification badge draws, for the same
    /// reason, so two places never tell the people different things about what
    /// is waiting for them.</summary>
    public IBrush CountBrush => Rows.Count == 0 ? Native.Dim
        : NeedsAction ? Native.Signal : Native.Accent;

    /// <summary>
    /// A zero-row section dims its title as well as its count, matching the Dim case of CountBrush.
    /// </summary>
    public IBrush TitleBrush => Rows.Count == 0 ? Native.Dim : Native.Ink;
}
