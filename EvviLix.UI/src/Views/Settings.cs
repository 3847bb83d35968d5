/*
 * Stores one JSON record in the roaming data folder; loading falls back to defaults on any error
 * and saving ignores failures.
 */
using System.IO;
using System.Text.Json;
using EvviLix.Client;

namespace EvviLix.UI.Views;

/// Per-user configuration persistence.
public static class Settings
{
    private static string FilePath => Path.Combine(Brand.RoamingData, "desktop.json");

    public static Data Load()
    {
        // A missing or malformed file, or a JSON null, gives a record with null server and user,
        // so callers never get null.
        try { return JsonSerializer.Deserialize<Data>(File.ReadAllText(FilePath)) ?? new(null, null); }
        catch { return new(null, null); }
    }

    public static void Save(Data d)
    {
        try
        {
            // Creates the roaming folder on the first save.
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
            File.WriteAllText(FilePath, JsonSerializer.Serialize(d));
        }
        catch { }
    }

    public sealed record Data(
        string? Server,
        string? User,
        string? ServerRoot = null,
        bool?   AutoDiscover = null,
        bool?   DevMode      = null);
}
