/*
 * Adapts client data such as users, locks, audit entries and repos into read-only row records for
 * admin tables, deriving display text, brushes, weights and numeric sort keys from the wrapped
 * values. BackgroundTaskVm tracks one background operation: its owner pushes output through
 * AddLine and finishes it with End, while bound views read derived state text and colour that are
 * refreshed whenever State changes. Conv supplies value converters that map block kind strings and
 * booleans to tags, font sizes and weights.
 */
using System;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using Avalonia.Data.Converters;
using Avalonia.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using EvviLix.Client;

namespace EvviLix.UI.Shell;

/// <summary>Flattened row for the admin user table.</summary>
public sealed record UserRowVm(UserInfo U)
{
    public string Name => U.Name;
    public string FullName => U.FullName;
    public string Email => U.Email;
    public string Role => U.IsAdmin ? "Administrator" : "User";
    /// <summary>
    /// Disabled takes precedence over an active session, so a disabled user with sessions still
    /// shows "Disabled".
    /// </summary>
    public string State => U.Disabled ? "Disabled" : U.Sessions > 0 ? "Signed in" : "Enabled";
    /// <summary>
    /// Uses the same precedence as State so that the colour always matches the text.
    /// </summary>
    public IBrush StateBrush => U.Disabled ? Native.Error : U.Sessions > 0 ? Native.Ok : Native.Ink;
    public string LastLogin => U.LastLoginNs is { } ns ? Time.Relative(ns) : "never";
    /// <summary>
    /// Numeric sort key for the relative-time column; users who never signed in sort as 0, the
    /// oldest.
    /// </summary>
    public long LastLoginOrder => U.LastLoginNs ?? 0;
    /// <summary>
    /// Zero shows as an empty cell rather than "0"; Locks below follows the same rule.
    /// </summary>
    public string Sessions => U.Sessions == 0 ? "" : U.Sessions.ToString();
    public string Locks => U.Locks == 0 ? "" : U.Locks.ToString();

    // DataGrid has no per-row conditional style; bold the administrators.
    public FontWeight Weight => U.IsAdmin ? FontWeight.SemiBold : FontWeight.Normal;
}

/// <summary>Flattened row for the repo/branch admin table.</summary>
public sealed record RepoAdminRowVm(string Depot, string DepotDescription, string Repo, string Created)
{
    /// <summary>"//depot" for a depot-only row, "//depot/repo" for a repo.</summary>
    public string Path => Repo.Length == 0 ? $"//{Depot}" : $"//{Depot}/{Repo}";
}

public sealed record LockRowVm(DocLock L)
{
    public string Where => L.Repo + " ▸ " + L.Branch;
    public string Path => L.Path;
    public string User => L.User;
    public string Since => Time.Relative(L.TimeNs);
    /// <summary>
    /// Raw timestamp used for sorting, since the relative text in Since doesn't sort
    /// chronologically.
    /// </summary>
    public long SinceOrder => L.TimeNs;
    public string Comment => L.Comment;
}

public sealed record AuditRowVm(AuditEntry E)
{
    public string Number => E.Number.ToString();
    public string When => Time.Utc(E.TimeNs);
    public string User => E.User;
    public string Action => E.Action;
    public string Target => E.Target;
    public string Detail => E.Detail;

    /// <summary>Server events, and the destructive actions, in the signal colour.</summary>
    public IBrush Brush =>
        E.Action.StartsWith("server.") ||
        E.Action is "user.disable" or "lock.break" or "user.reset-password"
            ? Native.Signal : Native.Ink;
}

/// <summary>
/// One in-flight or finished background operation. Long operations push steps
/// and raw output lines here.
/// </summary>
public sealed partial class BackgroundTaskVm : ObservableObject
{
    /// <summary>
    /// States are plain strings, and every derived property compares State against these constants.
    /// </summary>
    public const string Running = "running";
    public const string Done = "done";
    public const string Failed = "failed";
    public const string Cancelled = "cancelled";

    /// <summary>Lines kept per task; the head is discarded first.</summary>
    public const int LogLimit = 400;

    private readonly Action? cancel;
    /// <summary>
    /// Starts at construction, so elapsed time includes any wait before the first step is reported.
    /// </summary>
    private readonly Stopwatch clock = Stopwatch.StartNew();

    public BackgroundTaskVm(string title, Action? cancel = null)
    {
        this.title = title;
        this.cancel = cancel;
    }

