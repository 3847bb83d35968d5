using System;
using System.Linq;
using Avalonia;
using Avalonia.Media;
using EvviLix.Client;

namespace EvviLix.UI.Shell;

/// One event or comment in a conversation.
public sealed class ReviewEntryVm(ReviewComment c, Review r, string me, bool admin)
{
    public ReviewComment C { get; } = c;

    public bool IsEvent => C.Kind == "event";
    public bool IsVote => C.Kind is "approve" or "reject";
    /// <summary>
    /// A plain comment has an empty Kind. A kind other than "event", "approve", "reject" or empty
    /// is none of the three.
    /// </summary>
    public bool IsComment => C.Kind.Length == 0;
    public bool IsReply => C.ReplyTo is not null;
    public bool IsThread => C.IsThread;
    /// <summary>
    /// Replies indent 18; top-level entries get a zero thickness.
    /// </summary>
    public Thickness Indent => IsReply ? new Thickness(18, 0, 0, 0) : default;
    public string User => C.User;
    /// Relative time, with the edited mark, and the iteration a top-level
    /// comment was made at once the review has more than one.
    public string When => Time.Relative(C.TimeNs) +
        (C.EditedNs > 0 ? " · edited" : "") +
        (r.Iteration > 1 && C.Iteration > 0 && IsComment && !IsReply
            ? $" · iteration {C.Iteration}" : "");
    /// The text, role-dressed: a reject says "requested changes", an
    /// approval "approved", a comment says what it is.
    public string Text => IsVote ? (C.Kind == "approve" ? "approved" : "requested changes")
        + (C.Text.Length > 0 ? ": " + C.Text : "") : C.Text;
    /// <summary>
    /// An event is Dim whatever its kind.
    /// </summary>
    public IBrush TextBrush => IsEvent ? Native.Dim : C.Kind switch
    {
        "reject" => Native.Error,
        "approve" => Native.Ok,
        _ => Native.Ink,
    };
    /// "editor/X.cs:42-45": where the thread sits, old-side tagged; the bare
    /// path when there is no line. A reply has no anchor of its own (the
    /// thread root has it).
    public string Anchor => IsReply || C.Path is not { } p ? ""
        : C.Line is not { } line ? p
        : $"{p}:{(C.StartLine is { } s ? $"{s}-" : "")}{line}{(C.Side == "old" ? " (before)" : "")}";
    public bool HasAnchor => Anchor.Length > 0;
    /// "Open" / "Resolved by X" -- only a thread has the state.
    public string State => IsThread ? (C.Resolved ? "Resolved by " + C.ResolvedBy : "Open") : "";
    /// <summary>
    /// This is evaluated for non-threads as well and only means something where HasState holds.
    /// </summary>
    public IBrush StateBrush => C.Resolved ? Native.Ok : Native.Signal;
    public bool HasState => State.Length > 0;
    /// The raw text of a suggestion.
    public string Suggestion => C.Suggestion ?? "";
    /// <summary>
    /// This tests for null, so an empty suggestion still shows the suggestion block.
    /// </summary>
    public bool HasSuggestion => C.Suggestion is not null;
    /// "Suggested change" for an open one; "Suggested change · applied as
    /// @17" once applied; with context, its first line is quoted (cut at
    /// 50 characters): "Suggested change (replaces: ...)".
    public string SuggestionHeader => C.Applied is { } v ? $"Suggested change · applied as @{v}"
        : C.Context is { } ctx ? "Suggested change (replaces: " + First(ctx) + ")"
        : "Suggested change";
    /// <summary>
    /// Only top-level comments take replies, which keeps nesting one level deep.
    /// </summary>
    public bool CanReply => IsComment && !IsReply && r.IsLive;
    public bool CanResolve => IsThread && !C.Resolved && r.IsLive;
    public bool CanUnresolve => IsThread && C.Resolved && r.IsLive;
    /// Apply a suggestion into the reviewed workspace: live PRs only, the
    /// author or an admin only, and only while it is not yet applied.
    public bool CanApply => HasSuggestion && C.Applied is null && r.IsPr && r.IsLive
        && (r.Author == me || admin);
    /// <summary>
    /// Editing is the author's alone; unlike deletion, admin gives no override.
    /// </summary>
    public bool CanEdit => IsComment && C.User == me && r.IsLive;
    /// Own comment (or an admin) with no reply to it.
    public bool CanDelete => IsComment && (C.User == me || admin) && r.IsLive
        && !r.Comments.Any(x => x.ReplyTo == C.Id);

    private static string First(string s)
    {
        var line = s.Split('\n')[0];
        // A 60-character line shows its first 50 plus "…". A line of exactly 50 is left whole.
        return line.Length > 50 ? line[..50] + "…" : line;
    }
}

/// One exit-check line.
public sealed record CheckRowVm(ReviewCheck C)
{
    /// <summary>
    /// A failing optional check shows a Dim "·", so only a failing required check reads as an
    /// error.
    /// </summary>
    public string Mark => C.Ok ? "✓" : C.Required ? "✗" : "·";
    public IBrush Brush => C.Ok ? Native.Ok : C.Required ? Native.Error : Native.Dim;
    public string Text => C.Text;
}
