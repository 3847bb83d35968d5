namespace EvviLix.Client;

// One account on a forge, with the kind of account it is.
public sealed record ForgejoOwner(string Name, string Kind);
