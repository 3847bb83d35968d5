/*
 * Paints a 16-by-16 badge for a kind key and maps file names to those keys. ForFile turns a name's
 * extension into a key, and a caller puts that key in Kind. Registering Kind with AffectsRender
 * makes each change redraw the control. Render then switches on the key and draws shapes and text
 * straight into a fixed 16-unit space. Render also knows keys that ForFile never returns, such as
 * merge, folder or desk. Any other key, null included, gets a grey question-mark badge.
 */
using System;
using System.Globalization;
using System.IO;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;

namespace EvviLix.UI.Controls;

/// <summary>A file kind as a small painted badge: colour plus monogram, no icon assets.
/// Each reads at 16px without colour being the only signal (EvviLix.md §14) —
/// W/X/P/PDF/≡, plus the module kinds (EvviLix §15): merge, and kind badges for
/// Section / Repository / Library / Branch / Workspace.</summary>
public sealed class Glyph : Control
{
    /// <summary>
    /// A styled property, so Kind can be bound or set by a style as well as in code.
    /// </summary>
    public static readonly StyledProperty<string?> KindProperty =
        AvaloniaProperty.Register<Glyph, string?>(nameof(Kind));

    /// <summary>
    /// The family string names two fonts, and the weight is bold for every piece of text drawn
    /// here, since the monograms are only a few units tall.
    /// </summary>
    private static readonly Typeface Face = new("Segoe UI, IBM Plex Sans",
        weight: FontWeight.Bold);

    public string? Kind { get => GetValue(KindProperty); set => SetValue(KindProperty, value); }

    /// <summary>
    /// Without AffectsRender, setting Kind would leave the old drawing on screen until something
    /// else caused a repaint.
    /// </summary>
    static Glyph() => AffectsRender<Glyph>(KindProperty);
    /// <summary>
    /// The size is fixed because Render draws at absolute coordinates inside 0 to 16 and never
    /// scales. A larger Width would only add empty space to the right of the drawing.
    /// </summary>
    public Glyph() { Width = 16; Height = 16; VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center; }

    /// <summary>
    /// The extension is lowercased with the invariant culture, so "Report.DOCX" gives "word". A
    /// name with no extension, or any extension not listed, falls to "code".
    /// </summary>
    public static string ForFile(string name) => Path.GetExtension(name).ToLowerInvariant() switch
    {
        ".docx" or ".doc" or ".rtf" => "word",
        ".xlsx" or ".xls" or ".csv" => "excel",
        ".pptx" or ".ppt" => "powerpoint",
        ".pdf" => "pdf",
        ".txt" or ".md" => "text",
        ".jpg" or ".jpeg" or ".png" or ".gif" or ".bmp" or ".webp" => "image",
        ".mp4" or ".mkv" or ".webm" or ".mov" or ".avi" => "video",
        ".bin" or ".hex" or ".elf" or ".zip" => "binary",
        _ => "code",
    };

    /// <summary>
    /// Centres the text in r by splitting the leftover space evenly. For a box at X 1 and width 14
    /// holding text 8 wide, x = 1 + (14 - 8) / 2 = 4.
    /// </summary>
    private static void Letter(DrawingContext ctx, string text, Rect r, IBrush fg, double size)
    {
        var ft = new FormattedText(text, CultureInfo.InvariantCulture, FlowDirection.LeftToRight,
                                   Face, size, fg);
        ctx.DrawText(ft, new Point(r.X + (r.Width - ft.Width) / 2, r.Y + (r.Height - ft.Height) / 2));
    }

