using System;
using System.Collections.Generic;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;
using EvviLix.UI.ViewModels;

namespace EvviLix.UI.Controls;

/// <summary>Minimap beside a diff's scroll track: every change as a tick, clicked to jump
/// (CoordinateProposal.md §8). Painted, not controls — a thousand-line file has a thousand
/// changes and we will not allocate for them.</summary>
public sealed class DiffOverview : Control
{
    private readonly List<(int Start, int End, bool Incoming)> runs = new();
    private int count;

    public event Action<int>? Jump;

    internal void SetMarks(IReadOnlyList<(bool Buffered, bool Remote)> marks)
    {
        runs.Clear();
        count = marks.Count;
        // Buffered changes draw on the left half, remote on the right; a conflict is both
        // edges at once.
        foreach (var incoming in new[] { false, true })
        {
            int start = -1;
            // The loop runs one step past the last mark so that the off value at i == count closes
            // any run still open. For example, with 5 marks where 3 and 4 are on, the run is (3,
            // 5).
            for (int i = 0; i <= count; i++)
            {
                bool on = i < count && (incoming ? marks[i].Remote : marks[i].Buffered);
                if (on && start < 0) start = i;
                if (!on && start >= 0) { runs.Add((start, i, incoming)); start = -1; }
            }
        }
        InvalidateVisual();
    }

    public override void Render(DrawingContext context)
    {
        context.FillRectangle(Palette.Hunk, new Rect(Bounds.Size));
        foreach (var (start, end, incoming) in runs)
        {
            // Runs are half-open [Start, End), scaled from mark index to height. At a height of
            // 500 with 100 marks, run (10, 13) gives y 50 and a height of 15. With no marks, runs
            // is empty, so this division never happens.
            double y = Bounds.Height * start / count;
            context.FillRectangle(incoming ? Palette.Add : Palette.Del,
                new Rect(incoming ? Bounds.Width / 2 : 0, y, Bounds.Width / 2,
                         Math.Max(2, Bounds.Height * (end - start) / count)));
        }
    }

    protected override void OnPointerPressed(PointerPressedEventArgs e)
    {
        base.OnPointerPressed(e);
        // This guard also keeps count - 1 below from going negative in the clamp.
        if (count <= 0 || Bounds.Height <= 0) return;
        double y = e.GetPosition(this).Y;
        // A press at y 250 on a height of 500 with 100 marks jumps to 50. A press on the bottom
        // edge would give count, so the clamp pulls it back to the last index.
        Jump?.Invoke(Math.Clamp((int)(y / Bounds.Height * count), 0, count - 1));
    }
}
