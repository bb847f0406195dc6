/*
 * Immutable record of an operation's outcome: confirmed flag, optional saved receipt, and a
 * cancelled flag that defaults to false when omitted.
 */
namespace ObbeLio.Core;

public sealed record ResourceOperation(bool Confirmed, ResourceSaved? Receipt, bool Cancelled = false);
