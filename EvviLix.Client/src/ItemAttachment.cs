namespace EvviLix.Client;

/// An attachment on an issue's current description, as the server reports it.
public sealed record ItemAttachment(ulong Id, string Name, string Type, ulong Size, string By, long TimeNs);
