namespace EvviLix.Client;

/// <summary>
/// Where an artifact lands in the versioned side: <c>//&lt;depot&gt;/&lt;collection&gt;/&lt;stream&gt;</c>.
/// </summary>
public sealed record ArtifactDestination(string Depot, string Collection, string Stream)
{
    /// <summary>
    /// For example depot "a", collection "b" and stream "c" give "//a/b/c".
    /// </summary>
    public override string ToString() => $"//{Depot}/{Collection}/{Stream}";
}

/// <summary>Where an artifact comes from on the git side.</summary>
public sealed record ArtifactSource(string Repo, string Branch, string Path);
