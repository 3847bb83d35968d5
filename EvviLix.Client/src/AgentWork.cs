/*
 * Builds a per-thread summary of agent work from a WorkspaceChat and formats it for display. Of
 * derives every field once. Line, Details and Tip format those fields against a caller-supplied
 * now, so each duration is measured from that moment. Pick chooses the one summary to show from
 * many.
 */
namespace EvviLix.Client;

/// <summary>
/// A summary of the agent work on a thread: what it is running on, what it is doing, and when.
/// </summary>
public sealed record AgentWork(string Agents, string State, bool Working, string Doing, DateTime? RunStarted,
    DateTime? FirstStarted, DateTime? LastActive, bool AutoMerge, bool AutoApprove, string Branch,
    string Chat, ulong? Merged)
{
    public static AgentWork Of(WorkspaceChat chat, bool running)
    {
        // Only operator messages count as asks. RunStarted takes the last one in entry order,
        // while FirstStarted takes the earliest timestamp.
        var asks = chat.Entries.Where(e => e.Author == "Operator" && e.Kind == "message").ToList();
        // Activity is read only while running and uses the first non-empty value. If there is
        // none, it falls back to an empty string.
        var activity = running ? chat.Activity.Values.FirstOrDefault(a => a.Length > 0) ?? "" : "";
        return new AgentWork(
            Agents: string.Join(" + ", chat.Participants.Keys),
            State: running ? "Working" : chat.State,
            Working: running,
            Doing: activity,
            RunStarted: asks.LastOrDefault()?.At,
            FirstStarted: asks.Count > 0 ? asks.Min(e => e.At) : null,
            LastActive: chat.Entries.LastOrDefault()?.At,
            AutoMerge: chat.AutoMerge,
            AutoApprove: chat.AutoApprove,
            Branch: chat.Checkout?.Branch ?? "",
            Chat: chat.Title,
            Merged: chat.Merged);
    }

    /// <summary>The thread that most needs looking at: a working one first, then the most recently active.</summary>
    public static AgentWork? Pick(IEnumerable<AgentWork> chats) =>
        chats.OrderByDescending(w => w.Working).ThenByDescending(w => w.LastActive ?? DateTime.MinValue).FirstOrDefault();

    /// <summary>
    /// Whole units are truncated, not rounded. For example, 90 minutes gives "1h 30m", 26 hours
    /// gives "1d 2h", and 40 seconds gives "&lt;1m".
    /// </summary>
    public static string Duration(TimeSpan span)
    {
        if (span < TimeSpan.FromMinutes(1)) return "<1m";
        if (span < TimeSpan.FromHours(1)) return $"{(int)span.TotalMinutes}m";
        if (span < TimeSpan.FromDays(1)) return $"{(int)span.TotalHours}h {span.Minutes:00}m";
        return $"{(int)span.TotalDays}d {span.Hours}h";
    }

    /// <summary>
    /// This is null when the agent is not working or there is no operator ask. Clock skew that
    /// would give a negative span reads as zero.
    /// </summary>
    public TimeSpan? WorkingFor(DateTime now) => Working && RunStarted is { } at ? Max(now - at) : null;

    private static TimeSpan Max(TimeSpan span) => span < TimeSpan.Zero ? TimeSpan.Zero : span;

    /// <summary>The state as one short phrase.</summary>
    private string StateText => State switch
    {
        "Merged" when Merged is { } id => $"merged @{id}",
        "Ready for review" => "ready for review",
        _ => State.ToLowerInvariant(),
    };

    /// <summary>The line after the issue name in the threads tree.</summary>
    public string Line(DateTime now) => Working
        ? $"{Agents} · working {Duration(WorkingFor(now) ?? TimeSpan.Zero)}"
        : $"{Agents} · {StateText}";

    /// <summary>
    /// The work as key and value rows.
    /// </summary>
    public List<(string Key, string Value)> Details(DateTime now)
    {
        var rows = new List<(string Key, string Value)> { ("Agent", Working ? $"{Agents} is working on this issue" : $"{Agents} · {StateText}") };
        if (Working)
        {
            // If RunStarted is missing, the duration shows "<1m" and the "since" part is left out.
            // The Z is a literal suffix and is added whatever the DateTime's kind.
            rows.Add(("Working for", Duration(WorkingFor(now) ?? TimeSpan.Zero) + (RunStarted is { } since ? $" (since {since:HH:mm}Z)" : "")));
            if (Doing.Length > 0) rows.Add(("Doing", Doing));
        }
        else if (LastActive is { } last)
            rows.Add(("Last active", $"{Duration(Max(now - last))} ago"));
        if (FirstStarted is { } first)
            rows.Add(("Started", $"{first:yyyy-MM-dd HH:mm}Z ({Duration(Max(now - first))} ago)"));
        // A merge id takes precedence over the auto-merge flag.
        rows.Add(("Auto-merge", Merged is { } id ? $"Merged into main as @{id}"
            : AutoMerge ? "On: merges into main without a second approval once the work is complete"
            : "Off: merging waits for approval"));
        if (AutoApprove)
            rows.Add(("Approvals", "Automatic: tool calls run without asking"));
        // The branch is appended only when it is non-empty.
        rows.Add(("Thread", Branch.Length > 0 ? $"{Chat} · {Branch}" : Chat));
        return rows;
    }

    /// <summary>The same fields, one per line, for a hover.</summary>
    public string Tip(DateTime now) => string.Join("\n", Details(now).Select(r => $"{r.Key}: {r.Value}"));
}
