/*
 * Enumerates nine status values; None is first, so it is the default.
 */
namespace EvviLix.Client;

public enum ChatStatus { None, Merged, Paused, Working, WaitingForInput, ReadyForReview, NeedsResolution, Failed, NeedsApproval }
