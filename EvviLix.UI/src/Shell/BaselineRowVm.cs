/*
 * Wraps a Baseline as a display row, passing its fields through and formatting its change, time,
 * item and kind colour.
 */
using Avalonia.Media;
using EvviLix.Client;

namespace EvviLix.UI.Shell;

/// <summary>A named entry point (Baselines screen).</summary>
public sealed record BaselineRowVm(Baseline B)
{
    public string Name  => B.Name;
    public string Kind  => B.Kind;
    /// <summary>
    /// Only "release" gets the signal colour; any other kind gets the accent.
    /// </summary>
    public IBrush KindBrush => B.Kind == "release" ? Native.Signal : Native.Accent;
    public string Branch => B.Branch;
    public string Change => $"@{B.Change}";
    public string By    => B.CreatedBy;
    public string When  => Time.Utc(B.CreatedNs);
    public string Description => B.Description;
    public string Item  => B.Item is { } i ? $"#{i}" : "";
}
