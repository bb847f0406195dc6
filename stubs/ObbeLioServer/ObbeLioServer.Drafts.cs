// STAND-IN (part of the ObbeLio server stand-in): basket drafts uploaded from the outbox, versioned
// per draft; an upload on an older version is refused as a conflict.
using ObbeLio.Core;

namespace ObbeLio.Stubs;

public sealed partial class ObbeLioServer
{
    private readonly Dictionary<Guid, (int Version, DraftPayload Payload)> drafts = [];

    /// <summary>The server's copy of a draft, if it has one.</summary>
    public (int Version, DraftPayload Payload)? Draft(Guid id) { lock (gate) return drafts.TryGetValue(id, out var d) ? d : null; }

    [Route("POST", "drafts/{id}")]
    private DraftReceipt UploadDraft(Call call)
    {
        var upload = call.Read<DraftUpload>();
        if (!Guid.TryParse(call.Value("id"), out var id) || id != upload.DraftId) throw new Fail(422, "validation_failed", "The draft id does not match.");
        var current = drafts.TryGetValue(id, out var held) ? held.Version : 0;
        if (upload.BaseVersion != current) throw new Fail(409, "version_conflict", "This draft was changed on another device.");
        drafts[id] = (current + 1, upload.Payload);
        return new(upload.OperationId, id, current + 1, Now.ToString("O"));
    }
}
