/*
 * Shared brushes for the shell. The fixed colours are parsed once when the class is first used.
 * BrushOf reads a named brush from the application resources and falls back to Dim. The state
 * mappers turn status and marking strings into brushes, and an unknown string gets a fallback.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using EvviLix.Client;

namespace EvviLix.UI.Shell;

/// <summary>Shared brushes and state colours.</summary>
public static class Native
{
    public static readonly IBrush Ink = Brush.Parse("#1A1A1A");
    public static readonly IBrush Dim = Brush.Parse("#6A6A6A");
    public static readonly IBrush Signal = Brush.Parse("#C8461A");
    public static readonly IBrush Ok = Brush.Parse("#2E7D4F");
    public static readonly IBrush Accent = Brush.Parse("#1F5FA8");
    public static readonly IBrush Error = Brush.Parse("#B3261E");

    /// <summary>A brush from the application's resources (Bg, Ink, Line, …); Dim when the key is missing.</summary>
    public static IBrush BrushOf(string key) =>
        Application.Current?.TryFindResource(key, out var value) == true && value is IBrush brush ? brush : Dim;
    /// <summary>The window background and the body text colour.</summary>
    public static IBrush Base => BrushOf("WinBg");
    /// <summary>
    /// Text is the fixed Ink brush, not a resource lookup like Base.
    /// </summary>
    public static IBrush Text => Ink;

    /// <summary>
    /// Matching is exact and case-sensitive. For example, "Approved" is not "approved", so it falls
    /// through to Signal.
    /// </summary>
    public static IBrush ReviewState(string s) => s switch
    {
        "approved" => Ok,
        "rejected" => Error,
        "submitted" => Accent,
        "merged" => Accent,
        "closed" => Dim,
        _ => Signal,
    };

    /// <summary>
    /// Any state not listed, including an empty one, is drawn Dim.
    /// </summary>
    public static IBrush ItemState(string s) => s switch
    {
        "open" => Signal,
        "active" => Accent,
        "resolved" => Ok,
        "verified" => Ok,
        _ => Dim,
    };

    /// <summary>
    /// Each call parses a fresh brush, unlike the cached fields above. Only the three exact marking
    /// strings are coloured, and anything else gets Dim.
    /// </summary>
    public static IBrush Marking(string m) => m switch
    {
        "PROPRIETARY" => Brush.Parse("#1F5FA8"),
        "CUI" => Brush.Parse("#5B2C83"),
        "CUI//SP-EXPT" => Brush.Parse("#8A1C1C"),
        _ => Dim,
    };
}
