/*
 * Plain data shapes for backup settings and reports: a BackupConfig holds its BackupSchedule, and
 * a BackupStatus gathers that config with run records, stored sets and a target error string.
 */
namespace EvviLix.Client;

public sealed class BackupSchedule
{
    /// <summary>
    /// Starts as "manual" and takes any string, since nothing here checks the value.
    /// </summary>
    public string Mode { get; set; } = "manual";
    public uint EveryMinutes { get; set; }
    public int UtcOffsetMinutes { get; set; }
    public List<uint> Times { get; set; } = new();
    public List<byte> Days { get; set; } = new();
}

public sealed class BackupConfig
{
    public bool Enabled { get; set; }
    public string Target { get; set; } = "";
    /// <summary>
    /// Starts at 7 unless set, and as a uint it cannot go below zero.
    /// </summary>
    public uint Keep { get; set; } = 7;
    public BackupSchedule Schedule { get; set; } = new();
    public bool MirrorEnabled { get; set; }
    public bool Link { get; set; } = true;
    public string MirrorTarget { get; set; } = "";
}

public sealed record BackupSet(string Name, string Path, long TimeNs, ulong LastChange, ulong Files, ulong Bytes, ulong NewBytes);

public sealed record BackupRun(ulong Number, string Kind, string Trigger, long StartedNs, long FinishedNs, bool Ok, string Message);

/// <summary>
/// NextNs is the only nullable time here, so a status can carry no next time at all.
/// </summary>
public sealed record BackupStatus(BackupConfig Config, string Running, long? NextNs, BackupRun LastBackup,
    BackupRun LastMirror, ulong MirrorChange, ulong ServerChange, List<BackupSet> Sets, List<BackupRun> Runs,
    string TargetError);

public sealed record BackupVerify(ulong Files, ulong Bytes, List<string> Problems);
