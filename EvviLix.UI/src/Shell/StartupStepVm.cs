/*
 * Backs one checklist row whose State holds one of the five strings below; each State change also
 * raises change notices for Glyph, Brush and Finished so the row redraws. Begin restarts the
 * stopwatch and End stops it, so Elapsed spans Begin to End, while Skip leaves the clock as it is.
 */
using System;
using System.Diagnostics;
using Avalonia.Media;
using CommunityToolkit.Mvvm.ComponentModel;

namespace EvviLix.UI.Shell;

/// One row of the connect window's checklist: an agent action, its glyph
/// and colour, its progress line, and how long it took: waiting (○) →
/// running (●) → done (✓) / skipped (–) / failed (✗).
public sealed partial class StartupStepVm : ObservableObject
{
    /// <summary>
    /// State is compared to these strings by value; End takes any string, and one outside them
    /// draws like waiting (○, dim).
    /// </summary>
    public const string Waiting = "waiting";
    public const string Running = "running";
    public const string Done = "done";
    public const string Skipped = "skipped";
    public const string Failed = "failed";

    [ObservableProperty]
    private string title;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(Glyph), nameof(Brush), nameof(Finished))]
    private string state;

    [ObservableProperty]
    private string detail;

    public StartupStepVm(string title) { this.title = title; state = Waiting; detail = ""; }

    private readonly Stopwatch clock = new();

    public TimeSpan Elapsed => clock.Elapsed;

    public bool Finished => State is Done or Skipped or Failed;

    public string Glyph => State switch { Done => "✓", Failed => "✗", Running => "●", Skipped => "–", _ => "○" };
    /// <summary>
    /// Skipped shares the dim brush with waiting; only the glyph tells them apart.
    /// </summary>
    public IBrush Brush => State switch { Done => Native.Ok, Failed => Native.Error, Running => Native.Accent, _ => Native.Dim };

    public void Begin() { State = Running; clock.Restart(); }
    /// <summary>
    /// The clock stops before State changes, so Elapsed is already fixed when the Finished notice
    /// goes out.
    /// </summary>
    public void End(string state) { clock.Stop(); State = state; }
    public void Skip(string why) { Detail = why; State = Skipped; }
}
