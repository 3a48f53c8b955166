/*
 * Applies one inbound page of cloud messages for a tenant, store and terminal inside one database
 * transaction. The page is shape-checked and passed to the verifier, then the stored progress row
 * is compared with the caller's expected checkpoint. New messages go to the applier on the same
 * context and into the inbox with a payload hash, while already-received ones are compared and
 * skipped. Progress and all writes are then saved and committed together.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;

namespace GalroRa.Infrastructure.Persistence;

/// <summary>Atomically applies a verified cloud page with its inbox, projection and checkpoint.</summary>
public sealed class SqliteInboundCatchupStore
{
    private EncryptedDbContextFactory factory;
    private IInboundPageVerifier verifier;
    private IInboundMessageApplier applier;
    public SqliteInboundCatchupStore(EncryptedDbContextFactory factory, IInboundPageVerifier verifier, IInboundMessageApplier applier)
    { this.factory = factory; this.verifier = verifier; this.applier = applier; }
    /// <summary>
    /// Any mismatch throws InvalidDataException before the commit, so no inbox, projection or
    /// progress write survives a rejected page.
    /// </summary>
    public async Task ApplyPageAsync(InboundPage page, string? expectedCheckpoint, bool controlledRebootstrap = false, CancellationToken cancellationToken = default)
    {
        Validate(page); await this.verifier.VerifyAsync(page, cancellationToken);
        await using var db=this.factory.CreateDbContext();
        await using var tx=await db.Database.BeginTransactionAsync(cancellationToken);
        var state=await db.InboundProgress.SingleOrDefaultAsync(x=>x.TenantId==page.TenantId && x.StoreId==page.StoreId && x.TerminalId==page.TerminalId,cancellationToken);
        // With no progress row the caller must pass null; otherwise it must pass the exact stored
        // checkpoint, so a stale caller is rejected.
        if(state?.Checkpoint != expectedCheckpoint) throw new InvalidDataException("Inbound checkpoint changed.");
    // A continuation page must keep the stored snapshot id and not be a first page. It must be a
    // Snapshot page while the row is in Snapshot phase, or a Change page once the row is
    // Incremental.
    if(controlledRebootstrap)
    {
        // Rebootstrap restarts an existing row, so it needs a first snapshot page with a different
        // snapshot id.
        if(state==null || page.PageKind!="Snapshot" || !page.IsFirstSnapshotPage || page.SnapshotId==state.SnapshotId) throw new InvalidDataException("Controlled rebootstrap requires a new first snapshot page.");
    }
    else if(state==null)
    {
        if(page.PageKind!="Snapshot" || !page.IsFirstSnapshotPage || expectedCheckpoint!=null) throw new InvalidDataException("Inbound catch-up requires the first snapshot page.");
    }
    else if(page.IsFirstSnapshotPage || page.SnapshotId!=state.SnapshotId || (state.State=="Snapshot" && page.PageKind!="Snapshot") || (state.State=="Incremental" && page.PageKind!="Change")) throw new InvalidDataException("Inbound page does not continue the verified snapshot.");
        // Rebootstrap resets the sequence floor to 0 so the new snapshot may restart numbering.
        var last=controlledRebootstrap ? 0 : state?.LastServerSequence ?? 0;
    foreach(var message in page.Messages)
    {
            var received=await db.InboundInbox.AsNoTracking().SingleOrDefaultAsync(x=>x.MessageId==message.MessageId,cancellationToken);
            if(received!=null)
            {
                var hash=Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(message.PayloadJson)));
                // A replay must match every stored field and the payload hash. Above the floor, it
                // is accepted only on a snapshot page whose snapshot differs from the one the
                // message was first stored with.
                if(received.TenantId!=page.TenantId || received.StoreId!=page.StoreId || received.TerminalId!=page.TerminalId || received.OperationId!=message.OperationId || received.ServerSequence!=message.ServerSequence || received.MessageType!=message.MessageType || received.SchemaVersion!=message.SchemaVersion || received.IsTombstone!=message.IsTombstone || received.PayloadSha256!=hash || received.PayloadJson!=message.PayloadJson || (message.ServerSequence>last && (page.PageKind!="Snapshot" || received.SnapshotId==page.SnapshotId))) throw new InvalidDataException("Inbound message identity was reused with different content.");
                // A replay is not reapplied but still raises the floor.
                if(message.ServerSequence>last) last=message.ServerSequence; continue;
            }
            // With the floor at 40, a new message numbered 40 is rejected and 41 is applied.
            if(message.ServerSequence<=last) throw new InvalidDataException("Inbound sequence regressed.");
        // The applier writes through this context, so its changes commit or roll back with the
        // inbox record.
        await this.applier.ApplyAsync(db,message,cancellationToken);
            db.InboundInbox.Add(new InboundInboxRecord{MessageId=message.MessageId,OperationId=message.OperationId,TenantId=page.TenantId,StoreId=page.StoreId,TerminalId=page.TerminalId,SnapshotId=page.SnapshotId,ServerSequence=message.ServerSequence,MessageType=message.MessageType,SchemaVersion=message.SchemaVersion,PayloadJson=message.PayloadJson,IsTombstone=message.IsTombstone,PayloadSha256=Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(message.PayloadJson))),ReceivedAtUtc=DateTime.UtcNow});
        last=message.ServerSequence;
    }
        if(state==null) db.InboundProgress.Add(state=new InboundProgressRecord{TenantId=page.TenantId,StoreId=page.StoreId,TerminalId=page.TerminalId});
        // A Change page or the last snapshot page moves the row to Incremental. Any other snapshot
        // page keeps it in Snapshot.
        state.Checkpoint=page.Checkpoint; state.SnapshotId=page.SnapshotId; state.State=page.PageKind=="Change"||page.IsLastSnapshotPage ? "Incremental" : "Snapshot"; state.LastServerSequence=last; state.UpdatedAtUtc=DateTime.UtcNow;
        await db.SaveChangesAsync(cancellationToken); await tx.CommitAsync(cancellationToken);
    }
    /// <summary>
    /// With no row this returns a null checkpoint, a null phase and sequence 0, which fits a
    /// first-page call.
    /// </summary>
    public async Task<(string? Checkpoint,string? State,long Sequence)> ProgressAsync(Guid tenantId,Guid storeId,Guid terminalId,CancellationToken cancellationToken=default)
    { await using var db=this.factory.CreateDbContext(); var progress=await db.InboundProgress.AsNoTracking().SingleOrDefaultAsync(x=>x.TenantId==tenantId && x.StoreId==storeId && x.TerminalId==terminalId,cancellationToken); return (progress?.Checkpoint,progress?.State,progress?.LastServerSequence??0); }
    private static void Validate(InboundPage page)
    {
        if(page.TenantId==Guid.Empty || page.StoreId==Guid.Empty || page.TerminalId==Guid.Empty || string.IsNullOrWhiteSpace(page.SnapshotId) || page.SnapshotId.Length>128 || string.IsNullOrWhiteSpace(page.Checkpoint) || page.Checkpoint.Length>512 || page.PageKind is not ("Snapshot" or "Change") || (page.PageKind=="Change" && (page.IsFirstSnapshotPage || page.IsLastSnapshotPage)) || page.Messages==null || page.Messages.Count>100) throw new InvalidDataException("Inbound page shape is invalid.");
        var ids=new HashSet<Guid>(); long previous=0;
        foreach(var message in page.Messages)
        {
            // Because previous starts at 0, sequences must be at least 1 and strictly increasing
            // within the page.
            if(message.MessageId==Guid.Empty || !ids.Add(message.MessageId) || message.ServerSequence<=previous || message.SchemaVersion<1 || string.IsNullOrWhiteSpace(message.MessageType) || message.MessageType.Length>64 || message.PayloadJson==null || Encoding.UTF8.GetByteCount(message.PayloadJson)>65536) throw new InvalidDataException("Inbound message shape is invalid.");
            // Parse errors are rewrapped, while the non-object exception is not a JsonException
            // and passes through unchanged.
            try { using var d=JsonDocument.Parse(message.PayloadJson); if(d.RootElement.ValueKind!=JsonValueKind.Object) throw new InvalidDataException("Inbound payload must be an object."); } catch(JsonException ex){throw new InvalidDataException("Inbound JSON is invalid.",ex);}
            previous=message.ServerSequence;
        }
    }
}
