using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using EvviLix.Client;
using EvviLix.UI.Shell;

namespace EvviLix.UI.Controls;

/// <summary>An agent chat's status as a small coloured dot, in the colour ThreadStatus.Brush gives it.
/// A chat that has not been sent a message yet draws as an empty ring.</summary>
public sealed class StatusIcon : Control
{
    public static readonly IBrush Green = Brush.Parse("#2E9E4F");
    public static readonly IBrush Orange = Brush.Parse("#E07B00");
    public static readonly IBrush Red = Brush.Parse("#C62828");
    public static readonly IBrush Rust = Brush.Parse("#B5471B");
    public static readonly IBrush Blue = Brush.Parse("#1F6FD1");
    public static readonly IBrush Amber = Brush.Parse("#D9A400");
    public static readonly IBrush Purple = Brush.Parse("#7B4FC4");

    public static readonly StyledProperty<ChatStatus> StatusProperty =
        AvaloniaProperty.Register<StatusIcon, ChatStatus>(nameof(Status));

    public ChatStatus Status { get => GetValue(StatusProperty); set => SetValue(StatusProperty, value); }

    /// <summary>
    /// Without this registration, a new status would not repaint the dot.
    /// </summary>
    static StatusIcon() => AffectsRender<StatusIcon>(StatusProperty);
    public StatusIcon() { Width = 12; Height = 12; VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center; }

    public override void Render(DrawingContext ctx)
    {
        var centre = new Point(Bounds.Width / 2, Bounds.Height / 2);
        var radius = Math.Max(1, Math.Min(Bounds.Width, Bounds.Height) / 2 - 1);
        if (Status == ChatStatus.None) ctx.DrawEllipse(null, new Pen(Native.Dim, 1.5), centre, radius, radius);
        else ctx.DrawEllipse(ThreadStatus.Brush(Status), null, centre, radius, radius);
    }
}
