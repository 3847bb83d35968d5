/*
 * Supplies the brushes and row records the diff view binds to. FileDiffVm.From turns a client
 * FileDiff into a summary plus, for non-binary files, rows from DiffLineVm.From, which emits one
 * header row per hunk followed by colored line rows. Palette holds the fixed brushes used by both.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia.Media;
using EvviLix.Client;

namespace EvviLix.UI.ViewModels;

public static class Palette
{
    public static readonly IBrush Ink = Brush.Parse("#121418");
    public static readonly IBrush Ink2 = Brush.Parse("#4C5056");
    public static readonly IBrush Ink3 = Brush.Parse("#8A8D92");
    public static readonly IBrush Add = Brush.Parse("#2D6A4E");
    public static readonly IBrush AddBg = Brush.Parse("#E2F0E4");
    public static readonly IBrush Del = Brush.Parse("#A13A22");
    public static readonly IBrush DelBg = Brush.Parse("#F8E0DC");
    public static readonly IBrush Mod = Brush.Parse("#23467A");
    public static readonly IBrush ModBg = Brush.Parse("#D9E1EC");
    public static readonly IBrush Signal = Brush.Parse("#FF4F00");
    public static readonly IBrush SignalSoft = Brush.Parse("#F8D9C8");
    public static readonly IBrush Hunk = Brush.Parse("#F0F0F0");
    public static readonly IBrush None = Brushes.Transparent;

    /// <summary>
    /// A branch other than main gets a stable color from seven by hashing its characters, e.g.
    /// "ab": 97*31+98 = 3105, 3105 % 7 = 4, giving "#226B73".
    /// </summary>
    public static IBrush Lane(string branch)
    {
        if (branch == "main") return Ink;
        string[] lanes = { "#23467A", "#2D6A4E", "#7A4E23", "#5B3A7A", "#226B73", "#7A2350", "#4F5B23" };
        var hash = 0;
        foreach (var ch in branch)
            hash = hash * 31 + ch;
        return Brush.Parse(lanes[Math.Abs(hash) % lanes.Length]);
    }
}

public sealed record DiffLineVm(string OldNo, string NewNo, string Sign, string Text, IBrush Background, IBrush Foreground)
{
    public static IEnumerable<DiffLineVm> From(IEnumerable<Hunk> hunks, int max = 4000)
    {
        var count = 0;
        foreach (var hunk in hunks)
        {
            yield return new DiffLineVm("", "", "",
                $"@@ −{hunk.OldStart},{hunk.OldLen}  +{hunk.NewStart},{hunk.NewLen} @@",
                Palette.Hunk, Palette.Ink3);

            foreach (var line in hunk.Lines)
            {
                // Only content lines are counted, not hunk headers; past max the whole sequence
                // stops, even mid-hunk, so at most max content lines appear.
                if (++count > max) yield break;

                // Kinds other than '+' and '-' render as context rows with a transparent
                // background and no sign.
                var (background, foreground, sign) = line.Kind switch
                {
                    '+' => (Palette.AddBg, Palette.Add, "+"),
                    '-' => (Palette.DelBg, Palette.Del, "−"),
                    _ => (Palette.None, Palette.Ink2, ""),
                };

                yield return new DiffLineVm(
                    line.OldNo?.ToString() ?? "",
                    line.NewNo?.ToString() ?? "",
                    sign,
                    line.Text.Replace("\t", "    "),
                    background,
                    foreground);
            }
        }
    }
}

public sealed class FileDiffVm
{
    public required string Path { get; init; }
    public required string Action { get; init; }
    public required string Summary { get; init; }
    public required List<DiffLineVm> Lines { get; init; }

    public bool HasLines => Lines.Count > 0;
    public IBrush ActionBrush => ActionColor(Action);
    public string ActionTag => Action.ToUpperInvariant();

    public static IBrush ActionColor(string action) => action switch
    {
        "add" => Palette.Add,
        "delete" => Palette.Del,
        "edit" => Palette.Mod,
        "conflict" => Palette.Signal,
        _ => Palette.Ink2,
    };

    /// <summary>
    /// Binary files get an empty row list, so HasLines is false, and their summary shows both sizes
    /// with thousands separators.
    /// </summary>
    public static FileDiffVm From(FileDiff d) => new()
    {
        Path = d.Path,
        Action = d.Action,
        Summary = d.Binary
            ? $"BINARY · {d.OldSize:N0} → {d.NewSize:N0} BYTES"
            : $"+{d.Added}  −{d.Removed}",
        Lines = d.Binary ? new List<DiffLineVm>() : DiffLineVm.From(d.Hunks, 4000).ToList(),
    };
}
