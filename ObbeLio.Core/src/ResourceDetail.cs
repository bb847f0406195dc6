/*
 * Immutable record pairing a resource definition with one business record, compared by value.
 */
namespace ObbeLio.Core;

public sealed record ResourceDetail(ResourceDefinition Definition, BusinessRecord Record);
