using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;
using EvviLix.Client;

namespace EvviLix.UI.Controls;

/// The Ultra Strata map — the whole repository and its branches as one picture.
///
/// Each branch is a BAND ACROSS THE MAP, one row per branch, the oldest band at
/// the top. A band starts at its first change (or at the change it forked
/// from) and runs to the right edge. A child is tied to its parent's band by a
/// dashed line at the change it forked from, and a merge draws a seam from the
/// band it came from.
///
/// The axis is CHANGES, and it is global: the same change number is the same
/// column at every band. Time labels mark where the column of change rolls
/// over to a new day.
public sealed class StrataMap : Control
{
    public static readonly StyledProperty<Strata?> MapProperty =
        AvaloniaProperty.Register<StrataMap, Strata?>(nameof(Map));

    /// <summary>
    /// Two-way by default so a click selection flows back to the bound value.
    /// </summary>
    public static readonly StyledProperty<StrataTick?> SelectedProperty =
        AvaloniaProperty.Register<StrataMap, StrataTick?>(nameof(Selected),
            defaultBindingMode: Avalonia.Data.BindingMode.TwoWay);

    public Strata? Map { get => GetValue(MapProperty); set => SetValue(MapProperty, value); }
    public StrataTick? Selected { get => GetValue(SelectedProperty); set => SetValue(SelectedProperty, value); }

    const double Gutter = 200;     // room for the band names
    const double BandH = 30;
    const double BandGap = 10;
    const double Top = 38;         // first band's top (oldest at the top)
    const double Step = 26;        // one column per change
    const double Right = 40;

    static readonly Typeface Sans = new(new FontFamily("avares://EvviLix.UI/Assets/Fonts#IBM Plex Sans"), FontStyle.Normal, FontWeight.Normal);
    static readonly Typeface SansSemi = new(new FontFamily("avares://EvviLix.UI/Assets/Fonts#IBM Plex Sans"), FontStyle.Normal, FontWeight.SemiBold);
    static readonly Typeface Mono = new(new FontFamily("avares://EvviLix.UI/Assets/Fonts#IBM Plex Mono"), FontStyle.Normal, FontWeight.Normal);

    static readonly IBrush Ink = Brush.Parse("#1A1A1A");
    static readonly IBrush Dim = Brush.Parse("#6A6A6A");
    static readonly IBrush Hair = Brush.Parse("#D4D2CC");
    static readonly IBrush Signal = Brush.Parse("#C8461A");
    static readonly IBrush Accent = Brush.Parse("#1F5FA8");
    static readonly IBrush Ok = Brush.Parse("#2E7D4F");

    static StrataMap()
    {
        AffectsRender<StrataMap>(MapProperty, SelectedProperty);
        // Only Map changes the column and band counts, so only Map affects size. Selection changes
        // only need a redraw.
        AffectsMeasure<StrataMap>(MapProperty);
    }

    /// Band wash colour, keyed by branch type.
    static IBrush BandFill(string btype) => btype switch
    {
        "main" => Brush.Parse("#DCE6F2"),
        "release" => Brush.Parse("#DDEBDF"),
        "task" => Brush.Parse("#EFEDE7"),
        _ => Brush.Parse("#E9E4F0"),
    };

    static IBrush BandEdge(string btype) => btype switch
    {
        "main" => Accent, "release" => Ok, "task" => Dim, _ => Brush.Parse("#5B2C83"),
    };

    /// The change grid, shared by every band: the ascending set of changes the
    /// bands' ticks carry. Band geometry and tick placement both read it, so a
    /// change is one fixed column however many bands pass through it.
    Dictionary<ulong, int> Columns()
    {
        var ns = Map?.Bands.SelectMany(b => b.Ticks.Select(t => t.Change))
            .Distinct().OrderBy(n => n).ToList() ?? new List<ulong>();
        return ns.Select((n, i) => (n, i)).ToDictionary(x => x.n, x => x.i);
    }

    protected override Size MeasureOverride(Size availableSize)
    {
        var cols = Columns().Count;
        var bands = Map?.Bands.Count ?? 0;
        // Rows are spaced by BandH + BandGap (40 px: a 30 px band and a 10 px gap), matching the row y in
        // Render. Three bands give a height of 38 + 120 + 40 = 198, and at least four columns are
        // always reserved.
        return new Size(Gutter + Math.Max(cols, 4) * Step + Right,
                        Top + bands * (BandH + BandGap) + Right);
    }

