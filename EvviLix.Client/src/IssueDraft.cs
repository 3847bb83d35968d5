namespace EvviLix.Client;

/// <summary>A drafted issue with its kind, title and body.</summary>
public sealed record IssueDraft(string Kind, string Title, string Body);
