using System.Collections.Generic;
using EvviLix.Client;

namespace EvviLix.UI.Shell;

/// <summary>
/// One version of a ticket: a snapshot of the whole item as it then stood,
/// <see cref="Changes"/> being that version atomized down to the fields it
/// changed, with <see cref="Number"/> counting upward from 1 in the order the edits
/// were made.
/// </summary>
public sealed record TicketVersion(
    WorkItem Item,
    int Number,
    int Total,
    List<string> Changes,
    HashSet<string> Fields,
    string Who)
{
    /// <summary>
    /// The version whose number equals the total is the latest one: version 3 of 3 reads "v3 ·
    /// current".
    /// </summary>
    public bool IsCurrent => Number == Total;

    public string Header => IsCurrent ? $"v{Number} · current" : $"v{Number}";

    /// <summary>
    /// With no author, When shows only the time, with no trailing separator.
    /// </summary>
    public string When => Time.Utc(Item.UpdatedNs) + (Who.Length > 0 ? " · " + Who : "");

    /// <summary>What this edit changed; v1 says it was created, because v1 is
    /// not an edit at all.</summary>
    public string Summary => Number == 1
        ? "Created"
        : Changes.Count > 0 ? string.Join("; ", Changes) : "No field changes";

    public override string ToString() => $"{Header} {When} {Summary}";
}