    static double X(Dictionary<ulong, int> cols, ulong change)
    {
        if (cols.TryGetValue(change, out var i))
        {
            // Column centre: column 2 is at 200 + 52 + 13 = 265.
            return Gutter + i * Step + Step * .5;
        }
        // A change no band carries sits where it would have fallen —
        // just right of the last column at or before it.
        var before = cols.Where(c => c.Key <= change).Select(c => c.Value)
            .DefaultIfEmpty(-1).Max();
        // For columns holding changes 10, 20 and 30, change 25 gives before = 1 and x = 200 + 2 *
        // 26 = 252, the left edge of change 30's column. A change below every column sits on the
        // gutter.
        return Gutter + (before + 1) * Step;
    }

    static FormattedText Text(string s, Typeface tf, double size, IBrush brush)
        => new(s, System.Globalization.CultureInfo.InvariantCulture,
               Avalonia.Media.FlowDirection.LeftToRight, tf, size, brush);

    public override void Render(DrawingContext ctx)
    {
        // Hit cells are rebuilt on every render so clicks match what was drawn last. Before the
        // first render a click finds nothing.
        _hits.Clear();
        ctx.FillRectangle(Brush.Parse("#FBFAF7"), new Rect(Bounds.Size));

        if (Map is not { Bands.Count: > 0 } s)
        {
            ctx.DrawText(Text("No branches to draw.", Sans, 12, Dim), new Point(16, 16));
            return;
        }
        var cols = Columns();
        var width = Bounds.Width;

        // Band i's top y: oldest band at the top, each successor below.
        var rows = s.Bands.Select((b, i) => (b, y: Top + i * (BandH + BandGap))).ToList();
        // ToDictionary throws if two bands share a name, so band names must be unique.
        var yOf = rows.ToDictionary(r => r.b.Name, r => r.y);

        // The change rule: every change has a column, and where the calendar
        // day rolls over (with room left since the last label) a hairline
        // runs down the map and the day is written at the top.
        var changes = s.Bands.SelectMany(b => b.Ticks).GroupBy(t => t.Change)
            .Select(g => g.First()).OrderBy(t => t.Change).ToList();
        string? lastDay = null;
        // Starting far to the left guarantees the first change gets a label.
        var lastDayAt = -1000.0;

        foreach (var t in changes)
        {
            // TimeNs is nanoseconds, truncated to milliseconds. Day boundaries fall on UTC days,
            // while the month name follows the current culture.
            var at = DateTimeOffset.FromUnixTimeMilliseconds(t.TimeNs / 1_000_000)
                .UtcDateTime.ToString("MMM d");
            var x = X(cols, t.Change);

            // A day is labelled only where it changes and at least 54 px past the last label, so
            // labels sit three or more columns apart (two columns are 52 px). lastDay still
            // advances on a skipped day, so that day is never labelled further right.
            if (at != lastDay && x - lastDayAt > 54)
            {
                ctx.DrawLine(new Pen(Hair), new Point(x, 28), new Point(x, Top + rows.Count * (BandH + BandGap)));
                ctx.DrawText(Text(at, Mono, 10, Dim), new Point(x + 3, 8));
                lastDayAt = x;
            }
            lastDay = at;
        }
        ctx.DrawText(Text("BRANCH", SansSemi, 10, Dim), new Point(12, 8));

        // Bands first; fork lines, ticks and marks are drawn across them after.
        foreach (var (b, y) in rows)
        {
            // Where this band starts: its first tick's column, else its base
            // change, else the gutter. Main always starts at the gutter; a
            // forked band starts no later than just right of its fork column.
            var veinX = b.Ticks.Count > 0 ? X(cols, b.Ticks[0].Change) - Step * .5
                        : b.BaseChange is { } veinBase ? X(cols, veinBase)
                        : Gutter;
            var forkX = b.Btype == "main" ? Gutter : veinX;
            if (b.BaseChange is { } forkBase && b.Parent != null)
            {
                // The +4 matches the fork line's x, so the child band reaches under the end of
                // that line.
                forkX = Math.Min(forkX, X(cols, forkBase) + 4);
            }

            // Sized from the current bounds, not the measured size. The band is kept at least 8 px
            // wide even when it starts near the right edge.
            var band = new Rect(forkX, y, Math.Max(8, width - Right - forkX), BandH);
            ctx.FillRectangle(BandFill(b.Btype), band);
            ctx.DrawLine(new Pen(BandEdge(b.Btype), 2), band.TopLeft, band.TopRight);
            if (b.Linked != null)
            {
                ctx.DrawLine(new Pen(Signal, 2, new DashStyle([3, 2], 0)), band.BottomLeft, band.BottomRight);
            }

            ctx.DrawText(Text(b.Name, SansSemi, 12, Ink), new Point(12, y + 2));
            var sub = b.Btype
                + (b.Parent is { } parent ? $" · from {parent}@{b.BaseChange}" : "")
                + (b.Linked is { } linked ? $" · linked ({linked})" : "");
            ctx.DrawText(Text(sub, Sans, 10, b.Linked != null ? Signal : Dim), new Point(12, y + 17));
        }

        // Children are tied to their PARENT's band at the change they forked from.
        foreach (var (b, y) in rows)
        {
            if (b.BaseChange is { } baseChange && b.Parent != null && yOf.TryGetValue(b.Parent, out var pm))
            {
                var fx = X(cols, baseChange) + 4;
                var fp = new Pen(BandEdge(b.Btype), 1.2, new DashStyle([2, 2], 0));
                var fr = new Point(fx, pm + BandH);   // the parent band's foot…
                var fs = new Point(fx, y);            // …down to this band's top
                ctx.DrawLine(fp, fr, fs);
                ctx.DrawEllipse(BandEdge(b.Btype), null, fr, 2.5, 2.5);
            }
        }

        // Ticks and marks last, on top of the bands.
        foreach (var (b, y) in rows)
        {
            foreach (var t in b.Ticks)
            {
                var cx = X(cols, t.Change);

                // A merge draws a seam from the band it came from.
                if (t.Kind == "merge" && t.MergeFrom is { } from && yOf.TryGetValue(from, out var my))
                {
                    // Without MergeUpto the seam is vertical at the merge's own column. Both ends
                    // sit at band mid-height (y + 15).
                    var sx = t.MergeUpto is { } upto ? X(cols, upto) : cx;
                    var seam = new Pen(Signal, 1.6);
                    ctx.DrawLine(seam, new Point(sx, my + 15), new Point(cx, y + 15));
                    ctx.DrawEllipse(Signal, null, new Point(sx, my + 15), 2.5, 2.5);
                }

                var cell = new Rect(cx - 6, y + 4, 12, 22);
                switch (t.Kind)
                {
                    // A merge
                    case "merge":
                        {
                            ctx.FillRectangle(Signal, new Rect(cx - 2, y + 3, 4, BandH - 6));
                        }
                        break;

                    // A document version
                    case "doc":
                        {
                            ctx.FillRectangle(Brushes.White, cell);
                            ctx.DrawRectangle(new Pen(Accent), cell);
                            ctx.DrawText(Text("W", SansSemi, 10, Accent), new Point(cx - 4, y + 8));
                        }
                        break;

                    // Code and documents
                    case "mixed":
                        {
                            var geom = new StreamGeometry();
                            using (var gc = geom.Open())
                            {
                                gc.BeginFigure(new Point(cx, y + 6), true);
                                gc.LineTo(new Point(cx + 6, y + 15), true);
                                gc.LineTo(new Point(cx, y + BandH - 6), true);
                                gc.LineTo(new Point(cx - 6, y + 15), true);
                                gc.EndFigure(true);
                            }
                            ctx.DrawGeometry(Ink, null, geom);
                        }
                        break;

                    default:
                        {
                            ctx.FillRectangle(Ink, new Rect(cx - 1.5, y + 7, 3, 16));
                        }
                        break;
                }
                // Selection matches by change number, so the same change is ringed on every band
                // that carries it.
                if (Selected?.Change == t.Change)
                {
                    ctx.DrawRectangle(new Pen(Signal, 2), cell.Inflate(3));
                }

                // Hit cells are 20 px wide on a 26 px step and end before the next row, so they
                // never overlap.
                _hits.Add((cell.Inflate(4), t));
            }

            foreach (var mark in b.Marks)
            {
                var mx = X(cols, mark.Change);
                var brush = mark.Kind == "release" ? Signal : Accent;
                ctx.DrawLine(new Pen(brush, 1.4), new Point(mx, y - 2), new Point(mx, y + BandH));
                var l = Text(mark.Name, Mono, 9.5, Brushes.White);
                // The label bar sits above the band's top edge, in the gap above the band.
                var bar = new Rect(mx, y - 2 - 13, l.Width + 8, 13);
                ctx.FillRectangle(brush, bar);
                ctx.DrawText(l, new Point(mx + 4, bar.Y));
            }
        }

        var legendY = Top + rows.Count * (BandH + BandGap) + 8;
        ctx.DrawText(Text("▮ code change    W document version    ◆ code and documents    ┃ merge seam (from the source band)    ⚑ baseline / release    - - - linked branch", Sans, 10.5, Dim), new Point(12, legendY));
    }

    protected override void OnPointerPressed(PointerPressedEventArgs e)
    {
        base.OnPointerPressed(e);
        var pt = e.GetPosition(this);
        // A click that misses every cell leaves the current selection unchanged.
        var hit = _hits.Where(h => h.Cell.Contains(pt)).Select(h => h.Tick).FirstOrDefault();
        if (hit != null) { Selected = hit; }
    }

    readonly List<(Rect Cell, StrataTick Tick)> _hits = new();
}
