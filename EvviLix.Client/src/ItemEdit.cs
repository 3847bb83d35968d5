namespace EvviLix.Client;

/// <summary>
/// A new issue or an edit of one. A null field is left unchanged, so an edit sends only what changed;
/// the Add lists link changes, documents and not-needed marks to the item.
/// </summary>
public sealed class ItemEdit
{
    public string? Kind { get; set; }
    public string? Title { get; set; }
    public string? Body { get; set; }
    public string? State { get; set; }
    public string? Severity { get; set; }
    public string? Assignee { get; set; }
    public string? FoundIn { get; set; }
    public string? Scope { get; set; }
    public string? Comment { get; set; }
    public List<string>? Labels { get; set; }
    public List<ulong> AddChanges { get; set; } = [];
    public List<string> AddDocs { get; set; } = [];
    public List<string> AddNotNeeded { get; set; } = [];
}

/// <summary>A named point of a branch: a baseline, or a release with its release item.</summary>
public sealed record Baseline(string Name, string Repo, string Branch, string Kind, string Description,
    string CreatedBy, ulong Change, long CreatedNs, ulong? Item = null);
