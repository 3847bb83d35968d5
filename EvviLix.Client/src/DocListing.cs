namespace EvviLix.Client;

/// <summary>A file in the library to show in the document browser.</summary>
public sealed record DocEntry(
    string Name, string Path, bool IsDir, ulong Size, ulong Change,
    string Blob, string Version, string Published, string Author, long TimeNs,
    DocLock? Lock, string DocId, string Marking,
    Dictionary<string, string>? Props);

/// <summary>
/// One folder Dir of Repo on Branch, with its entries, the library's rule and a list of markings.
/// </summary>
public sealed record DocListing(
    string Repo, string Branch, string Dir,
    LibraryRule Rule, List<DocEntry> Entries, List<string> Markings);
