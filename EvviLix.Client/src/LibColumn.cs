/*
 * Defines one column in a library rule's column schema, with its name, kind, choices and required
 * flag.
 */
namespace EvviLix.Client;

public sealed record LibColumn(string Name, string Kind, List<string> Choices, bool Required);
