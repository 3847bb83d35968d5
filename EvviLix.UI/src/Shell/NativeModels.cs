/*
 * Wraps client shelf and review records as read-only row view models. Their display strings and
 * state brushes are recomputed from the wrapped record on each read. Each pairs its relative When
 * text with a raw WhenOrder number for ordering.
 */
using System.Linq;
using Avalonia.Media;
using EvviLix.Client;

namespace EvviLix.UI.Shell;

public sealed record ShelfRowVm(Shelf S)
{
    public string Number => $"S{S.Number}";
    public string Owner => S.Owner;
    public string Branch => S.Branch;
    /// <summary>
    /// Keeps only the text before the first newline; a description with no newline is returned
    /// whole.
    /// </summary>
    public string Description => S.Description.Split('\n')[0];
    public string Files => S.Files.Count.ToString();
    public string When => Time.Relative(S.TimeNs);
    public long WhenOrder => S.TimeNs;

    public string State => $"{(S.Submitted is { } s ? $"submitted @{s}" : "shelved")}";
    public IBrush StateBrush => S.Submitted is not null ? Native.Ok : Native.Accent;
    public string Where => S.Repo + " ▸ " + S.Branch;
}
public sealed record ReviewRowVm(Review R)
{
    public string Number => $"R{R.Number}";
    public string Title => R.Title;
    public string Target => R.Target.Text;
    public string Where => R.Target.Repo + " ▸ " + R.Target.Branch;
    public string Author => R.Author;
    public string State => R.State;
    public IBrush StateBrush => Native.ReviewState(R.State);
    /// <summary>
    /// Three reviewers, two voting approve and one reject, give "2 of 3 approved, rejected".
    /// </summary>
    public string Votes => $"{R.Reviewers.Count(v => v.Vote == "approve")} of {R.Reviewers.Count} approved" + (R.Reviewers.Any(v => v.Vote == "reject") ? ", rejected" : "");
    public string Reviewers => string.Join(", ", R.Reviewers.Select(v => v.User));
    public string When => Time.Relative(WhenOrder);
    /// <summary>
    /// This is the latest of the creation, reviewer and comment times. Appending CreatedNs keeps
    /// Max from throwing when both lists are empty.
    /// </summary>
    public long WhenOrder => R.Reviewers.Select(v => v.TimeNs).Concat(R.Comments.Select(c => c.TimeNs)).Append(R.CreatedNs).Max();
}
