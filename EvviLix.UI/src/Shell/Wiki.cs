using System.Text.Json;
using Avalonia.Media.Imaging;
using CommunityToolkit.Mvvm.ComponentModel;
using EvviLix.Client;

namespace EvviLix.UI.Shell;

/// <summary>A wiki scope choice: the label shown to the user and the scope it selects.</summary>
public sealed record WikiScopeVm(string Label, string Scope) { public override string ToString() => Label; }

public sealed record WikiRevRowVm(WikiRev R)
{
    public string Rev => $"r{R.Rev}";
    public string Author => R.Author;
    public string When => Time.Relative(R.TimeNs);
    public long WhenOrder => R.TimeNs;
    /// <summary>
    /// A deleted revision always shows "(deleted)", followed by its comment only when there is one.
    /// </summary>
    public string Comment => R.Deleted ? "(deleted)" + (R.Comment.Length > 0 ? " " + R.Comment : "") : R.Comment;
}

public sealed record WikiDraft(string Title, string Text, string Comment, uint? BaseRev, long SavedTicks);
/// <summary>Unsaved wiki edits that outlive the app: persisted as one JSON file in the
/// user's home folder, keyed by the caller, and kept until removed.</summary>
public sealed class WikiDrafts
{
    private Dictionary<string, WikiDraft>? drafts;
    private int generation;
    private static string DraftsFile => Path.Combine(Brand.UserHome, "desktop-wiki-drafts.json");

    private Dictionary<string, WikiDraft> All()
    {
        if (drafts is not null) return drafts;
        // The empty set is assigned before reading, so a failed read still leaves a usable set and
        // the file is never retried.
        drafts = [];
        if (OperatingSystem.IsBrowser()) return drafts;   // no filesystem, no persistence
        // A file holding JSON null yields an empty set.
        try { if (File.Exists(DraftsFile)) drafts = JsonSerializer.Deserialize<Dictionary<string, WikiDraft>>(File.ReadAllText(DraftsFile)) ?? []; }
        catch (Exception) { /* a corrupt drafts file is not worth a log line here; it gets overwritten on the next save */ }
        return drafts;
    }
    public WikiDraft? Get(string key) => All().GetValueOrDefault(key);
    public void Set(string key, WikiDraft draft) { All()[key] = draft; WriteSoon(); }
    /// <summary>
    /// Empty keys are ignored, and the file is rewritten only when something was actually removed.
    /// </summary>
    public void Remove(string key) { if (key.Length > 0 && All().Remove(key)) WriteSoon(); }

    // Debounced: changes coalesce into one write 400ms after the last, a later
    // change supersedes the pending one via generation
    private async Task WriteSoon()
    {
        if (OperatingSystem.IsBrowser()) return;
        // Each call claims a new generation; after the delay only the latest one writes.
        int mine = ++generation;
        await Task.Delay(400);
        if (mine != generation) return;
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(DraftsFile)!);
            // Writing to a temp file and then moving it over the old one keeps an interrupted
            // write from truncating the drafts file.
            string tmp = DraftsFile + ".tmp";
            // The whole set is serialized at write time, so every edit made during the delay is
            // included.
            await File.WriteAllTextAsync(tmp, JsonSerializer.Serialize(All()));
            File.Move(tmp, DraftsFile, true);
        }
        catch (IOException) { }                     // a locked file is written again on the next edit
        catch (UnauthorizedAccessException) { }
    }
}
