namespace EvviLix.Client;

/// <summary>Server times (ns since the Unix epoch) as text.</summary>
public static class Time
{
    /// <summary>"yyyy-MM-dd HH:mm" in UTC; the date is always the first ten characters.</summary>
    public static string Utc(long ns) =>
        DateTimeOffset.FromUnixTimeMilliseconds(ns / 1_000_000).UtcDateTime.ToString("yyyy-MM-dd HH:mm");

    /// <summary>How long ago: "just now", "5m ago", "3h ago", "2d ago", then the date.</summary>
    public static string Relative(long ns)
    {
        var ago = DateTimeOffset.UtcNow - DateTimeOffset.FromUnixTimeMilliseconds(ns / 1_000_000);
        if (ago.TotalMinutes < 1) return "just now";
        if (ago.TotalHours < 1) return $"{(int)ago.TotalMinutes}m ago";
        if (ago.TotalDays < 1) return $"{(int)ago.TotalHours}h ago";
        if (ago.TotalDays < 30) return $"{(int)ago.TotalDays}d ago";
        return Utc(ns)[..10];
    }
}
