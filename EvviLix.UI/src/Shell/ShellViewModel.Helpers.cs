using System;
using System.Collections.Generic;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using EvviLix.Client;

namespace EvviLix.UI.Shell;

/// <summary>ShellView: connection, binder tree, active repository, views.</summary>
public sealed partial class ShellViewModel : ObservableObject
{
    public static TimeSpan PollInterval { get; set; } = TimeSpan.FromSeconds(30);

    public static readonly string[] ItemKinds = { "bug", "feature", "task", "epic", "requirement", "risk", "release" };
    public static readonly string[] ItemStates = { "open", "active", "Ready for Review", "resolved", "verified", "closed", "rejected" };
    public static readonly string[] ItemSeverities = { "", "critical", "major", "minor", "cosmetic" };
    private static readonly double[] ZoomSteps = { 0.8, 0.9, 1.0, 1.1, 1.25, 1.4, 1.6, 1.8, 2.0 };

    /// <summary>True when both maps hold the same keys with the same counts (null counts as empty).</summary>
    internal static bool CountsEqual(Dictionary<string, int>? a, Dictionary<string, int>? b)
    {
        var left = a ?? new Dictionary<string, int>();
        var right = b ?? new Dictionary<string, int>();
        return left.Count == right.Count
            && left.All(kv => right.TryGetValue(kv.Key, out var c) && c == kv.Value);
    }

    /// <summary>Returns null when the araxis preset's arguments were left at their default.</summary>
    private static string? NonDefaultArgs(string given, string? defaultArgs, string presetId)
    {
        if (presetId == "araxis" && given.Trim() == (defaultArgs ?? "").Trim())
            return null;
        return given;
    }

    /// <summary>Pushes the path from the root to <paramref name="selected"/> onto <paramref name="chain"/>.</summary>
    private static bool FindPath(IEnumerable<BinderNodeVm> nodes, BinderNodeVm selected, Stack<BinderNodeVm> chain)
    {
        foreach (var c in nodes)
        {
            // Pushing only after the recursive call succeeds puts the selected node in first and
            // the top-level node last, so popping walks from the root down. The chain includes the
            // selected node itself.
            if (ReferenceEquals(c, selected) || FindPath(c.Children, selected, chain))
            {
                chain.Push(c);
                return true;
            }
        }
        return false;
    }

    /// <summary>Collects loaded repository nodes without a branch that can still load children.</summary>
    private static void CollectLoadedRepos(IEnumerable<BinderNodeVm> nodes, List<BinderNodeVm> repos)
    {
        foreach (var c in nodes)
        {
            bool isRepo = c.Kind is NodeKind.Repo or NodeKind.Fork;
            // A matching repository ends the descent into its subtree. Any other node, including a
            // repository not yet loaded, is searched through its children.
            if (isRepo && c.Loaded && c.Branch == null && c.LoadChildren != null)
                repos.Add(c);
            else
                CollectLoadedRepos(c.Children, repos);
        }
    }

    /// <summary>
    /// Only the text before the first colon is parsed, so "12:x" gives 12. A non-numeric or
    /// negative prefix throws.
    /// </summary>
    internal static uint LeadingNumber(string s) => uint.Parse(s.Split(':')[0]);

    internal static string Shorten(string s)
    {
        if (s.Length == 0) return "—";
        if (s.Length <= 48) return s;
        // 47 characters plus the ellipsis keeps the result at the 48-character limit.
        return s.Substring(0, 47) + "…";
    }

    private bool IsMyNonApproval(ReviewVote v) => v.User == User.Name && v.Vote != "approve";

    private sealed partial record MountPreference(string Repo, string Dir, string Branch, bool Automatic);
}
