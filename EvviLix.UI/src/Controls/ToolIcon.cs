/*
 * Paints a small command icon whose shape is picked by the string Kind. Render switches on Kind
 * and draws one fixed recipe per name from path strings, rectangles and ellipses on a 24-unit
 * canvas. Null and any name the switch does not list fall through to a plain rounded square with a
 * dot. The static constructor ties Kind to rendering so that a change repaints the icon, and
 * Outline supplies the rounded pens that the recipes share with the default grey stroke.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;

namespace EvviLix.UI.Controls;

/// <summary>
/// Draws the toolbar icon for a command. Geometries are hand-authored to read as
/// recognisable at 24px.
/// </summary>
public sealed class ToolIcon : Control
{
    /// <summary>
    /// The switch in Render compares Kind by exact, case-sensitive string equality, so "Get" or a
    /// name with surrounding spaces draws the fallback icon.
    /// </summary>
    public static readonly StyledProperty<string> KindProperty =
        AvaloniaProperty.Register<ToolIcon, string>(nameof(Kind));

    /// <summary>
    /// These named brushes are parsed once when the type initialises and are shared by every
    /// instance. The few colours parsed inline in Render are parsed again on each paint.
    /// </summary>
    private static readonly IBrush Grey = Brush.Parse("#4A5058");
    private static readonly IBrush Green = Brush.Parse("#1F7A46");
    private static readonly IBrush Orange = Brush.Parse("#E0571B");
    private static readonly IBrush Blue = Brush.Parse("#1F5FA8");
    private static readonly IBrush Red = Brush.Parse("#B3261E");

    public string Kind
    {
        get => GetValue(KindProperty);
        set => SetValue(KindProperty, value);
    }

    /// <summary>
    /// Registering Kind with AffectsRender invalidates the visual whenever Kind changes. Without
    /// it, an icon would keep showing its old shape until something else forced a repaint.
    /// </summary>
    static ToolIcon() => AffectsRender<ToolIcon>(KindProperty);

    /// <summary>
    /// Every coordinate in Render lies between 0 and 24, and no transform scales them. Giving the
    /// control another size therefore leaves the drawing at its 24-unit size rather than resizing
    /// it.
    /// </summary>
    public ToolIcon()
    {
        Width = 24;
        Height = 24;
    }

    /// <summary>
    /// Geometry.Parse reads SVG-style path data. G does no caching, so each Render parses every
    /// path it draws afresh.
    /// </summary>
    private static Geometry G(string d) => Geometry.Parse(d);

    /// <summary>
    /// Within each case, later calls paint over earlier ones, so call order sets the layering. A
    /// white-filled outline drawn first hides whatever sits behind the control, and the coloured
    /// mark drawn after it lands on top. The shared stroke is the same pen that Outline(Grey) would
    /// build.
    /// </summary>
    public override void Render(DrawingContext ctx)
    {
        var stroke = new Pen(Grey, 1.6, lineCap: PenLineCap.Round, lineJoin: PenLineJoin.Round);
        switch (Kind)
        {
            case "get": // page with check
                // The null fill leaves the page interior transparent. The checkin case draws the
                // same shapes with a white fill and a check 2 units wide.
                ctx.DrawGeometry(null, stroke, G("M5 4h9l5 5v11H5z"));
                ctx.DrawGeometry(null, Outline(Green), G("M9 12l2.4 2.4L15.5 10"));
                break;
            case "submit": // page with up arrow
                ctx.DrawGeometry(null, stroke, G("M6 4h12v16H6z"));
                ctx.DrawGeometry(null, Outline(Orange), G("M12 16V8M8.5 11.5L12 8l3.5 3.5"));
                break;
            case "revert":
                ctx.DrawGeometry(null, stroke, G("M5 4h9l5 5v11H5z"));
                ctx.DrawGeometry(null, Outline(Red), G("M15 12H9m3.5-3.5L9 12l3.5 3.5"));
                break;
            case "checkout": // page + lock
                ctx.DrawGeometry(Brushes.White, stroke, G("M5 4h9l5 5v11H5z"));
                // The lock body is filled after the white page, so it covers part of the page. The
                // shackle drawn next starts at the body's top edge, y 13, and rises from there.
                ctx.FillRectangle(Brush.Parse("#2B579A"), new Rect(10, 13, 7, 6)); // blue lock body
                ctx.DrawGeometry(null, Outline(Brush.Parse("#2B579A")), G("M11 13v-2a2.5 2.5 0 0 1 5 0v2"));
                break;
            case "checkin":
                ctx.DrawGeometry(Brushes.White, stroke, G("M5 4h9l5 5v11H5z"));
                ctx.DrawGeometry(null, Outline(Green, 2), G("M9 12l2.4 2.4L15.5 10"));
                break;
            case "compare":
                ctx.DrawRectangle(Brushes.White, Outline(Grey, 1.5), new Rect(2.5, 4, 8, 15));
                ctx.DrawRectangle(Brushes.White, Outline(Grey, 1.5), new Rect(13.5, 4, 8, 15));
                ctx.DrawGeometry(null, Outline(Red, 1.5), G("M5 8h3M14 11h4"));
                ctx.DrawGeometry(null, Outline(Blue, 1.5), G("M19 14h-3M10 17H6"));
                break;
            case "history": // clock
                ctx.DrawEllipse(Brushes.White, stroke, new Point(12, 12), 8.5, 8.5);
                ctx.DrawGeometry(null, Outline(Blue), G("M12 7.5V12l3 2"));
                break;
            case "branch":
                ctx.DrawEllipse(null, stroke, new Point(7, 5), 2, 2);
                ctx.DrawEllipse(null, stroke, new Point(7, 19), 2, 2);
                // Drawing the dot with both a fill and a pen of the same brush adds half of the
                // 1.6 stroke to its edge. The dot therefore reads as radius 2.8 rather than 2.
                ctx.DrawEllipse(Orange, Outline(Orange), new Point(17, 8), 2, 2);
                ctx.DrawGeometry(null, stroke, G("M7 7v10M17 10c0 3-5 3-8 3"));
                break;
            case "merge":
                ctx.DrawEllipse(null, stroke, new Point(7, 5), 2, 2);
                ctx.DrawEllipse(null, stroke, new Point(17, 5), 2, 2);
                ctx.DrawEllipse(Blue, Outline(Blue), new Point(12, 19), 2, 2);
                ctx.DrawGeometry(null, stroke, G("M7 7v3c0 4 5 4 5 9M17 7v3"));
                break;
            case "review": // clipboard + check
                ctx.DrawGeometry(Brushes.White, stroke, G("M8 4h8l1 2V5h-1v13H7V5H6v1z"));
                ctx.DrawGeometry(null, Outline(Green, 1.9), G("M9 12l2.2 2.2L15 9.5"));
                break;
            case "item":
                ctx.DrawRectangle(Brushes.White, stroke, new Rect(4, 4, 16, 16));
                ctx.DrawEllipse(null, Outline(Orange, 2), new Point(12, 12), 3.5, 3.5);
                break;
            case "baseline":
                ctx.DrawRectangle(Brushes.White, Outline(Grey, 1.5), new Rect(3, 4, 18, 16));
                ctx.DrawGeometry(null, Outline(Grey, 1.5), G("M3 9h18"));
                ctx.FillRectangle(Orange, new Rect(15, 9, 6, 5.5));
                break;
            case "refresh":
                ctx.DrawGeometry(null, stroke, G("M12 5v2.5A5 5 0 1 1 7.9 10.2"));
                ctx.DrawGeometry(null, Outline(Blue), G("M20 4v5.5h-5.5"));
                break;
            case "upload":
                ctx.DrawGeometry(Brushes.White, stroke, G("M17 3H7a2 2 0 0 0-2 2v14a2 2 0 0 0 2 2h10a2 2 0 0 0 2-2V5z"));
                ctx.DrawGeometry(null, Outline(Orange, 1.8), G("M15 8v4H9V8H7l5 5 5-5z"));
                break;
            case "publish":
                ctx.DrawGeometry(Brushes.White, stroke, G("M17 3H7a2 2 0 0 0-2 2v14a2 2 0 0 0 2 2h10a2 2 0 0 0 2-2V5z"));
                // A null pen draws fill only, so the triangle has no outline.
                ctx.DrawGeometry(Orange, null, G("M12 19.5L9.5 17H14.5z"));
                break;
            case "restore":
                ctx.DrawGeometry(Brushes.White, stroke, G("M17 3H7a2 2 0 0 0-2 2v14a2 2 0 0 0 2 2h10a2 2 0 0 0 2-2V5z"));
                ctx.DrawGeometry(null, Outline(Blue), G("M12 18V11M9 13.5l3-3 3 3"));
                break;
            case "new":
                ctx.DrawRectangle(Brushes.White, stroke, new Rect(4, 4, 16, 16));
                ctx.DrawGeometry(null, Outline(Green, 2), G("M12 7.5v9M7.5 12h9"));
                break;
            case "admin":
                ctx.DrawGeometry(Brushes.White, stroke, G("M12 5a3 3 0 1 0 0 6 3 3 0 0 0 0-6M5 20v-1a7 7 0 0 1 14 0v1z"));
                ctx.DrawGeometry(null, Outline(Blue, 2), G("M4.9 4.9l14.2 14.2M6 9v2M6 6h3M15 18h3M18 15v3"));
                break;
            case "user":
                ctx.DrawEllipse(Brushes.White, stroke, new Point(12, 8), 4, 4);
                ctx.DrawGeometry(Brushes.White, stroke, G("M5 20v-1a7 7 0 0 1 14 0v1z"));
                break;
            case "shelve": // drawer
                ctx.DrawRectangle(Brushes.White, stroke, new Rect(3, 13, 18, 7));
                ctx.DrawGeometry(Brushes.White, stroke, G("M3 13l3.5-5.5h11L21 13"));
                ctx.DrawGeometry(null, Outline(Blue, 1.8), G("M11 16h2"));
                break;
            case "desk":
                ctx.DrawRectangle(Brushes.White, stroke, new Rect(3, 4, 18, 16));
                ctx.FillRectangle(Blue, new Rect(6, 7, 5, 5));
                ctx.DrawGeometry(null, stroke, G("M13 8h6M13 11h6M13 14h6M6 15h12"));
                ctx.FillRectangle(Orange, new Rect(16, 3, 5, 5));
                break;
            case "useradd":
                ctx.DrawEllipse(Brushes.White, stroke, new Point(10, 8), 4, 4);
                ctx.DrawGeometry(Brushes.White, stroke, G("M3 20v-1a7 7 0 0 1 11.5-5.4"));
                ctx.DrawGeometry(null, Outline(Green, 2), G("M18 13v6M15 16h6"));
                break;
            case "key":
                ctx.DrawEllipse(Brushes.White, stroke, new Point(8, 12), 4.5, 4.5);
                ctx.DrawGeometry(null, Outline(Orange, 1.8), G("M13 12h8M18.5 12v3.5M16 12v2"));
                break;
            case "start":
                ctx.DrawGeometry(Green, null, G("M7 4v16l13-8z"));
                break;
            case "agent": // stack with a coloured middle tier
                ctx.DrawGeometry(Brushes.White, stroke, G("M4 5.5 12 2l8 3.5v5L12 14 4 10.5z"));
                ctx.DrawGeometry(null, Outline(Blue, 1.4), G("M4 10.5 12 14l8-3.5M4 13.5l8 3.5 8-3.5"));
                // The orange band is drawn last, so it sits over the blue tier lines that pass
                // through its strip.
                ctx.DrawGeometry(Orange, null, G("M3.6 11.9h16.8v2.9H3.6z"));
                break;
            case "stop":
                ctx.FillRectangle(Red, new Rect(6, 6, 12, 12));
                break;
            case "restart":
                // This uses the same arc and arrow geometry as refresh. Here both strokes use the
                // green 1.8 pen, where refresh uses the grey stroke and a blue arrow.
                ctx.DrawGeometry(null, Outline(Green, 1.8), G("M12 5v2.5A5 5 0 1 1 7.9 10.2"));
                ctx.DrawGeometry(null, Outline(Green, 1.8), G("M20 4v5.5h-5.5"));
                break;
            case "disable":
                ctx.DrawEllipse(null, Outline(Red, 2), new Point(12, 12), 8, 8);
                // The diagonal runs from lower left to upper right and stays inside the radius-8
                // circle drawn above it.
                ctx.DrawLine(Outline(Red, 2), new Point(6.5, 17.5), new Point(17.5, 6.5));
                break;
            case "unlock":
                ctx.DrawRectangle(Brushes.White, stroke, new Rect(5, 11, 14, 10));
                ctx.DrawGeometry(null, Outline(Orange, 1.8), G("M8 11V8a4 4 0 0 1 7.5-1l-2 2"));
                break;
            case "folder":
                ctx.DrawGeometry(Brush.Parse("#F3D58A"), Outline(Brush.Parse("#B98A1E"), 1.4), G("M3 6h6l2 2h10v10H3z"));
                break;
            case "edit":
                ctx.DrawGeometry(Brushes.White, stroke, G("M4 5h9l5 5v9H4z"));
                ctx.DrawGeometry(null, Outline(Blue, 1.6), G("M10.5 12.5l2.5 2.5L17 10M9 15h3"));
                break;
            case "attach":
                ctx.DrawGeometry(null, Outline(Grey, 1.7),
                    G("M18 11.5l-6.5 6.5a5 5 0 0 1-7-7l8-8a3.4 3.4 0 0 1 4.8 4.8l-8 8a1.8 1.8 0 1 1-2.5-2.5l7-7"));
                break;
            case "record":
                ctx.DrawEllipse(Brushes.White, stroke, new Point(12, 12), 8.5, 8.5);
                ctx.DrawEllipse(Red, null, new Point(12, 12), 4.5, 4.5);
                break;
            case "pause":
                ctx.FillRectangle(Grey, new Rect(7, 6, 3.5, 12));
                ctx.FillRectangle(Grey, new Rect(13.5, 6, 3.5, 12));
                break;
            default:
                // This is the fallback for null and every unlisted name: a 14-unit square with
                // corner radius 2 and a grey dot of radius 2 at the centre.
                ctx.DrawRectangle(Brushes.White, stroke, new Rect(5, 5, 14, 14), 2, 2);
                ctx.DrawEllipse(Grey, null, new Point(12, 12), 2, 2);
                break;
        }
    }

    /// <summary>
    /// Builds a new pen with round caps and joins on every call. The default width of 1.6 matches
    /// the shared grey stroke, so Outline(Grey) and stroke draw identically.
    /// </summary>
    internal static Pen Outline(IBrush b, double w = 1.6) =>
        new(b, w, lineCap: PenLineCap.Round, lineJoin: PenLineJoin.Round);
}
