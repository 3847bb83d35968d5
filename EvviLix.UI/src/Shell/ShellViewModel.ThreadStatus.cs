using Avalonia.Media;
using EvviLix.Client;
using EvviLix.UI.Controls;

namespace EvviLix.UI.Shell;

/// <summary>How an agent chat is doing, as the left list draws it.</summary>
public sealed record ThreadState(ChatStatus Status, int Chats, string Doing);

/// <summary>
/// NeedsYou compares enum order, so every status declared at or after NeedsYou counts as waiting on
/// the user. Reordering ChatStatus changes which rows ask for attention.
/// </summary>
public static class ThreadStatus
{
    /// <summary>Someone needs to act, so the row asks for attention. Working and
    /// Paused do not: the first is the model's turn, the second asked for nothing.</summary>
    public static bool NeedsYou(ChatStatus s) => s >= ChatStatus.WaitingForInput;

    /// <summary>
    /// A status not listed here gets an empty label.
    /// </summary>
    public static string Label(ChatStatus s) => s switch
    {
        ChatStatus.NeedsApproval => "Needs approval",
        ChatStatus.Failed => "Failed",
        ChatStatus.NeedsResolution => "Conflicts",
        ChatStatus.ReadyForReview => "Ready for review",
        ChatStatus.WaitingForInput => "Needs your reply",
        ChatStatus.Working => "Working",
        ChatStatus.Paused => "Paused",
        ChatStatus.Merged => "Merged",
        _ => "",
    };

    /// <summary>
    /// Paused has no entry, so it draws Dim, the same as any status not listed.
    /// </summary>
    public static IBrush Brush(ChatStatus s) => s switch
    {
        ChatStatus.NeedsApproval => StatusIcon.Orange,
        ChatStatus.Failed => StatusIcon.Red,
        ChatStatus.NeedsResolution => StatusIcon.Rust,
        ChatStatus.ReadyForReview => StatusIcon.Blue,
        ChatStatus.WaitingForInput => StatusIcon.Amber,
        ChatStatus.Working => Native.Ok,
        ChatStatus.Merged => StatusIcon.Purple,
        _ => Native.Dim,
    };

    /// <summary>
    /// The fallback covers every status not listed, and describes it as a chat that has not been
    /// messaged yet.
    /// </summary>
    private static string Explain(ChatStatus s) => s switch
    {
        ChatStatus.NeedsApproval => "an agent is waiting for you to allow or deny a tool call",
        ChatStatus.Failed => "the last turn ended in an error",
        ChatStatus.NeedsResolution => "the merge into main has conflicts for you to resolve",
        ChatStatus.ReadyForReview => "the work is done and ready for your review",
        ChatStatus.WaitingForInput => "the agent is waiting for your reply",
        ChatStatus.Working => "an agent is working",
        ChatStatus.Paused => "stopped; send a message to carry on",
        ChatStatus.Merged => "merged into main, nothing left to do",
        _ => "its chat has not been sent a message yet",
    };

    /// <summary>
    /// With no chats, the tip says so and omits the status. One chat reads "its chat", and three
    /// read "its 3 chats".
    /// </summary>
    public static string Tip(string label, ThreadState a) => a.Chats == 0
        ? $"Thread {label}: no agent chat on this computer works in it"
        : $"Thread {label}: {Explain(a.Status)}.\n{a.Doing}"
            + $"\nClick to open {(a.Chats == 1 ? "its chat" : $"its {a.Chats} chats")}";

    public static string ChatTip(ChatStatus s) => "Open this chat: " + Explain(s);

    /// <summary>
    /// 1 gives "1 needs you" and 2 gives "2 need you".
    /// </summary>
    public static string NeedYou(int count) => count == 1 ? "1 needs you" : $"{count} need you";

    /// <summary>The group header. Says when work exists but nothing needs
    /// the people, so the empty line means one thing again: no agent work at all.</summary>
    public static string GroupNote(int threads, int needYou) =>
        $"{threads} agent {(threads == 1 ? "branch" : "branches")}"
        + (needYou > 0 ? " · " + NeedYou(needYou) : "");
}
