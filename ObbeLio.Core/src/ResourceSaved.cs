/*
 * Immutable record of a save result: numeric id, resource name, revision text and message.
 */
namespace ObbeLio.Core;

public sealed record ResourceSaved(long Id, string Resource, string Revision, string Message);
