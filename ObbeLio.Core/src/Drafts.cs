/*
 * Immutable records for draft uploads, server receipts, queued pending drafts and queue state;
 * OperationId appears in upload, receipt and pending entry, so they can be matched.
 */
using System;
using System.Collections.Generic;

namespace ObbeLio.Core;

#region records
public sealed record DraftPayload(string Kind, IReadOnlyList<BasketLine> Lines, string Note);
public sealed record DraftUpload(Guid OperationId, Guid DraftId, int BaseVersion, DraftPayload Payload);
public sealed record DraftReceipt(Guid OperationId, Guid DraftId, int ServerVersion, string UpdatedAt);
/// <summary>
/// BaseVersion is nullable here, unlike in DraftUpload, so a pending entry may have no base
/// version.
/// </summary>
public sealed record PendingDraft(Guid OperationId, Guid DraftId, int? BaseVersion, DraftPayload Payload, bool Attempted, string State, DateTimeOffset CreatedAt);
/// <summary>
/// LastAcknowledged is null when omitted, so readers must handle a missing map.
/// </summary>
public sealed record DraftQueueState(DraftOwner Owner, IReadOnlyList<PendingDraft> Operations, IReadOnlyDictionary<Guid, int> Versions, DateTimeOffset? LastSyncedAt, IReadOnlyDictionary<Guid, Guid> LastAcknowledged = null);
public sealed record DraftQueueStatus(int Pending, int Conflicts, DateTimeOffset? LastSyncedAt);
#endregion
