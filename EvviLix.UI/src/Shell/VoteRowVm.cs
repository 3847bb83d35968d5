/*
 * Formats a review vote or comment into display strings and brushes, each record reading straight
 * from the value it wraps.
 */
using Avalonia.Media;
using EvviLix.Client;

namespace EvviLix.UI.Shell;

/// <summary>One reviewer's vote (Reviews screen).</summary>
public sealed record VoteRowVm(ReviewVote V)
{
    public string User    => V.User;
    /// <summary>
    /// Any vote other than approve or reject reads as Pending; a stale approve at iteration 2 gives
    /// "Approved (iteration 2, stale)".
    /// </summary>
    public string Vote    => (V.Vote switch { "approve" => "Approved", "reject" => "Rejected",
                                              _ => "Pending" })
                             + (V.Stale ? $" (iteration {V.Iteration}, stale)" : "");
    /// <summary>
    /// A stale vote is dimmed whatever it says.
    /// </summary>
    public IBrush VoteBrush => V.Stale ? Native.Dim : V.Vote switch
    {
        "approve" => Native.Ok, "reject" => Native.Error, _ => Native.Dim,
    };
    public string Role    => V.Role;
    public string Comment => V.Comment;
    public string When    => V.TimeNs <= 0 ? "" : Time.Relative(V.TimeNs);
}

/// <summary>One review comment (Reviews screen).</summary>
public sealed record CommentRowVm(ReviewComment C)
{
    public string User     => C.User;
    public string Text     => C.Text;
    public string When     => Time.Relative(C.TimeNs);
    /// <summary>
    /// A path with no line shows the path alone; no path gives an empty anchor.
    /// </summary>
    public string Anchor   => C.Path is null ? "" : C.Line is { } line ? $"{C.Path}:{line}" : C.Path;
    public bool   HasAnchor => C.Path is not null;
}
