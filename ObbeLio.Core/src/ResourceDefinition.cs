/*
 * Describes a resource by key, titles, module, permissions, columns and fields; HelpSlug is
 * optional and defaults to null.
 */
using System.Text.Json;

namespace ObbeLio.Core;

public sealed record ResourceDefinition(
    string Key,
    string Title,
    string Singular,
    string Module,
    ResourcePermissions Permissions,
    IReadOnlyList<ResourceColumn> Columns,
    IReadOnlyList<ResourceField> Fields,
    string? HelpSlug = null);
