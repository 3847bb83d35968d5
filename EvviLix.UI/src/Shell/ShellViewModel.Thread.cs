using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using EvviLix.Client;

namespace EvviLix.UI.Shell;

/// <summary>
/// The archive decision per thread computer. A thread branch carries that, but the
/// branch files travel through the remote and the server strips the key (it is the
/// same outside-world-holds-no-key line committing made earlier), so the chosen
/// value has to live on the computer that keeps it rather than in the branch. Keyed
/// by server, repository and branch name: a name is all the branch view holds, and one
/// remote is not asked twice for the same question.
/// </summary>
public sealed class ThreadArchiveStore
{
    private readonly Dictionary<string, Dictionary<string, bool>> choices;

    private static string FilePath =>
        Path.Combine(Brand.LocalData, "thread-archive.json");

    private ThreadArchiveStore(Dictionary<string, Dictionary<string, bool>> choices)
    {
        this.choices = choices;
    }

    /// <summary>An unreadable file is treated as empty, per thread state: losing
    /// one remembered checkbox costs a question the next time archiving runs,
    /// which beats a workspace that will not open.</summary>
    public static ThreadArchiveStore Load()
    {
        try
        {
            if (File.Exists(FilePath))
            {
                var loaded = JsonSerializer.Deserialize<Dictionary<string, Dictionary<string, bool>>>(
                    File.ReadAllText(FilePath));
                // A file whose JSON is the literal null deserializes to null, and that is treated
                // the same as an empty store.
                return new(loaded ?? new());
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            // Every remembered checkbox is one question lost.
        }
        return new(new());
    }

    private static string Key(string server, string repo) => server.TrimEnd('/') + "|" + repo;

    /// <summary>
    /// Null means this branch was never asked about, which is not the same as a remembered false.
    /// </summary>
    public bool? Get(string server, string repo, string branch) =>
        choices.TryGetValue(Key(server, repo), out var byBranch)
            && byBranch.TryGetValue(branch, out var archived)
                ? archived
                : null;

    public void Set(string server, string repo, string branch, bool archived)
    {
        if (!choices.TryGetValue(Key(server, repo), out var byBranch))
        {
            // The inner map is created on the first branch remembered for a server and repository
            // pair.
            choices[Key(server, repo)] = byBranch = new();
        }
        byBranch[branch] = archived;
    }

    public void Save()
    {
        // Best effort, as the session file is: there is no UI on which to report our
        // data folder being unwritable, and the cost is one question asked again.
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
            // Writing to a uniquely named temp file and then moving it over the real one means a
            // failed write leaves the previous file as it was.
            var path = FilePath + "." + Guid.NewGuid().ToString("N") + ".tmp";
            File.WriteAllText(path, JsonSerializer.Serialize(choices));
            File.Move(path, FilePath, true);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    }
}