    [ObservableProperty] private string title;
    [ObservableProperty] private string step = "";
    [ObservableProperty] private string detail = "";
    /// <summary>
    /// Every property derived from State is listed here, so bindings refresh when End changes it.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(IsRunning), nameof(StateText),
        nameof(StateBrush), nameof(CanCancel))]
    private string state = Running;

    /// <summary>0..1 while work is countable.</summary>
    [ObservableProperty] private double progress;

    /// <summary>Shows the raw-output disclosure. Off by default.</summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(ShowLogText))]
    private bool showLog;

    public string ShowLogText => ShowLog ? "Hide output" : "Show output";

    /// <summary>Newest lines, oldest first.</summary>
    public ObservableCollection<string> Log { get; } = new();

    public bool IsRunning => State == Running;
    public bool CanCancel => IsRunning && cancel != null;
    public TimeSpan Elapsed => clock.Elapsed;

    public string StateText => State switch
    {
        Running => "Running",
        Done => "Done in " + Took,
        Failed => "Failed after " + Took,
        _ => "Cancelled after " + Took,
    };

    public IBrush StateBrush => State switch
    {
        Done => Native.Ok,
        Failed => Native.Error,
        Running => Native.Accent,
        _ => Native.Dim,
    };

    /// <summary>
    /// Whole minutes plus leftover seconds; for example 125 s gives "2 min 5 s", and 59.9 s gives
    /// "59 s".
    /// </summary>
    string Took => clock.Elapsed.TotalMinutes >= 1
        ? $"{(int)clock.Elapsed.TotalMinutes} min {clock.Elapsed.Seconds} s"
        : $"{clock.Elapsed.Seconds} s";

    /// <summary>Whole log as one string for the raw-output page.</summary>
    public string LogText => string.Join('\n', Log);

    /// <summary>
    /// Appends a line and drops the oldest lines until at most LogLimit remain.
    /// </summary>
    public void AddLine(string line)
    {
        Log.Add(line);
        while (Log.Count > LogLimit)
            Log.RemoveAt(0);
        // Blank lines are kept in the log but never replace the summary in Detail.
        if (line.Trim().Length > 0)
            Detail = line.Trim();
        // LogText is computed from Log, which raises no notification for it, so it is announced
        // here.
        OnPropertyChanged(nameof(LogText));
    }

    /// <summary>Marks the task finished; the clock stops and buttons fall away.</summary>
    public void End(string state, string detail)
    {
        // The clock is stopped before State changes, so Took, and through it StateText, show the
        // final duration.
        clock.Stop();
        Detail = detail;
        // Only a successful finish fills the bar; failures and cancellations keep their last
        // progress.
        Progress = state == Done ? 1.0 : Progress;
        State = state;
    }

    [RelayCommand]
    void ToggleLog() => ShowLog = !ShowLog;

    [RelayCommand]
    void Cancel()
    {
        // Only calls the owner's callback and leaves State unchanged; the task stays Running until
        // the owner calls End.
        if (CanCancel)
            cancel!();
    }
}

/// <summary>Small converters shared by the operations views.</summary>
public static class Conv
{
    /// <summary>
    /// Unknown or missing kinds give an empty tag.
    /// </summary>
    public static readonly IValueConverter BlockTag = new FuncValueConverter<string, string>(k =>
        k switch { "added" => "INS", "removed" => "DEL", "changed" => "MOD", _ => "" });

    /// <summary>
    /// Matched by prefix, so "Heading2" gives 14 and "Title" gives 17; null and anything else give
    /// 12.5.
    /// </summary>
    public static readonly IValueConverter BlockSize = new FuncValueConverter<string, double>(k =>
        k == null ? 12.5 : k.StartsWith("Title") ? 17 : k.StartsWith("Heading") ? 14 : 12.5);

    public static readonly IValueConverter BlockWeight = new FuncValueConverter<string, FontWeight>(k =>
        k != null && (k.StartsWith("Title") || k.StartsWith("Heading")) ? FontWeight.SemiBold : FontWeight.Normal);

    /// <summary>
    /// Lets a boolean binding drive FontWeight directly.
    /// </summary>
    public static readonly IValueConverter BoolBold = new FuncValueConverter<bool, FontWeight>(b =>
        b ? FontWeight.SemiBold : FontWeight.Normal);
}
