using System;
using System.IO;

namespace EvviLix.Client;

/// <summary>
/// The app was renamed Stratum -> EvviLix. The client puts several things on disk by name -
/// the per-user state folder, the profile app-data folder, the chat author. Renaming those by
/// taking the name away from them would strand an existing user's profiles and history, so each
/// resolves the EvviLix path and falls back to the legacy Stratum one while it exists: whoever
/// already has data keeps it, and anyone new only ever sees the new names.
/// </summary>
public static class Brand
{
    public const string StateDirName     = ".evvilix";
    public const string LegacyStateDirName = ".stratum";

    public const string AppFolder        = "EvviLix";
    public const string LegacyAppFolder  = "Stratum";

    // The chat author marks a message (or a participant's metadata) as coming from the app itself
    // rather than a co-host. A rename changed it, so "is this from the app" has to accept both.
    public const string ChatAuthor       = "EvviLix";
    public const string LegacyChatAuthor = "Stratum";

    public static bool IsAppAuthor(string? author) =>
        author == ChatAuthor || author == LegacyChatAuthor;

    /// <summary>Reads an EVVILIX_* variable, falling back to the legacy STRATUM_* one.</summary>
    public static string? Env(string name)
    {
        string? value = Environment.GetEnvironmentVariable(name);
        // An empty value counts as unset. Names without the EVVILIX_ prefix have no legacy twin
        // and come back as read.
        if (!string.IsNullOrEmpty(value) || !name.StartsWith("EVVILIX_", StringComparison.Ordinal))
            return value;

        // The prefix is swapped and the rest kept, so EVVILIX_HOME falls back to STRATUM_HOME.
        string? legacy = Environment.GetEnvironmentVariable("STRATUM_" + name.Substring("EVVILIX_".Length));
        // When neither is set, the new variable's own null or empty value is returned.
        return string.IsNullOrEmpty(legacy) ? value : legacy;
    }

    /// <summary>
    /// <paramref name="dir"/>/<paramref name="name"/>, reusing the legacy
    /// <paramref name="dir"/>/<paramref name="legacy"/> when only it exists - and renaming it along
    /// the way, so the two names do not drift apart afterwards.
    /// </summary>
    public static string Migrate(string dir, string name, string legacy)
    {
        string current = Path.Combine(dir, name);
        // The new name wins even when the legacy one also exists, and the legacy entry is then
        // left untouched. This check must come first, since moving onto an existing target would
        // fail.
        if (Directory.Exists(current) || File.Exists(current))
            return current;

        string stale = Path.Combine(dir, legacy);
        try
        {
            if (Directory.Exists(stale)) { Directory.Move(stale, current); return current; }
            if (File.Exists(stale))      { File.Move(stale, current);      return current; }
        }
        // If the rename loses a race - or cannot happen at all - keep using what is already there.
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Callers get the legacy path, so they keep reading the old data.
            return stale;
        }
        // When neither exists, the new path is returned without being created.
        return current;
    }

    /// <summary>
    /// The per-user state folder, with the legacy <c>.stratum</c> one migrated so an existing
    /// user's data survives the rename. <c>EVVILIX_HOME</c> points the whole folder elsewhere.
    /// </summary>
    public static string UserHome
    {
        get
        {
            string? home = Env("EVVILIX_HOME");
            // An empty override falls through to the migrated folder under the user profile.
            return home is {Length: > 0}
                ? home
                : Migrate(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
                          StateDirName, LegacyStateDirName);
        }
    }

    /// <summary>The profile's local app-data folder, migrated from the legacy name in place.</summary>
    public static string LocalData =>
        Migrate(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.Create),
                AppFolder, LegacyAppFolder);

    /// <summary>
    /// The roaming app-data folder, migrated from the legacy name in the same way as LocalData.
    /// </summary>
    public static string RoamingData =>
        Migrate(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData, Environment.SpecialFolderOption.Create),
                AppFolder, LegacyAppFolder);

    /// <summary>The per-profile state folder, migrated from <c>.stratum</c>.</summary>
    public static string StateDir(string root) =>
        Migrate(root, StateDirName, LegacyStateDirName);

    /// <summary>Either name of the per-user state folder - for skipping it when walking a user folder.</summary>
    public static bool IsStateDirName(string name) =>
        name.Equals(StateDirName, StringComparison.OrdinalIgnoreCase)
     || name.Equals(LegacyStateDirName, StringComparison.OrdinalIgnoreCase);
}
