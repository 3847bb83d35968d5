using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace EvviLix.Client;

/// <summary>Server status (admin). Omitted RAM/disk fields are null — Linux
/// can't report them cheaply yet.</summary>
/// <param name="Counts">Raw [key, n] pairs; use Count(key) for lookups.</param>
/// <param name="AvailableRam">Memory a workload could use NOW (free+cache on
/// Linux, free+speculative on Darwin) — distinct from HostRam, which is the
/// machine's TOTAL.</param>
public sealed record ServerStatus(
    string Name, string Version, string Root, string Listen, uint Pid,
    long StartedNs, long NowNs, ulong DbBytes, List<JsonElement> Counts,
    ulong UsersOnline, ulong Locks, ulong OpenReviews, string Os,
    long? ProcessRam = null, long? HostRam = null, long? AvailableRam = null, long? DiskAvailable = null,
    List<RepoUsage> Repositories = null)
{
    /// <summary>
    /// Returns 0 when no entry matches, so a missing key reads the same as a zero count. If a key
    /// repeats, the first entry wins. Non-array entries are skipped, but a matching array must hold
    /// a string then an integer, or JsonElement throws.
    /// </summary>
    public long Count(string key) => Counts
        .Where(c => c.ValueKind == JsonValueKind.Array && c[0].GetString() == key)
        .Select(c => c[1].GetInt64()).FirstOrDefault();
}

/// <summary>One repository's many-to-one storage usage.</summary>
public sealed record RepoUsage(
    string Path, ulong Branches, ulong Changes,
    /// <summary>Bytes of object data before deduplication.</summary>
    long LogicalBytes,
    /// <summary>Bytes the shared pack actually spends on this repo.</summary>
    long StoredBytes);

public sealed record AuditEntry(
    ulong Number, long TimeNs, string User, string Action,
    string Target, string Detail);

/// <summary>
/// A new instance announces by default (Enabled true), sends no Name, leaves Port at 0 and rejects
/// non-loopback senders.
/// </summary>
public sealed class DiscoveryConfig
{
    /// <summary>false suppresses the Hello entirely.</summary>
    public bool Enabled { get; set; } = true;
    /// <summary>"" = don't send Name at all.</summary>
    public string Name { get; set; } = "";
    public ushort Port { get; set; }
    /// <summary>false rejects non-loopback senders (useful for tests).</summary>
    public bool AnySender { get; set; }
}
