using System.Text.Json.Serialization; // [JsonIgnore] keeps derived convenience members out of -o json output
using EvviLix.Client;

namespace EvviLix.Client;

/// <summary>One changeset, with friendly and raw ids side by side. Title/When/ShortId/IsMerge are
/// the human projections the renderer reads; the record itself is the lossless data.
/// [JsonIgnore] keeps those derived members out of `-o json` output.</summary>
public sealed record ChangeRec(ulong Number, string ChangeId, string Repo, string Branch, string ParentId,
    string Author, long TimeNs, string Description, ulong FileCount, List<string> MergedFrom)
{
    /// <summary>
    /// Only the first line of the description is kept. An empty description gives an empty title,
    /// because Split always returns at least one element.
    /// </summary>
    [JsonIgnore] public string Title => Description.Split('\n')[0];
    [JsonIgnore] public string When => Time.Utc(TimeNs);

    /// <summary>The hex half after the "ch:" namespace — enough to spot identical changes at a glance.</summary>
    [JsonIgnore] public string ShortId => ChangeId.Length > 15 ? ChangeId[3..15] : ChangeId;
    /// <summary>
    /// A single merge source is enough to count as a merge.
    /// </summary>
    [JsonIgnore] public bool IsMerge => MergedFrom.Count > 0;
    public List<ChangeRec> Changes { get; init; }
}
