using System.Text.Json;
using System.Text.Json.Serialization;

namespace EvviLix.Client;

// ---------------- model ----------------

/// <summary>One message in a chat.</summary>
public sealed record ChatEntry(string Author, string Kind, string Text, string Detail = "", AgentSettings? Settings = null,
                               string Id = "", string Outcome = "", string To = "")
{
    /// <summary>
    /// Defaults to the UTC moment the entry is built. Being init-only, a loaded entry can still
    /// keep its stored time.
    /// </summary>
    public DateTime At { get; init; } = DateTime.UtcNow;
}

public sealed class WorkspaceChat
{
    public string Id { get; init; } = Guid.NewGuid().ToString("N");
    public string Title { get; set; } = "";
    public string ThreadName { get; set; } = "";
    public bool Untitled { get; set; }

    /// <summary>A family chat lives alone in its own thread, on its own throwaway
    /// checkout. Never borrowed for the site and never folded into the merged tree —
    /// what it changes, it changes in the vault under its own signature.</summary>
    public ThreadCheckout Checkout { get; set; }

    /// <summary>Send each of its reviewed edits through as a family item. Without it
    /// the review loop stays but publication is left to you.</summary>
    public bool AutoMerge { get; set; }

    /// <summary>The newest item proposing this chat's edits; set once it is sent.</summary>
    public ulong? Review { get; set; }

    /// <summary>The item this chat's work has been sent through as — its current state,
    /// trimmed history included, so the archived mark survives the server deleting the
    /// item's blobs.</summary>
    public ulong? Merged { get; set; }

    /// <summary>Put aside rather than removed: still on disk, out of the workspace's way.
    /// A chat with work through the system can only be archived, never deleted.</summary>
    public bool Archived { get; set; }
    public ulong? ReopenedAfter { get; set; }
    /// <summary>Whether the workspace lists it at all — on its own terms, or carrying
    /// work through the system.</summary>
    [JsonIgnore] public bool IsArchived => Archived || Merged.HasValue;

    /// <summary>The content addresses already proposed and not taken back — read from
    /// the server at start of day, so a reopened chat picks up where it left off.</summary>
    public List<string> ProofAttached { get; init; } = [];

    public ulong? Item { get; set; }
    public List<string> AlwaysAllow { get; init; } = [];
    public bool ProofOfWork { get; set; }

    /// <summary>How many of this chat's messages the item carries, in order: new ones
    /// signed over since are appended, and anything already confirmed by history is
    /// stepped over when the conversation is compared in full. A request resent because
    /// a failure lost track must never be signed a second time under a new moment.</summary>
    public int ItemSynced { get; set; }
    public bool AutoApprove { get; set; }
    public bool DocumentMode { get; set; }

    /// <summary>Which agents do the editing and how their turns are run.</summary>
    public Dictionary<CodingAgent, AgentSettings> Participants { get; init; } = new();
    public Dictionary<CodingAgent, string> Activity { get; init; } = new(); // current one-liner per agent
    public List<ChatEntry> Entries { get; init; } = new();
    public string State { get; set; } = "Waiting for input";
    public string ItemState { get; set; } = "";

    /// <summary>
    /// While running, the first non-empty activity one-liner stands in for State. If every agent's
    /// line is empty, State shows as when idle.
    /// </summary>
    public string Summary(bool running)
    {
        var names = string.Join(" + ", Participants.Keys);
        var state = running
            ? Activity.Values.FirstOrDefault(a => a.Length > 0) ?? State
            : State;
        return $"{Title} · {names} · {state}";
    }

    /// <summary>The latest command receipt for each command line and author. Pointing
    /// at the same files means the same bytes, so the receipt still stands.</summary>
    public List<ChatEntry> Verification() => Entries
        .Where(e => e.Kind == "test" && e.Outcome.Length > 0)
        .GroupBy(e => (e.Author, e.Text))
        .Select(g => g.Last())
        .ToList();

    /// <summary>
    /// The first non-blank line, with runs of spaces collapsed. For example, "  Fix   the
    /// login\nmore" gives "Fix the login". A blank message gives "New chat".
    /// </summary>
    public static string TitleFrom(string message)
    {
        var firstLine = message.Split('\n').Select(l => l.Trim()).FirstOrDefault(l => l.Length > 0) ?? "";
        var collapsed = string.Join(' ', firstLine.Split(' ', StringSplitOptions.RemoveEmptyEntries));
        if (collapsed.Length <= 60) return collapsed.Length > 0 ? collapsed : "New chat";
        // Past 60 chars the title is cut at the last space at or before index 60, but only if that
        // space sits at index 30 or later. Otherwise it is cut hard at 60. Trailing punctuation is
        // then trimmed and "…" appended.
        var cut = collapsed.LastIndexOf(' ', 60);
        return collapsed[..(cut >= 30 ? cut : 60)].TrimEnd(' ', ',', ';', ':', '.') + "…";
    }

    /// <summary>The family name this title turns into.</summary>
    internal static string Slug(string title)
    {
        // Only ASCII letters and digits are kept. Any run of other characters, including non-ASCII
        // letters, becomes a single hyphen, and no hyphen is ever written first. For example,
        // "Fix: Login bug!" gives "fix-login-bug".
        var sb = new System.Text.StringBuilder();
        var lower = title.ToLowerInvariant();
        foreach (var c in lower)
        {
            if (char.IsAsciiLetterOrDigit(c)) sb.Append(c);
            else if (sb.Length > 0 && sb[^1] != '-') sb.Append('-');
            // Stops once 40 chars are written, so a slug is at most 40 long. A trailing hyphen is
            // trimmed below.
            if (sb.Length >= 40) break;
        }
        return sb.ToString().Trim('-');
    }
}
