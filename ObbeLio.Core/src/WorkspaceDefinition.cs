/*
 * Immutable records that describe a workspace: a catalog groups modules with resource definitions,
 * alongside records for table columns, form fields with optional choice lists, and create, update,
 * delete and export flags.
 */
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace ObbeLio.Core;

public sealed record WorkspaceModule(
    string Key,
    string Title,
    string Icon,
    IReadOnlyList<string> Resources);

/// <summary>
/// Version is 1 unless a caller passes another value.
/// </summary>
public sealed record WorkspaceCatalog(
    IReadOnlyList<WorkspaceModule> Modules,
    IReadOnlyList<ResourceDefinition> Resources,
    string ScopeLabel,
    int Version = 1);

public sealed record ResourcePermissions(
    bool Create,
    bool Update,
    bool Delete,
    bool Export);

public sealed record ResourceColumn(
    string Key,
    string Label,
    string Kind = "text",
    int Width = 180);

public sealed record FieldOption(string Value, string Label);

/// <summary>
/// A field is optional and editable by default, and Lookup, Options, Group, Help and DefaultValue
/// stay null unless given.
/// </summary>
public sealed record ResourceField(
    string Key,
    string Label,
    string Kind = "text",
    bool Required = false,
    bool Editable = true,
    string? Lookup = null,
    IReadOnlyList<FieldOption>? Options = null,
    string? Group = null,
    string? Help = null,
    string? DefaultValue = null);
