using System.Text.Json.Serialization;

namespace EvviLix.Client;

/// <summary>One revision of a file.
/// Unlike DocVersion, it has no action, published flag or change number.</summary>
public sealed record FileLogEntry(FileRev Rev, string Branch, string Author, long TimeNs, string Description, string Summary = null);

/// <summary>One version of a document in its line (server version record).</summary>
public sealed record DocVersion(string Version, bool Published, ulong Change, string Branch, string Author, long TimeNs, string Comment, ulong Size, string Blob, string Action)
{
    /// <summary>TimeNs as a UTC time string; not serialized.</summary>
    [JsonIgnore]
    public string When => Time.Utc(TimeNs);
}
