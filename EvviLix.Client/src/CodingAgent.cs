/*
 * Enumerates three agent choices; the first listed member is the default value.
 */
namespace EvviLix.Client;

public enum CodingAgent { Claude, Codex, Grok }