    public override void Render(DrawingContext ctx)
    {
        var white = Brushes.White;
        // Fills the 14-unit square inset 1 from each edge and centres the label in it. Callers
        // pass a smaller font size for wider labels, for example 6.5 for "PDF" against the default
        // 9 for a single letter.
        void Badge(string colour, string text, double size = 9)
        {
            ctx.FillRectangle(Brush.Parse(colour), new Rect(1, 1, 14, 14));
            Letter(ctx, text, new Rect(1, 1, 14, 14), white, size);
        }

        // Null matches no case and goes to the default badge.
        switch (Kind)
        {
            case "word": Badge("#2B579A", "W"); break;
            case "excel": Badge("#217346", "X"); break;
            case "powerpoint": Badge("#B7472A", "P"); break;
            case "pdf": Badge("#A4262C", "PDF", 6.5); break;
            case "text": Badge("#5D6D7E", "≡", 10); break;
            case "binary": Badge("#6B5AA8", "01", 7); break;
            case "code": Badge("#454B52", "{}", 8.5); break;
            // Uses the same colour as "binary", so only the letter K tells the two apart.
            case "program": Badge("#6B5AA8", "K"); break;

            case "image":
                ctx.FillRectangle(Brush.Parse("#2E7D9A"), new Rect(1, 2, 14, 12));
                ctx.DrawEllipse(white, null, new Point(5, 6), 1.5, 1.5);
                // A sun dot at (5, 6) above a filled outline with two peaks.
                ctx.DrawGeometry(white, null, Geometry.Parse("M2.5,12.5 L6.5,8 L9,10.5 L11,8.5 L13.5,12.5 Z"));
                break;
            case "video":
                ctx.FillRectangle(Brush.Parse("#8E3B8E"), new Rect(1, 2, 14, 12));
                ctx.DrawGeometry(white, null, Geometry.Parse("M6,5 L11.5,8 L6,11 Z"));
                break;
            case "merge":
                var merge = new Pen(Brush.Parse("#1F5FA8"), 1.5);
                // Two strands start at x 4 and x 12 and curve into x 8 at y 12. The dot below
                // marks where they join.
                ctx.DrawGeometry(null, merge, Geometry.Parse("M4,2 V6 C4,9 8,9 8,12 M12,2 V6 C12,9 8,9 8,12 V14"));
                ctx.DrawEllipse(Brush.Parse("#1F5FA8"), null, new Point(8, 13.5), 1.8, 1.8);
                break;
            case "folder":
                ctx.FillRectangle(Brush.Parse("#C9962E"), new Rect(1, 3, 7, 3));
                ctx.FillRectangle(Brush.Parse("#D9A93B"), new Rect(1, 5, 14, 9));
                break;

            case "section":
                ctx.FillRectangle(Brush.Parse("#8A8F96"), new Rect(2, 2, 12, 12));
                ctx.FillRectangle(white, new Rect(4, 5, 8, 1.5));
                ctx.FillRectangle(white, new Rect(4, 8, 8, 1.5));
                ctx.FillRectangle(white, new Rect(4, 11, 5, 1.5));
                break;
            case "repo":
                ctx.FillRectangle(Brush.Parse("#3C4650"), new Rect(1, 1, 14, 14));
                // Three bars 3 units apart, at y 4.5, 7.5 and 10.5.
                for (int s = 0; s < 3; s++) ctx.FillRectangle(white, new Rect(4, 4.5 + s * 3, 8, 1.5));
                break;
            // A library is a shelf — the book around the repo's stack (EvviLix.md §15).
            case "library":
                ctx.FillRectangle(Brush.Parse("#5B7896"), new Rect(1, 1, 14, 14));
                ctx.DrawRectangle(null, new Pen(white, 1.5), new Rect(4, 5, 8, 7));
                ctx.FillRectangle(white, new Rect(4, 4, 8, 2.5));
                break;
            case "threads":
                ctx.FillRectangle(Brush.Parse("#4F6B8A"), new Rect(1, 2, 14, 12));
                // Three dots 3.5 apart, at x 4.5, 8 and 11.5, all on the centre line.
                for (int c = 0; c < 3; c++)
                    ctx.DrawEllipse(white, null, new Point(4.5 + c * 3.5, 8), 1.3, 1.3);
                break;

            // One branch of the version graph (EvviLix.md §15.2) — the stem and the node,
            // drawn this small.
            case "branch":
                var stem = new Pen(Brush.Parse("#4A5058"), 1.5);
                // A ring of radius 5 and a solid dot share the centre (8, 8).
                ctx.DrawEllipse(null, stem, new Point(8, 8), 5, 5);
                ctx.DrawEllipse(Brush.Parse("#4A5058"), null, new Point(8, 8), 1.8, 1.8);
                break;
            // The machine's whole state as one value: its workspace in hand, its catalogue
            // open (CoordinateProposal §2.2). Drawn as a window and a stand.
            case "workspace":
                ctx.DrawRectangle(Brush.Parse("#DCE6F0"),
                    new Pen(Brush.Parse("#4A5058"), 1), new Rect(1.5, 3.5, 13, 9));
                ctx.FillRectangle(Brush.Parse("#4A5058"), new Rect(5, 13, 6, 1.5));
                break;
            // A clock, drawn at tree size (EvviLix.md §13).
            case "history":
                ctx.DrawEllipse(white, new Pen(Brush.Parse("#4A5058"), 1.3), new Point(8, 8), 6.5, 6.5);
                // Both hands start from (8, 8.5): one runs up to y 4.5 and the other runs down and
                // to the right.
                ctx.DrawLine(new Pen(Brush.Parse("#1F5FA8"), 1.4), new Point(8, 4.5), new Point(8, 8.5));
                ctx.DrawLine(new Pen(Brush.Parse("#1F5FA8"), 1.4), new Point(8, 8.5), new Point(10.5, 10));
                break;
            // A shield with a tick: the topbar's Administration (EvviLix.md §13).
            case "admin":
                ctx.DrawGeometry(Brush.Parse("#3C4650"), null, Geometry.Parse(
                    "M8,1 L14,3.5 V8 C14,11.5 11.5,14 8,15 C4.5,14 2,11.5 2,8 V3.5 Z"));
                ctx.DrawGeometry(null, new Pen(white, 1.5),
                    Geometry.Parse("M5.2,8 L7.2,10 L10.8,6"));
                break;
            // One desk session (EvviLix.md §13).
            case "desk":
                ctx.FillRectangle(Brush.Parse("#1F5FA8"), new Rect(1, 1, 14, 14));
                ctx.FillRectangle(white, new Rect(3.5, 4, 4, 4));
                ctx.FillRectangle(white, new Rect(8.5, 4, 4, 1.5));
                ctx.FillRectangle(white, new Rect(8.5, 6.5, 4, 1.5));
                ctx.FillRectangle(white, new Rect(3.5, 10, 9, 1.5));
                break;

            // Covers null and any key the cases above do not name.
            default: Badge("#8A8F96", "?"); break;
        }
    }
}
