/*
 * One compliance evidence entry: its kind, digests, JSON detail, creator and an optional
 * reversed-entry id.
 */
using System.Text.Json;

namespace ObbeLio.Core;

public sealed record ComplianceEvidenceEntry(
    long Id,
    string Kind,
    long? ReversesId,
    string SourceDigest,
    JsonElement Detail,
    string Digest,
    long CreatedBy,
    string CreatedAt);
