/*
 * Keeps an offline outbox of basket drafts for one owner, saved through the store, and uploads the
 * queued operations one at a time. Every read and change holds stateLock and goes through the
 * cached state, which Save replaces only after the store write returns. QueueBasketAsync adds or
 * replaces a draft's pending save. PumpAsync sends pending operations in queue order and records
 * each receipt or conflict. The remaining methods report on conflicts or resolve them. Uploads run
 * outside stateLock, so queueing and status calls keep working during a pump.
 */
namespace ObbeLio.Core;

public sealed class DraftOutbox(DraftOwner owner, IDraftQueueStore store)
{
  private DraftOwner owner=owner;
  private IDraftQueueStore store=store;
  private readonly SemaphoreSlim stateLock=new(1,1);
  private readonly SemaphoreSlim pumpLock=new(1,1);
  private DraftQueueState? state;

  private async Task<DraftQueueState> Read(CancellationToken ct)
  {
    // Loads once and then reuses the cache; if the store has nothing saved, the queue starts empty
    // for this owner, with no versions, acknowledgements or sync time.
    state??=await store.ReadAsync(ct)??new(owner,[],new Dictionary<Guid,int>(),null,null);
    // The owner is checked on every call, so a cached or stored queue that belongs to someone else
    // is always refused.
    if(state.Owner!=owner)throw new InvalidOperationException("The draft queue belongs to a different company or user.");
    return state;
  }
  private async Task Save(DraftQueueState next,CancellationToken ct)
  {
    // The store is written first, so if the write throws, the cache keeps its old value and memory
    // never runs ahead of storage.
    await store.WriteAsync(next,ct);
    state=next;
  }
  public async Task QueueBasketAsync(Guid draftId,IReadOnlyList<BasketLine> lines,string note,CancellationToken ct=default,Guid? operationId=null)
  {
    if(draftId==Guid.Empty||lines.Count>200||note.Length>1000)throw new ArgumentException("Invalid draft.");
    Money.Calculate(lines,0);
    var payload=new DraftPayload("basket",lines.ToArray(),note);
    await stateLock.WaitAsync(ct);
    try
    {
      var current=await Read(ct);
      var pending=current.Operations.ToList();
      var id=operationId??Guid.NewGuid();
      if(id==Guid.Empty)throw new ArgumentException("Invalid draft operation.");
      // Passing the same operationId again is idempotent: the same draft with identical JSON
      // payload returns without change, and any difference throws.
      var replay=pending.FirstOrDefault(x=>x.OperationId==id);
      if(replay is not null)
      {
        if(replay.DraftId!=draftId || System.Text.Json.JsonSerializer.Serialize(replay.Payload,ApiJson.Options)!=System.Text.Json.JsonSerializer.Serialize(payload,ApiJson.Options))
          throw new InvalidOperationException("A saved draft operation cannot be changed. Nothing was overwritten.");
        return;
      }
      // The server has already acknowledged this id for this draft, so a retried call adds
      // nothing.
      if(current.LastAcknowledged?.GetValueOrDefault(draftId)==id)return;
      // An unsent pending save of the same draft is replaced by the new one; attempted saves stay,
      // because the server may already hold them.
      pending.RemoveAll(x=>x.DraftId==draftId && !x.Attempted && x.State=="pending");
      pending.Add(new(id,draftId,null,payload,false,"pending",DateTimeOffset.UtcNow));
      // Checked before Save, so an overflow leaves the stored queue untouched.
      if(pending.Count>1000)throw new InvalidOperationException("Too many unsynced drafts. Connect and review the queue before adding more.");
      await Save(current with{Operations=pending},ct);
    }
    finally{stateLock.Release();}
  }
  public async Task PumpAsync(DraftOwner owner,Func<DraftUpload,CancellationToken,Task<DraftReceipt>> upload,CancellationToken ct=default)
  {
    if(owner!=this.owner)throw new InvalidOperationException("The draft queue belongs to a different company or user.");
    // One pump at a time; queueing stays possible while an upload is on the wire.
    await pumpLock.WaitAsync(ct);
    try
    {
      while(true)
      {
        DraftUpload next;
        await stateLock.WaitAsync(ct);
        try
        {
          var q=await Read(ct);
          // Drafts under review wait for the user; their later saves would meet the same conflict.
          var op=q.Operations.FirstOrDefault(x=>x.State=="pending" && !q.Operations.Any(c=>c.DraftId==x.DraftId && c.State=="conflict"));
          if(op is null)return;
          // The base version is settled and the operation marked attempted before it is sent, so a
          // retry after a lost answer repeats the same upload under the same operation id.
          var attempted=op with{Attempted=true,BaseVersion=op.BaseVersion??q.Versions.GetValueOrDefault(op.DraftId)};
          await Save(q with{Operations=q.Operations.Select(x=>x.OperationId==op.OperationId?attempted:x).ToArray()},ct);
          next=new(op.OperationId,op.DraftId,attempted.BaseVersion!.Value,op.Payload);
        }
        finally{stateLock.Release();}
        DraftReceipt? receipt=null;
        try{receipt=await upload(next,ct);}
        catch(ApiException error) when(error.StatusCode==409 && error.Code=="version_conflict"){}
        if(receipt is not null && (receipt.OperationId!=next.OperationId || receipt.DraftId!=next.DraftId))
          throw new InvalidDataException("The server acknowledged a different draft.");
        // CancellationToken.None here, so a receipt that has already arrived is recorded even if
        // the caller cancelled.
        await stateLock.WaitAsync(CancellationToken.None);
        try
        {
          var q=await Read(CancellationToken.None);
          if(receipt is null)
          {
            // The server holds a newer version: the local draft is kept for review, never forced.
            await Save(q with{Operations=q.Operations.Select(x=>x.OperationId==next.OperationId?x with{State="conflict"}:x).ToArray()},CancellationToken.None);
            continue;
          }
          // Example: a receipt with ServerVersion 7 sets Versions[draft] to 7, the base for that
          // draft's next upload; the operation is removed and its id is kept in LastAcknowledged.
          var versions=new Dictionary<Guid,int>(q.Versions){[next.DraftId]=receipt.ServerVersion};
          var acknowledged=new Dictionary<Guid,Guid>(q.LastAcknowledged??new Dictionary<Guid,Guid>()){[next.DraftId]=next.OperationId};
          await Save(q with{Operations=q.Operations.Where(x=>x.OperationId!=next.OperationId).ToArray(),Versions=versions,LastSyncedAt=DateTimeOffset.UtcNow,LastAcknowledged=acknowledged},CancellationToken.None);
        }
        finally{stateLock.Release();}
      }
    }
    finally{pumpLock.Release();}
  }
  public async Task<DraftQueueStatus> StatusAsync(CancellationToken ct=default)
  {
    await stateLock.WaitAsync(ct);
    // Operations that were attempted but are still waiting for an answer are counted as pending.
    try{var q=await Read(ct);return new(q.Operations.Count(x=>x.State=="pending"),q.Operations.Count(x=>x.State=="conflict"),q.LastSyncedAt);}
    finally{stateLock.Release();}
  }
  public async Task<IReadOnlyList<PendingDraft>> ConflictsAsync(CancellationToken ct=default)
  {
    await stateLock.WaitAsync(ct);
    try{return (await Read(ct)).Operations.Where(x=>x.State=="conflict").ToArray();}
    finally{stateLock.Release();}
  }
  public async Task<Guid> SaveConflictAsCopyAsync(Guid operationId,CancellationToken ct=default)
  {
    await stateLock.WaitAsync(ct);
    try
    {
      var q=await Read(ct);
      var conflict=q.Operations.FirstOrDefault(x=>x.OperationId==operationId && x.State=="conflict") ?? throw new ArgumentException("Conflict not found.");
      // The draft's newest operation, which may be a later pending save, supplies the copy's
      // payload; every operation of the old draft is then dropped.
      var latest=q.Operations.Where(x=>x.DraftId==conflict.DraftId).ToList().Last();
      var remaining=q.Operations.Where(x=>x.DraftId!=conflict.DraftId).ToList();
      var newDraft=Guid.NewGuid();
      // The copy has a fresh draft id and no base version, so the pump sends it against version 0.
      remaining.Add(new(Guid.NewGuid(),newDraft,null,latest.Payload,false,"pending",DateTimeOffset.UtcNow));
      await Save(q with{Operations=remaining},ct);
      return newDraft;
    }
    finally{stateLock.Release();}
  }
}
