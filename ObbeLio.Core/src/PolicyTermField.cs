/*
 * An immutable record holding one term's JSON schema and its legal, inherited and optional
 * override values.
 */
using System.Text.Json;

namespace ObbeLio.Core;

public sealed record PolicyTermField(
    string Key,
    string Title,
    string Type,
    JsonElement Schema,
    string Relationship,
    JsonElement LegalValue,
    JsonElement InheritedValue,
    bool HasOverride,
    JsonElement? OverrideValue,
    bool CanOverride);
