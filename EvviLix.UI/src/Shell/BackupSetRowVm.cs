using Avalonia.Media;
using EvviLix.Client;

namespace EvviLix.UI.Shell;

/// <summary>A row of the Backup tab's list of backup sets.</summary>
public sealed record BackupSetRowVm(BackupSet S)
{
    public string Name => S.Name;
    public string When => AdminViewModel.Local(S.TimeNs);
    public long WhenOrder => S.TimeNs;
    public string Change => "@" + S.LastChange;
    public string Files => S.Files.ToString("N0");
    public string Size => AdminViewModel.BytesText((long)S.Bytes);
    public string New => AdminViewModel.BytesText((long)S.NewBytes);
    public string Path => S.Path;
}

/// <summary>A row of the Backup tab's run history.</summary>
public sealed record BackupRunRowVm(BackupRun R)
{
    public string Number => "#" + R.Number;
    public string Kind => R.Kind;
    public string Trigger => R.Trigger;
    public string When => AdminViewModel.Local(R.StartedNs);
    public long WhenOrder => R.StartedNs;
    public string Took => R.FinishedNs > 0 ? $"{(R.FinishedNs - R.StartedNs) / 1_000_000_000}s" : "";
    public string Result => R.Ok ? "OK" : "FAILED";
    public IBrush ResultBrush => R.Ok ? Native.Ok : Native.Error;
    public string Message => R.Message;
}
