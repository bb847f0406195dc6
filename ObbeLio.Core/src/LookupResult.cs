/*
 * Immutable record wrapping a read-only list of field options, compared by value.
 */
namespace ObbeLio.Core;

public sealed record LookupResult(IReadOnlyList<FieldOption> Options);
