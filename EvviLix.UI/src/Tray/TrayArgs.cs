/*
 * Builds tray launch settings from command-line arguments, or null without the tray flag; missing
 * options fall back to saved settings or defaults.
 */
using System;
using System.Linq;
using EvviLix.UI.Views;

namespace EvviLix.UI.Tray;

public sealed record TrayArgs(string Root, string Listen, bool Start)
{
    public static TrayArgs? Parse(string[] args)
    {
        if (!args.Contains("--server-tray")) return null;
        return new TrayArgs(
            Option("--root", args) ?? Settings.Load().ServerRoot ?? "",
            Option("--listen", args) ?? "127.0.0.1:7878",
            args.Contains("--start"));
    }

    /// <summary>
    /// Takes the token after the first matching name, or null if the name is absent or last.
    /// </summary>
    private static string? Option(string name, string[] args) =>
        args.SkipWhile(a => a != name).Skip(1).FirstOrDefault();
}
